// Stand-in, net48 build only: the WebView2 control, an empty panel here, since Microsoft Edge's
// renderer can't run under Mono. See Core.cs for what its CoreWebView2 does.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor { get; set; } = Color.White;

    /// <summary>Null until EnsureCoreWebView2Async has run, as in the real control.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
        BackColor = DefaultBackgroundColor;
    }
}

// Stand-in, net48 build only: WebView2, Microsoft Edge's renderer, can't run under Mono, so these
// types carry just the members MainForm uses, under the real package's names and signatures.
// Navigate serves the page through the host's own request filters and keeps the reply as the
// current document. No HTML is rendered and no script runs: whoever drives it plays the page with
// PostWebMessageFromPage and RequestNewWindow, and reads what the host sent in PostedToPage.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, Other }

public enum CoreWebView2PrintOrientation { Portrait, Landscape }

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException(string message) : base(message) { }
}

public class CoreWebView2EnvironmentOptions { }

public class CoreWebView2Environment
{
    /// <summary>
    /// Every argument is ignored and the environment is ready at once in this stub, unlike
    /// WebView2, which starts a browser process and keeps its profile in userDataFolder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment());

    /// <summary>
    /// Headers is dropped in this stub, while WebView2 reads the string into the response's
    /// headers.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? Content, int StatusCode,
        string ReasonPhrase, string Headers) =>
        new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

public class CoreWebView2PrintSettings
{
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
}

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; } = "";
    public string Method { get; internal set; } = "GET";
}

public class CoreWebView2WebResourceResponse
{
    public Stream? Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = "";
    public string WebMessageAsJson { get; internal set; } = "";
}

public class CoreWebView2
{
    private readonly List<Regex> _filters = [];

    internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<object>? DocumentTitleChanged;

    // The current document: the status and text the host answered with (0 and null when no filter
    // matched, since the stand-in reaches no network).
    public int DocumentStatusCode { get; private set; }
    public string? DocumentText { get; private set; }

    /// <summary>Every message the host posted to the page, as JSON, oldest first.</summary>
    public List<string> PostedToPage { get; } = [];

    /// <summary>
    /// ResourceContext is ignored here, so a filter matches whatever the URI matches, whereas
    /// WebView2 raises WebResourceRequested only for requests of the given context.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

    /// <summary>
    /// NavigationStarting and WebResourceRequested run before Navigate returns in this stub, unlike
    /// WebView2, which raises its navigation events after Navigate has returned.
    /// </summary>
    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;

        Source = uri;
        DocumentStatusCode = 0;
        DocumentText = null;
        if (!_filters.Exists(f => f.IsMatch(uri))) return;
        var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = uri } };
        WebResourceRequested?.Invoke(this, requested);
        if (requested.Response is not { } response) return;
        DocumentStatusCode = response.StatusCode;
        if (response.Content is { } content)
            using (var reader = new StreamReader(content, Encoding.UTF8)) DocumentText = reader.ReadToEnd();
        DocumentTitleChanged?.Invoke(this, this);
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => PostedToPage.Add(webMessageAsJson);

    /// <summary>
    /// What window.chrome.webview.postMessage does on the current page, or, given a source, in a
    /// frame of that document.
    /// </summary>
    public void PostWebMessageFromPage(string webMessageAsJson, string? source = null) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source ?? Source, WebMessageAsJson = webMessageAsJson });

    /// <summary>What a target="_blank" link or window.open does; true when the host handled it.</summary>
    public bool RequestNewWindow(string uri)
    {
        var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
        NewWindowRequested?.Invoke(this, args);
        return args.Handled;
    }

    /// <summary>A one-page PDF of the page's size that names the page; the HTML isn't rendered.</summary>
    public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings)
    {
        string Points(double inches) => (inches * 72).ToString(CultureInfo.InvariantCulture);
        double width = printSettings.Orientation == CoreWebView2PrintOrientation.Portrait ? printSettings.PageWidth : printSettings.PageHeight;
        double height = printSettings.Orientation == CoreWebView2PrintOrientation.Portrait ? printSettings.PageHeight : printSettings.PageWidth;
        var text = "BT /F1 12 Tf 72 " + Points(height - 1) + " Td (Printed from "
                   + Source.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)") + ") Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Points(width) + " " + Points(height)
                + "] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        try
        {
            File.WriteAllBytes(ResultFilePath, Encoding.ASCII.GetBytes(pdf.ToString()));
            return Task.FromResult(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }
}

/*
 * Hosts a WebView2 browser in a WinForms window and serves a local web app from embedded resources
 * under a virtual https origin, with the calculator pages gated on the license state. On show, the
 * form starts the startup license check, initializes WebView2 and navigates to the activation
 * page. When that page reports ready, the form awaits the check and then either opens the
 * calculators or posts an activation prompt. Pages talk back through JSON web messages dispatched
 * by type: activation, deactivation, clipboard, quitting, and id-matched requests for the data
 * store, backup files and PDF export.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BrasaRia.Licensing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrasaRia.App;

internal sealed class MainForm : Form
{
    // The app is served from a virtual https:// origin.
    private const string Origin = "https://app.brasaria.example/";
    /// <summary>
    /// This is the navigation target whenever no license is current, and OnResourceRequested serves
    /// its path whatever the license state.
    /// </summary>
    private const string ActivatePage = Origin + "app/activate.html";

    // Locations for the tool's own data files, outside the installation folder.
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaRia");
    /// <summary>
    /// Holds the whole store as one JSON object, written by store.save and read back by store.load.
    /// </summary>
    private static readonly string DataFile = Path.Combine(DataDir, "data.json");
    private static readonly string SafetyDir = Path.Combine(DataDir, "safety-copies");

    private readonly LicenseClient _license;
    private readonly WebView2 _web;
    /// <summary>
    /// Cache shared by Resource and CalculatorPage: raw bytes are keyed by resource name, and
    /// injected pages by name plus ".page". Entries live as long as the form.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = [];
    /// <summary>
    /// Set in OnShown and consumed by the first activatePageReady, then nulled so later visits to
    /// the activation page reuse _notice.
    /// </summary>
    private Task<LicenseCheck>? _startupCheck;
    /// <summary>
    /// Text for the activation page. Kind "info" hides the saved key in the needActivation message,
    /// while any other kind sends it along for a retry.
    /// </summary>
    private string? _notice;
    private string _noticeKind = "error";

    public MainForm(LicenseClient license)
    {
        _license = license;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Ask A Bookkeeper";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1360, 900);
        MinimumSize = new Size(900, 620);
        BackColor = Color.FromArgb(0, 0, 102);

        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Uses the same dark blue as the form, so the area matches before a page has painted.
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(0, 0, 102) };
        Controls.Add(_web);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DWM attributes need a real window handle, so they are applied once the handle exists
        // rather than in the constructor.
        TitleBar.Apply(Handle);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // If a license is stored, revalidate while the app environment is still loading.
        _startupCheck = _license.CheckAtStartupAsync();
        try
        {
            // A false result means InitWebAsync has already closed the form over a missing
            // runtime.
            if (!await InitWebAsync()) return;
            _web.CoreWebView2.Navigate(ActivatePage);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Something went wrong while starting:\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    // ------------------------------------------------------------------
    // WebView2 setup
    // ------------------------------------------------------------------

    private async Task<bool> InitWebAsync()
    {
        CoreWebView2Environment env;
        try
        {
            // The user data folder puts the browser profile under Program.DataDir.
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            var open = MessageBox.Show(this,
                "This app needs the Microsoft Edge WebView2 Runtime, which isn't installed on this computer.\n\n" +
                "Open the Microsoft download page now?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // The form closes whether or not the user opens the download page.
            if (open == DialogResult.Yes) OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Close();
            return false;
        }

        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = true;
        core.Settings.IsWebMessageEnabled = true;

        // Every request to the virtual origin is routed to OnResourceRequested, so these pages are
        // answered from memory.
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResourceRequested;
        core.WebMessageReceived += OnWebMessage;

        // Rescue anything that tries to leave the app: open it in the real browser.
        core.NavigationStarting += (_, args) =>
        {
            // Any navigation outside Origin is cancelled and passed to OpenExternal, which also
            // drops schemes other than http, https and mailto.
            if (!args.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase))
            {
                args.Cancel = true;
                OpenExternal(args.Uri);
            }
        };
        core.NewWindowRequested += (_, args) =>
        {
            // Popups never open inside the app; the URI goes to OpenExternal instead.
            args.Handled = true;
            OpenExternal(args.Uri);
        };
        // Keeps the window title fixed whatever title a page sets.
        core.DocumentTitleChanged += (_, _) => Text = "Ask A Bookkeeper";
        return true;
    }

    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Only the path is matched, so "/index.html?x=1" still maps to the index arm.
        var path = new Uri(e.Request.Uri).AbsolutePath;
        // Arms are tried in order. Without a license, "/monthly-pricing.html" skips its guarded
        // arm and hits the combined arm, which serves activate.html. Unlisted paths get a null
        // body and become a 404.
        var (body, mime) = path switch
        {
            // Calculators are never reachable before activation.
            "/" or "/index.html" when _license.Current is null => (Resource("ui/activate.html"), "text/html; charset=utf-8"),
            "/" or "/index.html" => (CalculatorPage("calculator.html"), "text/html; charset=utf-8"),
            "/monthly-pricing.html" when _license.Current is not null => (CalculatorPage("monthly-pricing.html"), "text/html; charset=utf-8"),
            "/proposal-builder.html" when _license.Current is not null => (CalculatorPage("proposal-builder.html"), "text/html; charset=utf-8"),
            "/custom-calculator.html" when _license.Current is not null => (CalculatorPage("custom-calculator.html"), "text/html; charset=utf-8"),
            "/monthly-pricing.html" or "/proposal-builder.html" or "/custom-calculator.html" => (Resource("ui/activate.html"), "text/html; charset=utf-8"),
            "/app/activate.html" => (Resource("ui/activate.html"), "text/html; charset=utf-8"),
            "/app/theme.css" => (Resource("ui/theme.css"), "text/css; charset=utf-8"),
            "/app/shell.js" => (Resource("ui/shell.js"), "text/javascript; charset=utf-8"),
            _ => (null, ""),
        };
        var env = _web.CoreWebView2.Environment;
        // no-store keeps WebView2 from caching responses, so each request comes back here and goes
        // through the license checks above.
        e.Response = body is null
            ? env.CreateWebResourceResponse(null, 404, "Not Found", "")
            : env.CreateWebResourceResponse(new MemoryStream(body), 200, "OK", $"Content-Type: {mime}\r\nCache-Control: no-store");
    }

    private byte[] Resource(string name)
    {
        // Loads each embedded resource once; anything Program.ReadResourceBytes throws escapes the
        // request handler.
        if (!_files.TryGetValue(name, out var bytes)) _files[name] = bytes = Program.ReadResourceBytes(name);
        return bytes;
    }

    // Every calculator page gets the same tool registry and shell.
    private byte[] CalculatorPage(string resource)
    {
        // The ".page" suffix keeps the injected page apart from the raw bytes of the same resource
        // in _files.
        var key = resource + ".page";
        if (_files.TryGetValue(key, out var cached)) return cached;
        var html = Encoding.UTF8.GetString(Resource(resource));
        html = InsertBefore(html, "</head>", "<link rel=\"stylesheet\" href=\"/app/theme.css\">\n");
        // The tool registry script goes before shell.js, so window.AAB_TOOLS is already set when
        // the shell runs.
        html = InsertBefore(html, "</body>",
            "<script>window.AAB_TOOLS = " + Tools + ";</script>\n<script src=\"/app/shell.js\"></script>\n");
        return _files[key] = Encoding.UTF8.GetBytes(html);
    }

    private static string InsertBefore(string html, string tag, string insert)
    {
        // Searches from the end so the real closing tag is found even if the same text appears
        // earlier; if the tag is missing, the insert is appended.
        var i = html.LastIndexOf(tag, StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? html.Insert(i, insert) : html + insert;
    }

    /// <summary>
    /// A JSON array literal, injected as-is into each calculator page.
    /// </summary>
    private const string Tools = "[\"diagnostic\",\"monthly\",\"builder\",\"custom\"]";

    // ------------------------------------------------------------------
    // Bridge — messages posted by our own pages
    // ------------------------------------------------------------------

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Never trust messages that didn't come from one of our own pages.
        if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // A parse failure or any exception from the handlers below lands in the message box in
            // the catch.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var msg = doc.RootElement;
            // A missing type becomes "", which matches no case and is ignored; a non-string type
            // makes GetString throw.
            var type = msg.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            switch (type)
            {
                case "activatePageReady":
                    await OnActivatePageReady();
                    break;
                case "calculatorReady":
                    SendLicenseInfo();
                    break;
                case "activate":
                    // Str gives "" when "code" is absent, so activation is still attempted with an
                    // empty code.
                    await ActivateAsync(Str(msg, "code"));
                    break;
                case "deactivate":
                    await DeactivateAsync();
                    break;
                case "store.load":
                case "store.save":
                case "file.export":
                case "file.import":
                case "pdf.save":
                    // These requests carry an id that is echoed in every "reply", and their errors
                    // come back as replies rather than message boxes.
                    await HandleRequestAsync(type, Str(msg, "id"), msg);
                    break;
                case "copy":
                    CopyToClipboard(Str(msg, "text"));
                    break;
                case "quit":
                    Close();
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Unexpected error:\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task OnActivatePageReady()
    {
        if (_startupCheck is not null)
        {
            // Awaits the task started in OnShown; it is cleared right after, so only the first
            // ready message waits on it.
            var check = await _startupCheck;
            _startupCheck = null;
            // When licensed, Origin's root now serves calculator.html, so no activation prompt is
            // posted.
            if (check.IsLicensed) { _web.CoreWebView2.Navigate(Origin); return; }
            _notice = check.Message;
            _noticeKind = "error";
        }
        // After deactivation the kind is "info", so code is null; otherwise the saved key refills
        // the field.
        Post(new { type = "needActivation", message = _notice, kind = _noticeKind,
                   code = _noticeKind == "info" ? null : _license.SavedKey,
                   machineId = _license.MachineId, appVersion = Program.Version });
    }

    private async Task ActivateAsync(string code)
    {
        var check = await _license.ActivateAsync(code);
        if (check.IsLicensed)
        {
            _notice = null;
            // Clears any earlier error so it doesn't reappear on a later visit to the activation
            // page.
            _web.CoreWebView2.Navigate(Origin);
        }
        else
        {
            Post(new { type = "activateResult", ok = false, message = check.Message });
        }
    }

    private async Task DeactivateAsync()
    {
        // Read before DeactivateAsync so the clipboard and the notice can still quote the key.
        var key = _license.Current?.Key;
        var (ok, message) = await _license.DeactivateAsync();
        if (!ok) { Post(new { type = "deactivateResult", ok = false, message }); return; }
        if (key is not null) CopyToClipboard(key);
        _notice = "Done. Your license code " + key + " is on your clipboard. On your new computer, open Ask A Bookkeeper and enter it.";
        _noticeKind = "info";
        // Once _startupCheck has been consumed, OnActivatePageReady posts this notice unchanged,
        // with kind info.
        _web.CoreWebView2.Navigate(ActivatePage);
    }

    private void SendLicenseInfo()
    {
        var p = _license.Current;
        // A calculator page that reports ready without a current license is sent back to
        // activation.
        if (p is null) { _web.CoreWebView2.Navigate(ActivatePage); return; }
        // Partial days round up. For example, 36 hours left gives 1.5, so 2; a license 12 hours
        // past expiry gives -0.5, so 0.
        var days = (int)Math.Ceiling((p.Expires - DateTimeOffset.UtcNow).TotalDays);
        Post(new
        {
            type = "license",
            customer = p.Customer,
            code = p.Key,
            expires = p.Expires,
            recheckBy = p.RecheckBy,
            daysLeft = days,
            offline = _license.LastCheckWasOffline,
            machineId = _license.MachineId,
            appVersion = Program.Version,
            channels = new[] { "store", "files", "pdf" },
            config = _license.AppConfig,
        });
    }

    /// <summary>
    /// Does nothing while CoreWebView2 is null.
    /// </summary>
    private void Post(object message) =>
        _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, Json));

    /// <summary>
    /// JsonSerializerDefaults.Web writes camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static void CopyToClipboard(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Clipboard failures are ignored, since the copy is an extra.
        try { Clipboard.SetText(text); } catch { }
    }

    private static void OpenExternal(string url)
    {
        // Only ever hand real web/mail links to the operating system.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // ------------------------------------------------------------------
    // Stores, files, PDF
    // ------------------------------------------------------------------

    private async Task HandleRequestAsync(string type, string id, JsonElement msg)
    {
        try
        {
            switch (type)
            {
                case "store.load":
                    JsonElement? data = null;
                    if (File.Exists(DataFile))
                    {
                        // Clone copies the element out of the document, which is disposed at the
                        // end of this block before Post serializes it. With no file, data stays
                        // null.
                        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(DataFile));
                        data = doc.RootElement.Clone();
                    }
                    Post(new { type = "reply", id, ok = true, data });
                    break;
                case "store.save":
                    // Only a JSON object is accepted; a missing, null or array "data" throws and
                    // is posted as a failed reply.
                    if (!msg.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
                        throw new InvalidOperationException("Nothing to save.");
                    Directory.CreateDirectory(DataDir);
                    // The copy is taken before the overwrite, so each day's copy holds the data as
                    // it was before that day's first save.
                    KeepDailySafetyCopy();
                    // Writing to a temp file and then moving it means a failed write leaves the
                    // old data.json intact.
                    var tmp = DataFile + ".tmp";
                    await File.WriteAllTextAsync(tmp, d.GetRawText(), new UTF8Encoding(false));
                    File.Move(tmp, DataFile, overwrite: true);
                    Post(new { type = "reply", id, ok = true });
                    break;
                case "file.export":
                {
                    using var dlg = new SaveFileDialog
                    {
                        Title = "Save backup",
                        FileName = SafeName(StringProp(msg, "filename")),
                        Filter = $"{StringProp(msg, "filterName")} (*.{StringProp(msg, "ext")})|*.{StringProp(msg, "ext")}|All files (*.*)|*.*",
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        OverwritePrompt = true,
                    };
                    // Cancelling is reported as ok with cancelled set, not as an error.
                    if (dlg.ShowDialog(this) != DialogResult.OK) { Post(new { type = "reply", id, ok = true, cancelled = true }); break; }
                    await File.WriteAllTextAsync(dlg.FileName, StringProp(msg, "content"), new UTF8Encoding(false));
                    Post(new { type = "reply", id, ok = true, path = dlg.FileName });
                    break;
                }
                case "file.import":
                {
                    using var dlg = new OpenFileDialog
                    {
                        Title = "Restore from backup",
                        Filter = $"{StringProp(msg, "filterName")} (*.{StringProp(msg, "ext")})|*.{StringProp(msg, "ext")}|All files (*.*)|*.*",
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    };
                    if (dlg.ShowDialog(this) != DialogResult.OK) { Post(new { type = "reply", id, ok = true, cancelled = true }); break; }
                    // The limit is 200 × 1024 × 1024 = 209,715,200 bytes, checked before the file
                    // is read.
                    if (new FileInfo(dlg.FileName).Length > 200 * 1024 * 1024)
                        throw new InvalidOperationException("That file is too large to be a backup.");
                    Post(new { type = "reply", id, ok = true, content = await File.ReadAllTextAsync(dlg.FileName) });
                    break;
                }
                case "pdf.save":
                {
                    using var dlg = new SaveFileDialog
                    {
                        Title = "Save as PDF",
                        FileName = SafeName(StringProp(msg, "filename")),
                        Filter = "PDF (*.pdf)|*.pdf",
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        OverwritePrompt = true,
                    };
                    if (dlg.ShowDialog(this) != DialogResult.OK) { Post(new { type = "reply", id, ok = true, cancelled = true }); break; }
                    var settings = _web.CoreWebView2.Environment.CreatePrintSettings();
                    settings.ShouldPrintBackgrounds = true;
                    settings.ShouldPrintHeaderAndFooter = false;
                    settings.Orientation = CoreWebView2PrintOrientation.Portrait;
                    // WebView2 print sizes are in inches, so this is an 8.5 × 11 portrait page
                    // with backgrounds and no header or footer.
                    settings.PageWidth = 8.5;
                    settings.PageHeight = 11;
                    var ok = await _web.CoreWebView2.PrintToPdfAsync(dlg.FileName, settings);
                    if (!ok) throw new InvalidOperationException("Windows couldn't write the PDF. Is the file open in another program?");
                    // The reply goes out before the open prompt, so the page isn't left waiting on
                    // the dialog.
                    Post(new { type = "reply", id, ok = true, path = dlg.FileName });
                    if (MessageBox.Show(this, "PDF saved:\n" + dlg.FileName + "\n\nOpen it now?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        // The PDF is saved and already reported; without a viewer it just stays closed.
                        try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure in these requests is returned as a reply carrying the exception
            // message under error.
            Post(new { type = "reply", id, ok = false, error = ex.Message });
        }
    }

    // Keeps one copy of the data file per day and deletes all but the newest 14.
    private static void KeepDailySafetyCopy()
    {
        try
        {
            if (!File.Exists(DataFile)) return;
            Directory.CreateDirectory(SafetyDir);
            // The date uses local time in yyyy-MM-dd, so each day gets one name.
            var todays = Path.Combine(SafetyDir, "data-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
            // Only the first save of a day creates the copy; later saves that day leave it alone.
            if (!File.Exists(todays)) File.Copy(DataFile, todays);
            // All paths share SafetyDir, so sorting descending puts the newest dates first. With
            // 16 copies, Skip(14) deletes the two oldest.
            foreach (var old in Directory.GetFiles(SafetyDir, "data-*.json").OrderByDescending(f => f).Skip(14))
                File.Delete(old);
        }
        catch { }
    }

    private static string SafeName(string name)
    {
        // Each invalid character becomes '-', so "Q1/Q2" turns into "Q1-Q2". An empty or
        // whitespace-only name falls back to "export".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        return string.IsNullOrWhiteSpace(name) ? "export" : name.Trim();
    }

    /// <summary>
    /// GetString throws for a non-string value such as a number, while a JSON null gives "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? (v.GetString() ?? "") : "";

    /// <summary>
    /// Unlike Str, this returns "" for any non-string value instead of throwing.
    /// </summary>
    private static string StringProp(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
}

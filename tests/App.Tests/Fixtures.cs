using System.Net;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaRia.App.Tests;

/// <summary>
/// The test's own signing key, tokens and folders: the only way past the licence check in a test.
/// </summary>
internal static class Fixtures
{
    public const string Code = "AAB-ABCDE-FGHJK-MNPQR-STUVW-XYZ23";
    public const string Machine = "TESTMACHINE";
    public static readonly ECDsa Key = ECDsa.Create();

    public static string TempDir() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "aab-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static LicenseClient Client(Uri server, string dir) =>
        new(server, Key.ExportSubjectPublicKeyInfoPem(), dir, Machine, "test-pc", "1.0.0");

    public static string Token(string key = Code, string machine = Machine, double expiresDays = 30, double recheckDays = 7) =>
        LicenseToken.Create(new LicensePayload
        {
            Key = key, MachineId = machine, Customer = "Test Customer",
            Expires = DateTimeOffset.UtcNow.AddDays(expiresDays),
            RecheckBy = DateTimeOffset.UtcNow.AddDays(recheckDays),
            Issued = DateTimeOffset.UtcNow,
        }, Key);

    /// <summary>A server that accepts every key for the machine that asks.</summary>
    public static (int, object) Accept(string path, JsonElement request) =>
        (200, new { token = Token(request.GetProperty("key").GetString()!, request.GetProperty("machine").GetString()!), appConfig = new { theme = "navy" } });

    /// <summary>A port on this machine that nothing listens on.</summary>
    public static Uri ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}

/// <summary>The test's own licence server on 127.0.0.1, answering each POST as the test says.</summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, JsonElement, (int Status, object Body)> _answer;

    public Uri Url { get; } = Fixtures.ClosedPort();
    public List<string> Paths { get; } = [];

    public TestServer(Func<string, JsonElement, (int, object)> answer)
    {
        _answer = answer;
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            lock (Paths) Paths.Add(path);
            var (status, body) = _answer(path, JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// One thread with a WinForms message loop, as the app's UI thread, so the forms' async handlers and
/// modal dialogs run as they do in the app. MainForm's data folder points into a temporary folder.
/// </summary>
internal static class Ui
{
    private static readonly Control Marshal;

    static Ui()
    {
        // MainForm and Program read LocalApplicationData once; under Mono it follows XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Fixtures.TempDir());
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            marshal = new Control();
            _ = marshal.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Marshal = marshal!;
    }

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Marshal.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI test didn't finish.");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits for the modal dialog with this title (Mono's file dialogs and message boxes are forms
    /// of this process) and answers it: a path to choose, or none to cancel.
    /// </summary>
    public static async Task Answer(string title, string? path, DialogResult result = DialogResult.OK)
    {
        Form? dialog = null;
        await Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f.Text == title)) != null);
        if (path == null) { dialog!.DialogResult = result; return; }
        // The file name box is the second combo box, after the file type.
        Fixtures.All(dialog!).OfType<ComboBox>().ElementAt(1).Text = path;
        Fixtures.All(dialog!).OfType<Button>().Single(b => b.Text is "Save" or "Open").PerformClick();
    }

    /// <summary>Lets the message loop run until the condition holds, for at most ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), "The expected state was never reached.");
    }
}

/// <summary>MainForm as Program opens it, with the WebView2 stand-in playing its pages.</summary>
internal sealed class AppWindow : IDisposable
{
    public const string Origin = "https://app.brasaria.example/";
    public const string ActivatePage = Origin + "app/activate.html";

    public MainForm Form { get; }
    public CoreWebView2 Web => Form.Controls.OfType<WebView2>().Single().CoreWebView2;

    private AppWindow(LicenseClient license) => Form = new MainForm(license);

    /// <summary>Shows the form and lets the activation page report ready, as it does on load.</summary>
    public static async Task<AppWindow> OpenAsync(LicenseClient license)
    {
        var window = new AppWindow(license);
        window.Form.Show();
        await Ui.Until(() => window.Form.Controls.OfType<WebView2>().Single().CoreWebView2?.Source == ActivatePage);
        window.Post(new { type = "activatePageReady" });
        return window;
    }

    /// <summary>A window whose startup check passed online, on the calculators.</summary>
    public static async Task<AppWindow> LicensedAsync(TestServer server)
    {
        var license = Fixtures.Client(server.Url, Fixtures.TempDir());
        Assert.True((await license.ActivateAsync(Fixtures.Code)).IsLicensed);
        var window = await OpenAsync(license);
        await Ui.Until(() => window.Web.Source == Origin);
        return window;
    }

    public void Post(object message, string? source = null) =>
        Web.PostWebMessageFromPage(JsonSerializer.Serialize(message), source);

    /// <summary>Posts as the page and waits for the host's next message of the given type.</summary>
    public async Task<JsonElement> AskAsync(object message, string replyType)
    {
        Web.PostedToPage.Clear();
        Post(message);
        JsonElement? reply = null;
        await Ui.Until(() => (reply = Web.PostedToPage.Select(m => JsonDocument.Parse(m).RootElement)
            .Cast<JsonElement?>().FirstOrDefault(m => m!.Value.GetProperty("type").GetString() == replyType)) != null);
        return reply!.Value;
    }

    public void Dispose() => Form.Dispose();
}

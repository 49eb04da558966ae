using System.Net;
using System.Net.Sockets;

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

    /// <summary>Lets the message loop run until the condition holds, for at most ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), "The expected state was never reached.");
    }
}

namespace BrasaRia.App;

internal static class Program
{
    // The licence server. The environment variable points a test run at a server on this machine.
    private const string DefaultServer = "https://license.brasaria.example/";
    private const string ServerVariable = "BRASARIA_LICENSE_SERVER";

    // The licence server's public key. Only this half was kept: the private half was thrown away
    // when the pair was made, so no token for this key can be signed from this repository.
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF5GkZabaiCOa6zft++I6ePrCBGN2
        ywmZgHNS3HGMP2U5fvcZ0OhzkToDDwNLjgHy+wE0AAxCQpWoVzphr/SJSg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>The same folder as MainForm's data: licence state and the browser's profile.</summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaRia");

    public static readonly string Version = typeof(Program).Assembly.GetName().Version!.ToString(3);

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var server = new Uri(Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } url ? url : DefaultServer);
        using var license = new LicenseClient(server, PublicKeyPem, DataDir, MachineIdentity.Get(),
                                              Environment.MachineName, Version);
        // Before any window, so no synchronization context is waiting on this thread.
        var check = license.CheckAtStartupAsync().GetAwaiter().GetResult();
        if (!check.IsLicensed)
        {
            using var activation = new ActivationForm(license, check.Message ?? "", license.SavedKey);
            if (activation.ShowDialog() != DialogResult.OK) return;
        }
        Application.Run(new MainForm(license));
    }

    /// <summary>An embedded page, style sheet or script, by its path under web/.</summary>
    public static byte[] ReadResourceBytes(string name)
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream(name)
                           ?? throw new FileNotFoundException("The app is missing its resource " + name + ".");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

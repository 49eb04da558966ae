namespace BrasaRia.App.Tests;

public class MainFormTests
{
    /// <summary>
    /// A well-formed key that Server() refuses, so its refusal comes from the server and not from
    /// normalization.
    /// </summary>
    private const string Other = "AAB-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF";

    // Accepts only Fixtures.Code; deactivation is refused the first time, then accepted.
    private static TestServer Server()
    {
        // && binds tighter than ||, so a request is refused if its key isn't Fixtures.Code, or if
        // it is the first deactivate. The counter is only incremented for deactivate requests
        // carrying Fixtures.Code: the first gives 1 and a refusal, the second gives 2 and a 200.
        int deactivations = 0;
        return new TestServer((path, request) =>
            request.GetProperty("key").GetString() != Fixtures.Code || path == "api/deactivate" && ++deactivations == 1
                ? (403, new { error = "refused", message = "Refused " + request.GetProperty("key").GetString() })
                : path == "api/deactivate" ? (200, new { }) : Fixtures.Accept(path, request));
    }

    /// <summary>
    /// Reads an embedded file as UTF-8 text, to compare with what the window served.
    /// </summary>
    private static string Resource(string name) => System.Text.Encoding.UTF8.GetString(Program.ReadResourceBytes(name));

    [Fact]
    public void Opening_asks_for_activation_with_the_checks_message_or_goes_to_the_calculators() => Ui.Run(async () =>
    {
        using var server = Server();
        var dir = Fixtures.TempDir();
        // A token is saved through the accepting server first, then the window starts against a
        // server that answers "revoked". The saved token is refused at startup, and the page is
        // told why.
        using (var accepted = Fixtures.Client(server.Url, dir)) await accepted.ActivateAsync(Fixtures.Code);
        using (var refusing = new TestServer((_, _) => (403, new { error = "revoked", message = "Revoked." })))
        using (var window = await AppWindow.OpenAsync(Fixtures.Client(refusing.Url, dir)))
        {
            // The first message to the page is the reply to activatePageReady, which OpenAsync
            // posts.
            await Ui.Until(() => window.Web.PostedToPage.Count > 0);
            var ask = JsonDocument.Parse(window.Web.PostedToPage[0]).RootElement;
            Assert.Equal("needActivation", ask.GetProperty("type").GetString());
            Assert.Equal("Revoked.", ask.GetProperty("message").GetString());
            Assert.Equal("error", ask.GetProperty("kind").GetString());
            Assert.Equal(Fixtures.Code, ask.GetProperty("code").GetString());
            Assert.Equal(Fixtures.Machine, ask.GetProperty("machineId").GetString());
            Assert.Equal(Program.Version, ask.GetProperty("appVersion").GetString());
        }

        // LicensedAsync uses a fresh folder, so the revoked state above does not carry over.
        using var licensed = await AppWindow.LicensedAsync(server);
        Assert.Contains("<h1>Diagnostic Calculator</h1>", licensed.Web.DocumentText);
    });

    [Fact]
    public void Activating_from_the_page_shows_refusals_and_opens_the_calculators() => Ui.Run(async () =>
    {
        using var server = Server();
        using var window = await AppWindow.OpenAsync(Fixtures.Client(server.Url, Fixtures.TempDir()));

        // "abc" fails normalization and is answered locally. Other is well-formed, so its refusal
        // carries the server's words.
        var malformed = await window.AskAsync(new { type = "activate", code = "abc" }, "activateResult");
        Assert.StartsWith("That doesn't look like a license code.", malformed.GetProperty("message").GetString());
        var refused = await window.AskAsync(new { type = "activate", code = Other }, "activateResult");
        Assert.Equal("Refused " + Other, refused.GetProperty("message").GetString());

        // Success gets no activateResult reply. The window navigates to the origin instead, which
        // is what the test waits for.
        window.Post(new { type = "activate", code = Fixtures.Code.ToLowerInvariant() });
        await Ui.Until(() => window.Web.Source == AppWindow.Origin);
        Assert.Contains("<h1>Diagnostic Calculator</h1>", window.Web.DocumentText);
    });

    [Fact]
    public void Deactivate_reports_a_refusal_and_on_success_copies_the_key_and_shows_the_notice() => Ui.Run(async () =>
    {
        using var server = Server();
        using var window = await AppWindow.LicensedAsync(server);

        // The first deactivation reaches the server as count 1 and is refused; the one posted next
        // is count 2 and succeeds.
        var refused = await window.AskAsync(new { type = "deactivate" }, "deactivateResult");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("Refused " + Fixtures.Code, refused.GetProperty("message").GetString());

        window.Post(new { type = "deactivate" });
        await Ui.Until(() => window.Web.Source == AppWindow.ActivatePage);
        Assert.Equal(Fixtures.Code, Clipboard.GetText());
        // After deactivation the page is asked again with kind info and a null code, and the
        // message names the key now on the clipboard.
        var notice = await window.AskAsync(new { type = "activatePageReady" }, "needActivation");
        Assert.Equal("info", notice.GetProperty("kind").GetString());
        Assert.Equal(JsonValueKind.Null, notice.GetProperty("code").ValueKind);
        Assert.Contains(Fixtures.Code + " is on your clipboard", notice.GetProperty("message").GetString());
    });

    [Fact]
    public void Calculators_are_served_only_behind_the_licence() => Ui.Run(async () =>
    {
        using var server = Server();
        // The empty path and index.html both serve the Diagnostic Calculator, matching the first
        // two headings below.
        string[] calculators = ["", "index.html", "monthly-pricing.html", "proposal-builder.html", "custom-calculator.html"];
        using (var window = await AppWindow.OpenAsync(Fixtures.Client(server.Url, Fixtures.TempDir())))
        {
            // Unlicensed, each calculator path and the activation path give the activation page.
            // theme.css and shell.js are still served, and an unknown page gives 404.
            foreach (var path in calculators.Concat(["app/activate.html"]))
            {
                window.Web.Navigate(AppWindow.Origin + path);
                Assert.Equal(Resource("ui/activate.html"), window.Web.DocumentText);
            }
            window.Web.Navigate(AppWindow.Origin + "app/theme.css");
            Assert.Equal(Resource("ui/theme.css"), window.Web.DocumentText);
            window.Web.Navigate(AppWindow.Origin + "app/shell.js");
            Assert.Equal(Resource("ui/shell.js"), window.Web.DocumentText);
            window.Web.Navigate(AppWindow.Origin + "calculator.html");
            Assert.Equal(404, window.Web.DocumentStatusCode);
        }

        using var licensed = await AppWindow.LicensedAsync(server);
        string[] headings = ["Diagnostic Calculator", "Diagnostic Calculator", "Monthly Pricing", "Proposal Builder", "Custom Calculator"];
        for (int i = 0; i < calculators.Length; i++)
        {
            licensed.Web.Navigate(AppWindow.Origin + calculators[i]);
            var page = licensed.Web.DocumentText!;
            Assert.Contains("<h1>" + headings[i] + "</h1>", page);
            // Licensed pages get the stylesheet link right before </head> and shell.js right
            // before </body>, with the newlines the host inserts, plus the list of tools as a
            // script.
            Assert.Contains("<link rel=\"stylesheet\" href=\"/app/theme.css\">\n</head>", page);
            Assert.Contains("window.AAB_TOOLS = [\"diagnostic\",\"monthly\",\"builder\",\"custom\"];", page);
            Assert.Contains("<script src=\"/app/shell.js\"></script>\n</body>", page);
        }
    });

    [Fact]
    public void Other_origins_are_kept_out() => Ui.Run(async () =>
    {
        using var server = Server();
        using var window = await AppWindow.OpenAsync(Fixtures.Client(server.Url, Fixtures.TempDir()));

        // Navigating to another origin leaves the window on the activation page.
        window.Web.Navigate("https://example.com/");
        Assert.Equal(AppWindow.ActivatePage, window.Web.Source);
        Assert.True(window.Web.RequestNewWindow("https://example.com/popup"));

        // A quit message from another origin is ignored. The same message with no source given
        // closes or hides the form.
        window.Post(new { type = "quit" }, source: "https://example.com/");
        Assert.True(window.Form.Visible);
        window.Post(new { type = "quit" });
        Assert.True(window.Form.IsDisposed || !window.Form.Visible);
    });
}

/*
 * Tests drive a licensed app window the way the page script does: each posts a typed JSON message
 * and awaits the window's answer of a given type. They cover the licence details message, the
 * redirect to the activation page without a licence, saving and loading with dated safety copies,
 * export and import through file dialogs, saving as PDF, and copying to the clipboard. Dialogs are
 * answered by a task from Ui.Answer that is started before the request, because the request's
 * reply only comes once the modal dialog closes.
 */
namespace BrasaRia.App.Tests;

/// <summary>The shell's requests, as shell.js sends them, through MainForm behind the gate.</summary>
public class ShellTests
{
    /// <summary>
    /// The same data file the app writes, so the save test can delete it first and read what was
    /// actually written.
    /// </summary>
    private static string DataFile => Path.Combine(Program.DataDir, "data.json");

    private static Task<JsonElement> Request(AppWindow window, string type, object? fields = null)
    {
        // Flattens the anonymous fields into a dictionary so type and id can be added; for example
        // Request(w, "store.load") sends {type: "store.load", id: "store.load-1"} and awaits the
        // next "reply" message.
        var message = JsonSerializer.SerializeToElement(fields ?? new { }).EnumerateObject()
            .ToDictionary(p => p.Name, p => (object)p.Value);
        // Set after the fields are copied, so it wins over any "type" field the caller passed.
        message["type"] = type;
        message["id"] = type + "-1";
        return window.AskAsync(message, "reply");
    }

    [Fact]
    public void The_licence_message_carries_the_details_and_a_page_without_a_licence_goes_back() => Ui.Run(async () =>
    {
        using var server = new TestServer(Fixtures.Accept);
        using (var window = await AppWindow.LicensedAsync(server))
        {
            // Posting calculatorReady is what brings back the "license" message checked below.
            var licence = await window.AskAsync(new { type = "calculatorReady" }, "license");
            Assert.Equal("Test Customer", licence.GetProperty("customer").GetString());
            Assert.Equal(Fixtures.Code, licence.GetProperty("code").GetString());
            Assert.Equal(30, licence.GetProperty("daysLeft").GetInt32());
            Assert.False(licence.GetProperty("offline").GetBoolean());
            Assert.True(licence.GetProperty("recheckBy").GetDateTimeOffset() < licence.GetProperty("expires").GetDateTimeOffset());
            Assert.Equal(Fixtures.Machine, licence.GetProperty("machineId").GetString());
            Assert.Equal(Program.Version, licence.GetProperty("appVersion").GetString());
            Assert.Equal(["store", "files", "pdf"], licence.GetProperty("channels").EnumerateArray().Select(c => c.GetString()));
            Assert.Equal("navy", licence.GetProperty("config").GetProperty("theme").GetString());
        }

        // A client pointed at a closed port and an empty temp directory has no licence to show.
        using var unlicensed = await AppWindow.OpenAsync(Fixtures.Client(Fixtures.ClosedPort(), Fixtures.TempDir()));
        unlicensed.Web.Navigate(AppWindow.Origin);
        unlicensed.Post(new { type = "calculatorReady" });
        Assert.Equal(AppWindow.ActivatePage, unlicensed.Web.Source);
    });

    [Fact]
    public void Saving_writes_data_json_keeps_one_safety_copy_a_day_and_refuses_a_non_object() => Ui.Run(async () =>
    {
        // Clears earlier copies and the data file, then seeds fifteen old dated copies so pruning
        // can be observed.
        var safety = Directory.CreateDirectory(Path.Combine(Program.DataDir, "safety-copies"));
        foreach (var file in safety.GetFiles()) file.Delete();
        File.Delete(DataFile);
        for (int day = 1; day <= 15; day++) File.WriteAllText(Path.Combine(safety.FullName, $"data-2020-01-{day:00}.json"), "{}");
        using var server = new TestServer(Fixtures.Accept);
        using var window = await AppWindow.LicensedAsync(server);

        foreach (var notes in new[] { "first", "second", "third" })
            Assert.True((await Request(window, "store.save", new { data = new { diagnostic = new { notes } } })).GetProperty("ok").GetBoolean());

        var loaded = await Request(window, "store.load");
        Assert.Equal("third", loaded.GetProperty("data").GetProperty("diagnostic").GetProperty("notes").GetString());
        var copies = safety.GetFiles().Select(f => f.Name).OrderBy(n => n).ToList();
        // Fifteen seeded copies plus one for today makes sixteen, and three saves on the same day
        // still add only one; keeping fourteen drops the two oldest, days 01 and 02.
        Assert.Equal(14, copies.Count);
        // The ordinal name sort matches date order because the yyyy-MM-dd part is fixed width.
        Assert.Equal("data-2020-01-03.json", copies[0]);
        var today = Path.Combine(safety.FullName, "data-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
        // Today's copy still holds "first" after the second and third saves, so a day's copy is
        // not rewritten by later saves.
        Assert.Contains("\"first\"", File.ReadAllText(today));
        // The save goes through a .tmp file, which must be gone once the save has finished.
        Assert.False(File.Exists(DataFile + ".tmp"));

        // A JSON array is not an object, so it is refused and data.json keeps the last good save.
        var refused = await Request(window, "store.save", new { data = new[] { 1 } });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("Nothing to save.", refused.GetProperty("error").GetString());
        Assert.Contains("\"third\"", File.ReadAllText(DataFile));
    });

    [Fact]
    public void Backups_go_through_the_file_dialogs_and_a_huge_file_is_refused() => Ui.Run(async () =>
    {
        using var server = new TestServer(Fixtures.Accept);
        using var window = await AppWindow.LicensedAsync(server);
        var backup = Path.Combine(Fixtures.TempDir(), "backup.json");
        var content = "{\"monthly\":{\"notes\":\"kept\"}}";

        var answering = Ui.Answer("Save backup", backup);
        var exported = await Request(window, "file.export", new { filename = "backup", filterName = "Backup", ext = "json", content });
        await answering;
        Assert.Equal(backup, exported.GetProperty("path").GetString());
        Assert.Equal(content, File.ReadAllText(backup));

        answering = Ui.Answer("Restore from backup", null, DialogResult.Cancel);
        Assert.True((await Request(window, "file.import", new { filterName = "Backup", ext = "json" })).GetProperty("cancelled").GetBoolean());
        await answering;

        answering = Ui.Answer("Restore from backup", backup);
        var imported = await Request(window, "file.import", new { filterName = "Backup", ext = "json" });
        await answering;
        Assert.Equal(content, imported.GetProperty("content").GetString());

        // Sets the length to one byte over 200 MiB without writing any content, just past the
        // import size limit.
        using (var huge = File.Create(backup)) huge.SetLength(200L * 1024 * 1024 + 1);
        answering = Ui.Answer("Restore from backup", backup);
        var refused = await Request(window, "file.import", new { filterName = "Backup", ext = "json" });
        await answering;
        Assert.Equal("That file is too large to be a backup.", refused.GetProperty("error").GetString());
    });

    [Fact]
    public void Save_as_pdf_prints_a_letter_page_and_copy_reaches_the_clipboard() => Ui.Run(async () =>
    {
        using var server = new TestServer(Fixtures.Accept);
        using var window = await AppWindow.LicensedAsync(server);
        var pdf = Path.Combine(Fixtures.TempDir(), "page.pdf");

        var answering = Ui.Answer("Save as PDF", pdf);
        // Once the save dialog has been answered, the follow-up prompt is answered with Yes on the
        // UI thread's context.
        var offer = answering.ContinueWith(_ => Ui.Answer("Ask A Bookkeeper", null, DialogResult.Yes), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        var saved = await Request(window, "pdf.save", new { filename = "Diagnostic Calculator" });
        await offer;
        // With no PDF viewer to open it, the saved PDF still gets its one reply.
        await Ui.Until(() => !Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible));
        // Exactly one message went to the page, which is the reply to the PDF save.
        Assert.Single(window.Web.PostedToPage);
        Assert.Equal(pdf, saved.GetProperty("path").GetString());
        var text = File.ReadAllText(pdf);
        Assert.StartsWith("%PDF-", text);
        // 612 by 792 points is an 8.5 by 11 inch letter page at 72 points per inch.
        Assert.Contains("/MediaBox [0 0 612 792]", text);
        Assert.Contains("Printed from " + AppWindow.Origin, text);

        // A copy request gets no reply, so the clipboard is read directly after posting.
        window.Post(new { type = "copy", text = "Notes to copy" });
        Assert.Equal("Notes to copy", Clipboard.GetText());
    });
}

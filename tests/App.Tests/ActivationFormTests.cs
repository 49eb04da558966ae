/*
 * Drives ActivationForm on the test UI thread against a server that refuses every code, and checks
 * two paths: an empty field is caught before any request, and a refusal shows the server's own
 * message in red while the dialog stays open.
 */
namespace BrasaRia.App.Tests;

public class ActivationFormTests
{
    // The labels stand in order: title, blurb, message, computer ID.
    private static string Message(Form form) => Fixtures.All(form).OfType<Label>().ElementAt(2).Text;

    [Fact]
    public void An_empty_field_asks_for_the_code_and_a_refusal_shows_the_servers_words() => Ui.Run(async () =>
    {
        using var server = new TestServer((_, _) => (403, new { error = "unknown_key", message = "Unknown code." }));
        using var client = Fixtures.Client(server.Url, Fixtures.TempDir());
        using var form = new ActivationForm(client, "", null);
        form.Show();
        var activate = Fixtures.All(form).OfType<Button>().Single(b => b.Text == "Activate");

        activate.PerformClick();
        Assert.Equal("Type or paste your license code first.", Message(form));
        // No path was recorded, so the empty-field message came from the form itself and no
        // request reached the server.
        Assert.Empty(server.Paths);

        Fixtures.All(form).OfType<TextBox>().Single().Text = Fixtures.Code;
        activate.PerformClick();
        await Ui.Until(() => Message(form) == "Unknown code.");
        // A refusal turns the message label red, and the dialog stays open without an OK result,
        // so the user can try again.
        Assert.Equal(Color.FromArgb(204, 51, 51), Fixtures.All(form).OfType<Label>().ElementAt(2).ForeColor);
        Assert.True(form.Visible);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
    });
}

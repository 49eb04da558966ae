/*
 * A dialog that takes a license code, passes it to LicenseClient.ActivateAsync and closes with
 * DialogResult.OK once the reply says the app is licensed. The message passed in is shown under
 * the code box, and later results replace it through ShowMessage. Quit closes the dialog with
 * Cancel. While a request is pending, the button and box are disabled and the wait cursor shows.
 */
namespace BrasaRia.App;

/// <summary>
/// Shown when the app refuses to start: ask for the license key, activate, and get out of the
/// way once it checks out.
/// </summary>
internal sealed class ActivationForm : Form
{
    private readonly LicenseClient _license;
    private readonly TextBox _code;
    private readonly Label _message;
    private readonly Button _activate;

    /// <summary>
    /// message is the first text shown in red under the code box, and a null prefill leaves the box
    /// empty.
    /// </summary>
    public ActivationForm(LicenseClient license, string message, string? prefill)
    {
        _license = license;

        Text = "Activate Ask A Bookkeeper";
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(0, 0, 24, 20);
        BackColor = Color.White;

        var layout = new TableLayoutPanel
        {
            Location = new Point(24, 20),
            AutoSize = true,
            ColumnCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
        };

        var title = new Label
        {
            Text = "Enter your license code",
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            ForeColor = Navy,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
        };
        var blurb = new Label
        {
            Text = "Your code was sent to you when you purchased. It looks like AAB-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.",
            AutoSize = true,
            MaximumSize = new Size(480, 0),
        };

        // Uppercasing here only affects what is displayed, because LicenseKeys.Normalize
        // uppercases again and accepts the code with or without the prefix and dashes.
        _code = new TextBox
        {
            Width = 480,
            Font = new Font("Consolas", 13f),
            CharacterCasing = CharacterCasing.Upper,
            Text = prefill ?? "",
            Margin = new Padding(0, 14, 0, 6),
        };

        _message = new Label
        {
            Text = message ?? "",
            ForeColor = Red,
            AutoSize = true,
            MaximumSize = new Size(480, 0),
            Margin = new Padding(0, 4, 0, 6),
        };

        var computerId = new Label
        {
            Text = "Computer ID: " + license.MachineId,
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 8.5f),
            AutoSize = true,
        };

        _activate = new Button
        {
            Text = "Activate",
            AutoSize = true,
            Padding = new Padding(12, 3, 12, 3),
            BackColor = Color.FromArgb(34, 39, 240),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        _activate.FlatAppearance.BorderSize = 0;

        var quit = new Button
        {
            Text = "Quit",
            AutoSize = true,
            Padding = new Padding(12, 3, 12, 3),
            DialogResult = DialogResult.Cancel,
        };

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 14, 0, 0),
        };
        // With RightToLeft flow the first control added sits rightmost, so Activate ends up to the
        // right of Quit.
        buttons.Controls.Add(_activate);
        buttons.Controls.Add(quit);

        layout.Controls.Add(title);
        layout.Controls.Add(blurb);
        layout.Controls.Add(_code);
        layout.Controls.Add(_message);
        layout.Controls.Add(computerId);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // Enter clicks Activate. Esc triggers Quit, whose DialogResult.Cancel closes the dialog.
        AcceptButton = _activate;
        CancelButton = quit;

        _activate.Click += async (_, _) => await ActivateAsync();
        // Selecting all on first display lets a pasted code replace a prefilled one in one step.
        Shown += (_, _) => { _code.Focus(); _code.SelectAll(); };
    }

    private async Task ActivateAsync()
    {
        // A blank box is refused here without calling the server, and other malformed codes come
        // back from LicenseClient.ActivateAsync as a message.
        if (string.IsNullOrWhiteSpace(_code.Text))
        {
            ShowMessage("Type or paste your license code first.", Red);
            return;
        }

        // Disabling both controls stops a second click or Enter from starting another activation
        // while one is awaited.
        _activate.Enabled = false;
        _code.Enabled = false;
        UseWaitCursor = true;
        ShowMessage("Activating…", Color.DimGray);
        try
        {
            var result = await _license.ActivateAsync(_code.Text);
            if (result.IsLicensed)
            {
                // Setting DialogResult.OK before closing is what tells the code that showed the
                // dialog that activation succeeded.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The message comes from the server or from LicenseClient, for example when the
                // server can't be reached or the code doesn't look like a key.
                ShowMessage(result.Message ?? "Activation failed.", Red);
            }
        }
        finally
        {
            UseWaitCursor = false;
            // After a successful Close the form may already be disposed, so the controls are only
            // re-enabled when it still exists, ready for another try.
            if (!IsDisposed) { _activate.Enabled = true; _code.Enabled = true; }
        }
    }

    private void ShowMessage(string text, Color color)
    {
        _message.ForeColor = color;
        _message.Text = text;
    }

    private static readonly Color Navy = Color.FromArgb(0, 0, 102);
    private static readonly Color Red = Color.FromArgb(204, 51, 51);
}

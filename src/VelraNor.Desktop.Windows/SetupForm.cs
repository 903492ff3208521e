/*
 * Runs as a first-run dialog that asks for the shop server address and whether to join an existing
 * business or create one. Both buttons run the same validation through OriginPolicy. On success it
 * fills Settings and CreateBusiness and closes with DialogResult.OK. Callers should read those
 * properties only after that result; an invalid address leaves the dialog open and shows the
 * error.
 */
using VelraNor.Desktop.Core;

namespace VelraNor.Desktop.Windows;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Stays null until a successful Submit, so it is meaningful only when the dialog ended with
    /// OK.
    /// </summary>
    public DesktopSettings Settings { get; private set; } = null!;
    public bool CreateBusiness { get; private set; }
    private readonly TextBox server = new()
    {
        Dock = DockStyle.Fill,
        PlaceholderText = "https://your-shop-server.example"
    };
    private readonly Label error = new()
    {
        AutoSize = true,
        ForeColor = Color.DarkRed,
        MaximumSize = new Size(540, 0)
    };

    public SetupForm(string? previousServer = null)
    {
        Text = "Welcome to BeldeTo";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 300);
        MinimumSize = new Size(620, 340);
        MaximizeBox = false;
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Font;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 1,
            RowCount = 6
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label
        {
            Text = "Connect this PC to your BeldeTo server",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold)
        });
        layout.Controls.Add(new Label
        {
            Text = "Server address supplied by your administrator",
            AutoSize = true,
            Margin = new Padding(0, 16, 0, 6)
        });
        layout.Controls.Add(server);
        // A previously used address is pre-filled so the user can correct it instead of retyping
        // it.
        server.Text = previousServer ?? "";
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 16, 0, 0)
        };
        var connect = new Button { Text = "Connect existing business", AutoSize = true };
        var create = new Button { Text = "Create business", AutoSize = true };
        connect.Click += (_, _) => Submit(false);
        create.Click += (_, _) => Submit(true);
        actions.Controls.AddRange(new Control[] { connect, create });
        layout.Controls.Add(actions);
        layout.Controls.Add(new Label
        {
            Text = "Existing businesses keep their accounts and history. A new business is set up on the PC that runs its shop server.",
            AutoSize = true,
            MaximumSize = new Size(540, 0)
        });
        layout.Controls.Add(error);
        Controls.Add(layout);
        // Pressing Enter connects to an existing business, never creating a new one.
        AcceptButton = connect;
    }

    private void Submit(bool create)
    {
        try
        {
            // Surrounding spaces are trimmed before validation, and the stored value is
            // OriginPolicy's Origin.AbsoluteUri rather than the raw text; an invalid address
            // throws ArgumentException.
            var origin = new OriginPolicy(server.Text.Trim()).Origin.AbsoluteUri;
            Settings = new DesktopSettings(1, origin, null);
            CreateBusiness = create;
            // Setting DialogResult ends a modal ShowDialog with OK, which signals the caller that
            // Settings is filled.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ArgumentException exception)
        {
            // The policy's message is shown in red under the buttons; the dialog stays open and
            // the properties are left unset.
            error.Text = exception.Message;
        }
    }
}

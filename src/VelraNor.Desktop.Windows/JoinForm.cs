/*
 * Dialog for joining a shop through the finder service. A one-second timer polls STATUS, and the
 * buttons send CHOOSE, ASK_AGAIN or NOT_THIS_SHOP. Each reply goes to Render, where JoinShop.View
 * decides the message and which controls are shown. The form closes with OK once the view reports
 * joined and the ready callback agrees; the close button ends it with Cancel.
 */
using VelraNor.Desktop.Core;
using VelraNor.NodeService.Core;

namespace VelraNor.Desktop.Windows;

sealed class JoinForm : Form
{
    private readonly ShellText text;
    /// <summary>
    /// Consulted only after the view reports joined; while it returns false the form stays open and
    /// polling continues.
    /// </summary>
    private readonly Func<bool> ready;
    private readonly Label message = new() { AutoSize = true, MaximumSize = new Size(520, 0),
        Margin = new Padding(0, 8, 0, 0) };
    private readonly ListBox shops = new()
    {
        Dock = DockStyle.Fill,
        Height = 140,
        Margin = new Padding(0, 12, 0, 0),
        DisplayMember = "Name",
        Visible = false
    };
    private readonly Button choose = new() { AutoSize = true, Visible = false };
    private readonly Button askAgain = new() { AutoSize = true, Visible = false };
    private readonly Button decline = new() { AutoSize = true, Visible = false };
    private readonly Button close = new() { AutoSize = true };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// Newline-joined pins of the list last loaded into the box. It starts empty, so a reply with
    /// no shops leaves the box untouched.
    /// </summary>
    private string shown = "";
    /// <summary>
    /// Set while Tell awaits a reply, so timer ticks skip their STATUS poll instead of overlapping
    /// it.
    /// </summary>
    private bool sending;

    public JoinForm(ShellText text, Func<bool> ready)
    {
        this.text = text;
        this.ready = ready;
        Text = text[ShellString.JoinTitle];
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        if (text.RightToLeft)
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
        }
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            Padding = new Padding(24),
            ColumnCount = 1,
            Width = 580
        };
        // The 520 column width matches the message label's MaximumSize, so long text wraps inside
        // the column.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520));
        layout.Controls.Add(new Label
        {
            Text = text[ShellString.JoinTitle],
            AutoSize = true,
            Font = new Font(Font.FontFamily, 14, FontStyle.Bold)
        });
        layout.Controls.Add(message);
        layout.Controls.Add(shops);
        choose.Text = text[ShellString.JoinThisShop];
        askAgain.Text = text[ShellString.JoinAskAgain];
        decline.Text = text[ShellString.JoinNotThisShop];
        close.Text = text[ShellString.JoinClose];
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 16, 0, 0)
        };
        buttons.Controls.AddRange([choose, askAgain, decline, close]);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        CancelButton = close;
        AcceptButton = choose;
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        choose.Click += async (_, _) =>
        {
            if (shops.SelectedItem is FinderShop entry)
                await Tell(new FinderRequest("CHOOSE", entry.Pin));
        };
        askAgain.Click += async (_, _) =>
            await Tell(new FinderRequest("ASK_AGAIN", null));
        decline.Click += async (_, _) =>
            await Tell(new FinderRequest("NOT_THIS_SHOP", null));
        timer.Tick += async (_, _) =>
        {
            if (!sending) await Tell(new FinderRequest("STATUS", null));
        };
        Shown += (_, _) => timer.Start();
        FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); };
    }

    private async Task Tell(FinderRequest request)
    {
        sending = true;
        try
        {
            Render(await FinderClient.Send(request));
        }
        finally
        {
            sending = false;
        }
    }

    private void Render(FinderStatus? status)
    {
        // A reply can arrive after the form has closed; touching its disposed controls would
        // throw.
        if (IsDisposed) return;
        var view = JoinShop.View(status);
        if (view.Joined && ready())
        {
            timer.Stop();
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        // Falls back to the generic shop wording when the reply has no shop name or an empty one.
        var subject = status?.Shop is { Length: > 0 } name ? name : text[ShellString.JoinYourShop];
        // Only these three messages take the shop name as a format argument; the rest are plain
        // lookups.
        var label = view.Message is ShellString.JoinWaiting or ShellString.JoinRefused or ShellString.JoinBusy
            ? text.Format(view.Message, subject)
            : text[view.Message];
        if (view.CanDecline && status?.Here is { Length: > 0 } current)
            label += "\n\n" + text.Format(ShellString.JoinSeenAt, current);
        if (label != message.Text) message.Text = label;
        shops.Visible = choose.Visible = view.ShowShops;
        askAgain.Visible = view.CanAskAgain;
        decline.Visible = view.CanDecline;
        var found = status?.Shops ?? [];
        var key = string.Join('\n', found.Select(entry => entry.Pin));
        // Rebuilding only when the pin sequence changes keeps the user's selection from resetting
        // every second. For example, pins A,B followed by A,B again return here.
        if (key == shown) return;
        // Selection is carried over by pin. If B was selected and the new list is C,B, B stays
        // selected; if B is gone, the first entry is chosen, or nothing when the list is empty.
        var kept = (shops.SelectedItem as FinderShop)?.Pin;
        shown = key;
        shops.Items.Clear();
        shops.Items.AddRange(found.ToArray());
        shops.SelectedItem = found.FirstOrDefault(entry => entry.Pin == kept) ?? found.FirstOrDefault();
    }
}

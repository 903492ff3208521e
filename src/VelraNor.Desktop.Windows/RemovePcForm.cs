/*
 * Shows a dialog that lists the shop's enrolled PCs and revokes one. Each request runs the
 * node-service executable on a worker thread and hands its standard output to RemovePc.Parse.
 * Showing the form starts the first "pcs" listing, and the list box holds Row records for display.
 * A confirmed removal sends "remove-pc" with the PC's id, then reloads the list. The shared busy
 * flag blocks a second removal and keeps the window open while that request runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using VelraNor.Desktop.Core;

namespace VelraNor.Desktop.Windows;

// The admin's remove-a-client-PC control: lists the shop's enrolled PCs from the
// local node service and revokes one on confirmation.
internal sealed class RemovePcForm : Form
{
    private readonly ShellText text;
    private readonly string nodeService;
    private readonly ListBox pcs;
    private readonly Label status;
    private readonly Button remove;
    private readonly Button close;
    /// <summary>
    /// True only while a remove-pc request is running; closing is cancelled and the remove button
    /// stays disabled while it is set.
    /// </summary>
    private bool busy;

    public RemovePcForm(ShellText text, string nodeService)
    {
        this.text = text;
        this.nodeService = nodeService;

        Text = text[ShellString.RemovePcTitle];
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11F);
        AutoScaleMode = AutoScaleMode.Font;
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
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520));
        layout.Controls.Add(new Label
        {
            Text = text[ShellString.RemovePcTitle],
            AutoSize = true,
            Font = new Font(Font.FontFamily, 14F, FontStyle.Bold)
        });
        layout.Controls.Add(new Label
        {
            Text = text[ShellString.RemovePcIntro],
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 8, 0, 0)
        });

        // Disabled until LoadPcs gets an OK reply with at least one PC; DisplayMember shows the
        // precomputed Row.Label.
        pcs = new ListBox
        {
            Dock = DockStyle.Fill,
            Height = 180,
            Margin = new Padding(0, 12, 0, 0),
            DisplayMember = nameof(Row.Label),
            Enabled = false
        };
        layout.Controls.Add(pcs);

        status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 12, 0, 0)
        };
        layout.Controls.Add(status);

        remove = new Button { Text = text[ShellString.RemovePcSave], AutoSize = true, Enabled = false };
        close = new Button { Text = text[ShellString.JoinClose], AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 16, 0, 0)
        };
        buttons.Controls.AddRange(new Control[] { remove, close });
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        CancelButton = close;
        close.Click += (_, _) => Close();
        remove.Click += async (_, _) => await Remove();
        // A selection enables removal only when no request is running, so changing the selection
        // cannot re-enable the button mid-call.
        pcs.SelectedIndexChanged += (_, _) => remove.Enabled = !busy && pcs.SelectedItem is Row;
        // Cancelling the close while busy stops Esc and the title-bar button from closing the form
        // before the node service replies.
        FormClosing += (_, args) => args.Cancel = busy;
        // Loading waits until the form is shown, so the window and its loading status appear
        // before the child process starts.
        Shown += async (_, _) => await LoadPcs();
    }

    private async Task LoadPcs()
    {
        status.Text = text[ShellString.RemovePcLoading];
        pcs.Items.Clear();
        // Running the process through Task.Run keeps the UI thread responsive; any Result other
        // than OK is turned into a message by RemovePc.Problem.
        var reply = RemovePc.Parse(await Task.Run(() => RunNodeService("pcs", "")));
        if (reply.Result != "OK")
        {
            status.Text = text[RemovePc.Problem(reply.Result)];
            return;
        }
        if (reply.Pcs.Count == 0)
        {
            status.Text = text[ShellString.RemovePcNone];
            pcs.Enabled = false;
            return;
        }

        // Each PC's label is computed once here and kept with it in a Row.
        pcs.Items.AddRange(reply.Pcs.Select(pc => new Row(pc, pc.Label(text))).ToArray<object>());
        pcs.Enabled = true;
        status.Text = "";
    }

    private async Task Remove()
    {
        // Guards against a second click arriving while a request is running or when no row is
        // selected.
        if (busy || pcs.SelectedItem is not Row row)
        {
            return;
        }
        // The default button is No (Button2), so pressing Enter dismisses the prompt rather than
        // removing the PC.
        var confirm = MessageBox.Show(
            this, text.Format(ShellString.RemovePcConfirm, row.Pc.Name),
            text[ShellString.RemovePcTitle], MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, Options);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // Every input is locked before the await so that nothing can start a second request or
        // close the form.
        busy = true;
        remove.Enabled = false;
        pcs.Enabled = false;
        close.Enabled = false;
        status.Text = text[ShellString.RemovePcWorking];
        // The PC id travels on standard input, and only the command name is passed as an argument.
        var reply = RemovePc.Parse(await Task.Run(() => RunNodeService("remove-pc", row.Pc.Id)));
        busy = false;
        close.Enabled = true;

        if (reply.Result == "REMOVED")
        {
            // Reloading drops the removed PC from the list; the done message is set afterwards
            // because a successful LoadPcs clears the status text.
            await LoadPcs();
            status.Text = text.Format(ShellString.RemovePcDone, row.Pc.Name);
            return;
        }
        // On failure the list comes back and removal re-enables only if a row is still selected.
        pcs.Enabled = true;
        remove.Enabled = pcs.SelectedItem is Row;
        status.Text = text[RemovePc.Problem(reply.Result)];
    }

    // One short-lived, timeout-bounded process with UTF-8 on both channels; the
    // reply is whatever it wrote to standard output, or null on failure.
    private string? RunNodeService(string command, string input)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(nodeService)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(nodeService),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                ArgumentList = { command }
            })!;
            // Both output streams are read before input is written and the process is awaited, so
            // a full pipe cannot stall the child; stderr is drained and discarded.
            var stdout = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin tells the child its input is complete.
            process.StandardInput.Close();
            // After three minutes the whole process tree is killed; the catch covers a process
            // that exits between the timeout and the kill.
            if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return null;
            }
            // The process has exited, but its output read may still be finishing, so it gets up to
            // five more seconds.
            return stdout.Wait(TimeSpan.FromSeconds(5)) ? stdout.Result : null;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    // On right-to-left languages the message box follows the reading direction.
    private MessageBoxOptions Options => text.RightToLeft
        ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading
        : 0;

    private sealed record Row(PcChoice Pc, string Label);
}

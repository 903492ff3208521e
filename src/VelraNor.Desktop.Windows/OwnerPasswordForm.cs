/*
 * Shows a dialog for choosing an owner account and setting its new password by running an external
 * node-service program. When the dialog is shown, it runs the "owners" command on a worker thread,
 * parses the reply with OwnerReset.Parse and fills the owner list. Save sends the "owner-password"
 * command, with a request built from the chosen username and password, on the child's standard
 * input. The busy flag locks every input and blocks closing while a command runs. The done flag
 * lets a successful save close the dialog without the discard prompt.
 */
using System.Text;
using VelraNor.Desktop.Core;

namespace VelraNor.Desktop.Windows;

internal sealed class OwnerPasswordForm : Form
{
    private readonly ShellText text;
    private readonly string nodeService;
    /// <summary>
    /// Starts disabled; LoadOwners enables it only when more than one owner is listed, so a single
    /// owner is shown but cannot be changed.
    /// </summary>
    private readonly ComboBox owner = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
    private readonly TextBox password = new() { Dock = DockStyle.Fill, MaxLength = 72, UseSystemPasswordChar = true };
    private readonly TextBox confirm = new() { Dock = DockStyle.Fill, MaxLength = 72, UseSystemPasswordChar = true };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 12, 0, 0) };
    private readonly Button save = new() { AutoSize = true, Enabled = false };
    private readonly Button cancel = new() { AutoSize = true };
    /// <summary>
    /// True only while Save waits for the owner-password command; FormClosing and ShowCheck both
    /// read it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only after a PASSWORD_SET reply, so the Close that follows skips the discard question.
    /// </summary>
    private bool done;

    public OwnerPasswordForm(ShellText text, string nodeService)
    {
        this.text = text;
        this.nodeService = nodeService;
        Text = text[ShellString.ResetOwnerTitle];
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 11);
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
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520));
        layout.Controls.Add(new Label
        {
            Text = text[ShellString.ResetOwnerTitle],
            AutoSize = true,
            Font = new Font(Font.FontFamily, 14, FontStyle.Bold)
        });
        layout.Controls.Add(new Label
        {
            Text = text[ShellString.ResetOwnerIntro],
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 8, 0, 0)
        });
        layout.Controls.Add(MakeLabel(ShellString.ResetOwnerWho));
        layout.Controls.Add(owner);
        layout.Controls.Add(MakeLabel(ShellString.ResetOwnerPassword));
        layout.Controls.Add(password);
        layout.Controls.Add(MakeLabel(ShellString.ResetOwnerConfirm));
        layout.Controls.Add(confirm);
        layout.Controls.Add(status);
        save.Text = text[ShellString.ResetOwnerSave];
        cancel.Text = text[ShellString.Cancel];
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 16, 0, 0)
        };
        actions.Controls.AddRange([save, cancel]);
        layout.Controls.Add(actions);
        Controls.Add(layout);
        AcceptButton = save;
        CancelButton = cancel;

        owner.DisplayMember = nameof(OwnerChoice.Label);
        save.Click += async (_, _) => await Save();
        cancel.Click += (_, _) => Close();
        password.TextChanged += (_, _) => ShowCheck();
        confirm.TextChanged += (_, _) => ShowCheck();
        owner.SelectedIndexChanged += (_, _) => ShowCheck();
        // The close box and Alt+F4 still raise FormClosing while Cancel is disabled, so a running
        // save always blocks closing. Otherwise the user is asked only if either password box has
        // text.
        FormClosing += (_, args) =>
        {
            if (busy)
            {
                args.Cancel = true;
            }
            else if (!done && (password.TextLength > 0 || confirm.TextLength > 0) &&
                     Ask(text[ShellString.ResetOwnerDiscard]) != DialogResult.Yes)
            {
                args.Cancel = true;
            }
        };
        // Loading starts on Shown rather than in the constructor, so the window is painted before
        // the first command runs.
        Shown += async (_, _) => await LoadOwners();
    }

    private Label MakeLabel(ShellString key)
    {
        return new Label { Text = text[key], AutoSize = true, Margin = new Padding(0, 12, 0, 4) };
    }

    private async Task LoadOwners()
    {
        status.Text = text[ShellString.ResetOwnerLoading];
        // The child process runs through Task.Run so the UI thread stays responsive. A null from
        // RunNodeService is passed straight to Parse.
        var listed = OwnerReset.Parse(await Task.Run(() => RunNodeService("owners", "")));
        if (listed.Result != "OK")
        {
            status.Text = text[OwnerReset.ListProblem(listed.Result)];
            return;
        }
        if (listed.Owners.Count == 0)
        {
            status.Text = text[ShellString.ResetOwnerNoOwners];
            return;
        }

        // Setting SelectedIndex raises SelectedIndexChanged, so ShowCheck runs here before the
        // status is cleared below.
        owner.Items.AddRange(listed.Owners.ToArray());
        owner.SelectedIndex = 0;
        owner.Enabled = listed.Owners.Count > 1;
        status.Text = "";
        password.Focus();
    }

    /// <summary>
    /// An explicit problem always wins. A failed check is shown only when both boxes have text, so
    /// nothing is reported while the user is still typing. Save is enabled only when no command is
    /// running, an owner is selected and Check returns null.
    /// </summary>
    private void ShowCheck(ShellString? problem = null)
    {
        ShellString? check = OwnerReset.Check(password.Text, confirm.Text);
        save.Enabled = !busy && owner.SelectedItem is OwnerChoice && check is null;
        if (problem is not null)
        {
            status.Text = text[problem.Value];
        }
        else if (password.TextLength > 0 && confirm.TextLength > 0 && check is not null)
        {
            status.Text = text[check.Value];
        }
        else if (!busy && owner.SelectedItem is OwnerChoice)
        {
            status.Text = "";
        }
    }

    private async Task Save()
    {
        // Repeats the same guards ShowCheck uses for the button, so a call during a running save
        // or with unchecked input does nothing.
        if (busy || owner.SelectedItem is not OwnerChoice chosen ||
            OwnerReset.Check(password.Text, confirm.Text) is not null)
        {
            return;
        }

        busy = true;
        save.Enabled = false;
        // Cancel is disabled as well; closing is also refused through the busy flag.
        password.Enabled = confirm.Enabled = owner.Enabled = cancel.Enabled = false;
        status.Text = text[ShellString.ResetOwnerSaving];
        string request = OwnerReset.Request(chosen.Username, password.Text);
        OwnerResetReply result = OwnerReset.Parse(await Task.Run(() =>
            RunNodeService("owner-password", request)));
        busy = false;
        cancel.Enabled = true;
        password.Enabled = confirm.Enabled = true;
        // Re-enables the owner list under the same more-than-one rule as LoadOwners.
        owner.Enabled = owner.Items.Count > 1;
        // Only PASSWORD_SET counts as success. Any other reply, including one parsed from a null
        // output, is mapped by OwnerReset.Problem and shown through ShowCheck's problem branch,
        // which also recomputes the Save button.
        if (result.Result == "PASSWORD_SET")
        {
            done = true;
            var saved = text.Format(ShellString.ResetOwnerDone, chosen.Label);
            _ = MessageBox.Show(this, saved, text[ShellString.ResetOwnerTitle],
                MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, Options);
            Close();
        }
        else
        {
            ShowCheck(OwnerReset.Problem(result.Result));
        }
    }

    /// <summary>
    /// Starts nodeService with the command as its only argument, in the program's own folder. It
    /// writes the input and then closes standard input so the child sees end of input. Returns the
    /// child's standard output, or null on a start failure, an I/O error or a timeout.
    /// </summary>
    private string? RunNodeService(string command, string input)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(nodeService)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(nodeService)!,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8
            };
            startInfo.ArgumentList.Add(command);
            using var process = System.Diagnostics.Process.Start(startInfo)!;
            // Both output streams start draining before the input is written and before waiting,
            // so the child cannot stall on a full pipe. Standard error is read and discarded.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // A child still running after three minutes is killed along with its descendants.
            // InvalidOperationException covers a child that exits before Kill runs.
            if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
            {
                try
                {
                    process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }
                return null;
            }
            // After the child exits, up to five more seconds are allowed for the output read to
            // complete.
            return output.Wait(TimeSpan.FromSeconds(5)) ? output.Result : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Right-to-left shell text switches message boxes to right-to-left reading and right
    /// alignment; otherwise no options are passed.
    /// </summary>
    private MessageBoxOptions Options => text.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;

    /// <summary>
    /// The default button is No, so pressing Enter keeps what was typed.
    /// </summary>
    private DialogResult Ask(string question)
    {
        return MessageBox.Show(this, question, text[ShellString.ResetOwnerTitle],
            MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2, Options);
    }
}

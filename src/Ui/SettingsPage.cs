/*
 * Edits the app settings held by App.Engine and shows one status line at the top through Say.
 * Shown copies every setting into the controls while _loading is set, so the theme and
 * notification handlers that fire during loading don't write back. The theme and the notification
 * checkboxes save at once. The warning thresholds and email settings save only from their buttons,
 * after validation. Passphrase and recovery changes first unlock the keyring in a dialog, then
 * change a copy, and pass it to the engine with SetKeyring only once every step has succeeded.
 * Start-up with Windows is a value under the current user's Run registry key.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;
using Microsoft.Win32;

namespace Lifeboat.Ui;

/// <summary>Backup folder, the encryption key, warnings, email, start-up, appearance, about.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// The order matches the theme pill values 0 to 2. Shown falls back to index 0 for a stored
    /// name that isn't listed.
    /// </summary>
    private static readonly string[] ThemeNames = ["system", "light", "dark"];

    /// <summary>
    /// Windows runs the commands listed under this current-user key at sign-in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, wrap: true);
    private readonly TextBlock _about = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _folder = Kit.T("", 13, wrap: true);
    private readonly TextBlock _keyInfo = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly CheckBox _autostart = new() { Content = "Start Lifeboat when I sign in to Windows (in the notification area)" };
    private readonly CheckBox _failed = new() { Content = "A backup failed, is incomplete, or a server is overdue" };
    private readonly CheckBox _success = new() { Content = "A backup finished well" };
    private readonly TextBox _overdue = Dlg.Box("", 60);
    private readonly TextBox _diskGb = Dlg.Box("", 60);

    private readonly CheckBox _mailOn = new() { Content = "Send an email when a backup fails or a server is overdue" };
    private readonly CheckBox _mailOverdue = new() { Content = "Also for overdue servers" };
    private readonly CheckBox _mailDisk = new() { Content = "Also when the backup drive runs low" };
    private readonly TextBox _mHost = Dlg.Box();
    private readonly TextBox _mPort = Dlg.Box("", 80);
    private readonly TextBox _mUser = Dlg.Box();
    private readonly TextBox _mFrom = Dlg.Box();
    private readonly TextBox _mTo = Dlg.Box();
    private readonly PasswordBox _mPass = Dlg.Secret();
    private readonly StackPanel _themes;
    private readonly StackPanel _security;
    /// <summary>
    /// Holds the security pill's choice until SaveMail writes it. Shown sets it from the stored
    /// value.
    /// </summary>
    private string _sec = "starttls";

    /// <summary>
    /// True while Shown fills the controls, so the change handlers ignore the events that loading
    /// raises.
    /// </summary>
    private bool _loading;

    public SettingsPage()
    {
        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, v =>
        {
            // Without this check, loading the page would save the theme again and reapply it.
            if (_loading)
                return;
            App.Engine.UpdateSettings(s => s.Theme = ThemeNames[v]);
            App.ThemeChanged();
        });
        _security = Kit.Pills([("STARTTLS (587)", 0), ("SSL (465)", 1), ("None", 2)], 0, v => _sec =
            v switch { 1 => "ssl", 2 => "none", _ => "starttls" });
        // After the write, the box is set from the registry again, so it shows the real state even
        // when the write was skipped or failed.
        _autostart.Click += (_, _) => { SetAutostart(_autostart.IsChecked == true); _autostart.IsChecked = AutostartOn(); };
        _failed.Click += (_, _) => { if (!_loading) App.Engine.UpdateSettings(s => s.NotifyFailure = _failed.IsChecked == true); };
        _success.Click += (_, _) => { if (!_loading) App.Engine.UpdateSettings(s => s.NotifySuccess = _success.IsChecked == true); };

        var choose = Kit.Ghost("Change…", ChangeFolder);
        var open = Kit.Ghost("Open", () => App.Reveal(App.Engine.Settings.BackupRoot));
        var saveAlerts = Kit.Ghost("Save", SaveAlerts);
        var saveMail = Kit.Ghost("Save email settings", () => SaveMail(false));
        var sendTest = Kit.Ghost("Send a test email", () => SaveMail(true));
        var dataFolder = Kit.Ghost("Open Lifeboat's data folder", () => App.Reveal(Paths.DataDir));
        dataFolder.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        Content = Kit.Stack(14, _saved,
            Kit.Titled("Backup folder", Kit.Stack(10, _folder, Form.Row(choose, open),
                Form.Hint("Changing it applies to new backups. Earlier backups stay where they are, and History and Restore still find them."))),
            Kit.Titled("Encryption", Kit.Stack(10, _keyInfo,
                Form.Row(Kit.Ghost("Change the passphrase…", ChangePassphrase),
                    Kit.Ghost("Make a new recovery file…", NewRecovery),
                    Kit.Ghost("Set up Lifeboat again…", () =>
                    {
                        // Setup can change both the folder and the keyring, so Shown reloads every
                        // control afterwards.
                        new SetupWindow(System.Windows.Window.GetWindow(this)).ShowDialog();
                        Shown();
                    })))),
            Kit.Titled("Warnings", Kit.Stack(10,
                Form.Row(Form.Label("A server turns red when its last good backup is older than"), _overdue, Form.Label("hours")),
                Form.Row(Form.Label("Warn when the backup drive has less than"), _diskGb,
                    Form.Label("GB free (or less than three rounds of backups)")),
                Form.Row(saveAlerts),
                Kit.T("Show a Windows notification when", 12.5, Kit.Dim, true, false),
                _failed, _success)),
            Kit.Titled("Email", Kit.Stack(10,
                _mailOn,
                Form.Hint("Through your own mail account's SMTP server (Gmail, Zoho, your host…). For Gmail and Zoho use an app password. The password is kept on this PC, sealed for your Windows account."),
                Kit.Row(14, [3, 1], Dlg.Field("SMTP server", _mHost), Dlg.Field("Port", _mPort)),
                _security,
                Kit.Row(14, [1, 1], Dlg.Field("User name", _mUser), Dlg.Field("Password", _mPass)),
                Kit.Row(14, [1, 1], Dlg.Field("From", _mFrom, "Empty means the user name."),
                    Dlg.Field("To", _mTo, "One or more addresses, separated by commas.")),
                _mailOverdue, _mailDisk,
                Form.Row(saveMail, sendTest))),
            Kit.Titled("Start-up", Kit.Stack(8, _autostart,
                Form.Hint("Lifeboat has no Windows service. Backups run while you are signed in and Lifeboat is in the notification area; closing the window leaves it there. A backup missed while the PC was off is caught up at the next sign-in, if the server allows it."))),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("About this installation", Kit.Stack(10, _about, dataFolder)));
        // The status line stays hidden until Say gets some text.
        _saved.Visibility = Visibility.Collapsed;
    }

    private void Say(string text, bool problem = false)
    {
        _saved.Text = text;
        _saved.Foreground = problem ? Kit.Bad : Kit.Good;
        // Empty text hides the line, which is how Shown clears an earlier message.
        _saved.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
        if (text != "")
            Kit.Reveal(_saved);
    }

    public override void Shown()
    {
        Say("");
        _loading = true;
        var e = App.Engine;
        var s = e.Settings;
        _folder.Text = s.BackupRoot == "" ? "Not chosen yet." : s.BackupRoot;
        // Only the first 8 characters of the keyring Id are shown, and the creation time is
        // converted to local time.
        _keyInfo.Text = e.Keyring == null
            ? "Not set up yet."
            : $"Keyring {e.Keyring.Id[..8]}, made {e.Keyring.Created.ToLocalTime():d MMM yyyy}. Backups are encrypted with AES-256-GCM; opening them needs your passphrase (Argon2id) or the recovery file. A copy of the keyring, sealed, is in the backup folder.";
        _overdue.Text = s.OverdueHours.ToString();
        _diskGb.Text = s.DiskWarnGb.ToString();
        _autostart.IsChecked = AutostartOn();
        _failed.IsChecked = s.NotifyFailure;
        _success.IsChecked = s.NotifySuccess;
        var m = s.Email;
        _mailOn.IsChecked = m.On;
        _mHost.Text = m.Host;
        _mPort.Text = m.Port.ToString();
        _mUser.Text = m.User;
        // A stored password is shown only as a fixed bullet placeholder, never the secret itself.
        // SaveMail treats that exact text as "unchanged".
        _mPass.Password = Secrets.Has(m.PassSecret) ? "••••••••" : "";
        _mFrom.Text = m.From;
        _mTo.Text = m.To;
        _mailOverdue.IsChecked = m.OnOverdue;
        _mailDisk.IsChecked = m.OnDisk;
        _sec = m.Security;
        ((RadioButton)_security.Children[m.Security == "ssl" ? 1 : m.Security == "none" ? 2 : 0]).IsChecked = true;
        ((RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        // Only the host part of the URI is shown.
        _about.Text = "Lifeboat " + Licensing.Version + "\n" +
            "Servers, settings and history are kept in " + Paths.DataDir +
            "; passwords and keys there are sealed for your Windows account. The backups are files in the backup folder, each run with a manifest.json beside it.\n" +
            "Lifeboat contacts only your servers, the mail server you set up here, and " + new Uri("https://bratavioapps.com").Host + " for the licence and update check.";
        // Cleared last, after every control, including the pill selections, has been set.
        _loading = false;
    }

    private void ChangeFolder()
    {
        var folder = Form.AskFolder("Where should Lifeboat keep new backups?", App.Engine.Settings.BackupRoot);
        if (folder == null)
            return;
        // A keyring file already in the chosen folder must contain the current keyring's Id as
        // text, or the folder is refused. With no keyring set up, this check is skipped.
        var there = Path.Combine(folder, Runner.KeyringName);
        if (File.Exists(there) && App.Engine.Keyring is { } key && !File.ReadAllText(there).Contains(key.Id, StringComparison.Ordinal))
        {
            Say("That folder holds backups made with another keyring. Choose another folder, or use \"Set up Lifeboat again\" to switch to that keyring.", true);
            return;
        }
        // The order is: save the folder, copy the keyring into it, then run Shown to redraw the
        // folder text. Say comes after Shown because Shown clears the status line.
        App.Engine.UpdateSettings(s => s.BackupRoot = folder);
        App.Engine.CopyKeyringTo(folder);
        Shown();
        Say("New backups go to " + folder + ".");
    }

    private void ChangePassphrase()
    {
        var key = App.Engine.Keyring;
        if (key == null)
            return;
        var owner = System.Windows.Window.GetWindow(this);
        // Returns null when the user cancels, which ends the change with nothing altered.
        var unlocked = UnlockWindow.Ask(owner!, key, "Enter the current passphrase (or use the recovery file).");
        if (unlocked == null)
            return;
        var box = new PassphraseWindow(owner);
        box.ShowDialog();
        if (box.Value is not { } pass)
            return;
        // Round-tripping through JSON gives a separate copy, so the engine's keyring stays
        // untouched until SetKeyring.
        var changed = Keyring.FromJson(key.ToJson());
        Vault.ChangePassphrase(changed, unlocked, pass);
        App.Engine.SetKeyring(changed);
        Say("Passphrase changed. Every backup, old and new, opens with the new one. The recovery file still works.");
    }

    private void NewRecovery()
    {
        var key = App.Engine.Keyring;
        if (key == null)
            return;
        var owner = System.Windows.Window.GetWindow(this);
        var unlocked = UnlockWindow.Ask(owner!, key, "Enter the passphrase to make a new recovery file. The old recovery file stops working.");
        if (unlocked == null)
            return;
        var changed = Keyring.FromJson(key.ToJson());
        // If the save dialog below is cancelled, the changed copy is dropped and the engine keeps
        // the old keyring, so the old recovery file still works.
        var code = Vault.NewRecoveryCode(changed, unlocked);
        var save = new SaveFileDialog { FileName = $"Lifeboat recovery {key.Id[..8]} {DateTime.Now:yyyy-MM-dd}.txt", Filter = "Text file (*.txt)|*.txt" };
        if (save.ShowDialog(owner) != true)
            return;
        // The file is written before SetKeyring, so the new keyring is adopted only once its
        // recovery file exists on disk.
        File.WriteAllText(save.FileName, Vault.RecoveryFile(changed, code));
        App.Engine.SetKeyring(changed);
        Say("New recovery file saved. Keep it somewhere safe, away from this PC; the old one no longer opens the backups.");
    }

    private void SaveAlerts()
    {
        // Hours must be 1 to 1440, that is up to 60 days. Free space must be 0 to 100000 GB.
        if (!int.TryParse(_overdue.Text.Trim(), out int hours) || hours is < 1 or > 1440)
        {
            Say("Enter the hours as a number from 1 to 1440.", true);
            return;
        }
        if (!int.TryParse(_diskGb.Text.Trim(), out int gb) || gb is < 0 or > 100000)
        {
            Say("Enter the GB as a number.", true);
            return;
        }
        // Both values are saved together, and only after both have parsed.
        App.Engine.UpdateSettings(s => { s.OverdueHours = hours; s.DiskWarnGb = gb; });
        Say("Saved.");
    }

    private async void SaveMail(bool test)
    {
        // Only ports 1 to 65535 are accepted. Nothing is saved otherwise, even for a test.
        if (!int.TryParse(_mPort.Text.Trim(), out int port) || port is < 1 or > 65535)
        {
            Say("The port must be a number.", true);
            return;
        }
        App.Engine.UpdateSettings(s =>
        {
            var m = s.Email;
            m.On = _mailOn.IsChecked == true;
            m.Host = _mHost.Text.Trim();
            m.Port = port;
            m.Security = _sec;
            m.User = _mUser.Text.Trim();
            // The secret is replaced only when the text differs from the placeholder. Clearing the
            // box therefore stores a protected empty password.
            if (_mPass.Password != "••••••••")
                m.PassSecret = Secrets.Protect(_mPass.Password);
            m.From = _mFrom.Text.Trim();
            m.To = _mTo.Text.Trim();
            m.OnOverdue = _mailOverdue.IsChecked == true;
            m.OnDisk = _mailDisk.IsChecked == true;
        });
        if (!test)
        {
            Say("Email settings saved.");
            return;
        }
        Say("Sending…");
        // The settings are read back after saving, so the test uses exactly what was stored.
        var settings = App.Engine.Settings.Email;
        try
        {
            // Sending runs on a worker thread to keep the window responsive. The await then
            // returns to the UI thread, so Say can update the controls, and any error thrown by
            // the send is caught below.
            await Task.Run(() => Mailer.Send(settings, "Lifeboat: test email",
                "This is a test from Lifeboat on " + Environment.MachineName + ". Failure alerts will look like this."));
            Say("Sent. Check the inbox (and the spam folder).");
        }
        catch (Exception ex)
        {
            Say("Not sent: " + ex.Message, true);
        }
    }

    public static bool AutostartOn()
    {
        // Opened read-only. A missing key gives null, which counts as off.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Lifeboat") != null;
    }

    public static void SetAutostart(bool on)
    {
        // When Paths.Scratch is set, the registry is left unchanged.
        if (Paths.Scratch)
            return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
                key.SetValue("Lifeboat", "\"" + Environment.ProcessPath + "\" --tray");
            else
                key.DeleteValue("Lifeboat", false);
        }
        catch (Exception e)
        {
            // Errors are only logged. The autostart checkbox's handler shows the outcome by
            // reading the registry again.
            Log.Write("Autostart: " + e.Message);
        }
    }

    /// <summary>
    /// On the first start of an installed copy, switches start-up with Windows on once.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // An uninstaller beside the executable is the test for an installed copy.
            if (Paths.Scratch || !File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe")))
                return;
            // The flag under this key makes the switch happen only once. It is set before
            // SetAutostart, so a failed or later undone autostart is not turned back on at the
            // next start.
            using var flags = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Lifeboat");
            if (flags.GetValue("AutostartSet") != null)
                return;
            flags.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch
        {
        }
    }
}

/*
 * Builds the program's WPF dialogs: a base window that lays out a scrolling body above a bottom
 * bar holding a status note and a right-aligned button row, plus static helpers for fields, boxes
 * and simple confirm or tell prompts. Subclasses fill the body with Add, add buttons with Btn and
 * report problems through Say. The setup window either reuses a keyring found in the chosen backup
 * folder, once its passphrase unlocks it, or creates a new one and refuses to finish until the
 * recovery file is saved, read back, unlocked and marked as stored. The unlock window yields key
 * bytes from a passphrase or from a recovery file with a matching Id. Callers read results after
 * ShowDialog returns, through Done or the return value of Ask.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>A titled, message-focused dialog: a body of text or fields, and a button row across
/// the bottom, right-aligned with the primary button last.</summary>
public class Dlg : Window
{
    /// <summary>
    /// Holds the widgets in the order Add appends them; it sits inside the ScrollViewer built
    /// below, so a tall body scrolls instead of pushing the buttons off screen.
    /// </summary>
    protected readonly StackPanel Body = new();
    protected readonly StackPanel Buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Starts collapsed; Say is what shows, recolours and hides it.
    /// </summary>
    protected readonly TextBlock Note = Kit.T("", 12.5, Kit.Bad, wrap: true);

    public Dlg(string title, double width, Window? owner)
    {
        Title = title;
        Width = width;
        // The width is fixed by the caller while the height follows the content, up to the cap on
        // the next line.
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height - 40; // and the body scrolls below.
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ShowInTaskbar = owner == null;
        // Owner is assigned only when the owner is visible, because WPF refuses an owner window
        // that has not been shown yet.
        if (owner is { IsVisible: true }) Owner = owner;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        UseLayoutRounding = true;

        Note.Visibility = Visibility.Collapsed;
        var bar = new DockPanel { Margin = new Thickness(24, 12, 24, 20) };
        // The button row is docked and added first, so the note, as the last child of the
        // DockPanel, fills the width left of the buttons.
        DockPanel.SetDock(Buttons, Dock.Right);
        bar.Children.Add(Buttons);
        Note.VerticalAlignment = VerticalAlignment.Center;
        Note.Margin = new Thickness(0, 0, 14, 0);
        bar.Children.Add(Note);
        Buttons.VerticalAlignment = VerticalAlignment.Center;

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border { Child = Body, Padding = new Thickness(24, 20, 24, 4) };

        var page = new DockPanel();
        // The bar is added before the ScrollViewer, so the ScrollViewer takes all the remaining
        // space and the buttons stay put while the body scrolls.
        DockPanel.SetDock(bar, Dock.Bottom);
        page.Children.Add(bar);
        page.Children.Add(scroll);
        Content = page;
    }

    /// <summary>
    /// An empty text hides the note. The colour falls back to Kit.Bad, so error calls pass no
    /// brush; for example, Say("Making the key…", Kit.Dim) shows a dim line, and a later Say("")
    /// removes it.
    /// </summary>
    protected void Say(string text, Brush? colour = null) { Note.Text = text; Note.Foreground = colour ?? Kit.Bad; Note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible; }

    /// <summary>Add a button to the right of the button row.</summary>
    protected Button Btn(string text, Action click, bool primary = false)
    {
        // Kit.Ghost is handed the click action itself, so the Click handler is attached here only
        // for a primary button. Both kinds end up with an 8-unit left margin. Buttons are appended
        // left to right, so adding the primary button last puts it rightmost.
        var b = primary ? new Button { Content = text, Margin = new Thickness(8, 0, 0, 0) } : Kit.Ghost(text, click);
        if (primary) b.Click += (_, _) => click();
        else b.Margin = new Thickness(8, 0, 0, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        Buttons.Children.Add(b);
        return b;
    }

    /// <summary>Add a widget and space it from the one above.</summary>
    protected void Add(params UIElement[] kids)
    {
        foreach (var k in kids)
        {
            // The first child gets no extra gap; each later FrameworkElement gets 14 added to its
            // existing top margin, so a second element with a top margin of 0 ends with 14.
            if (k is FrameworkElement fe && Body.Children.Count > 0)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + 14, fe.Margin.Right, fe.Margin.Bottom);
            Body.Children.Add(k);
        }
    }

    /// <summary>A labelled field: small caption above the control, with an optional hint
    /// under it (what the control is for, and sensible values).</summary>
    public static StackPanel Field(string label, UIElement input, string? hint = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.T(label, 12.5, Kit.Dim, bold: true));
        // Replaces any margin the input already had with a 5-unit gap under the caption.
        if (input is FrameworkElement fe) fe.Margin = new Thickness(0, 5, 0, 0);
        panel.Children.Add(input);
        if (hint != null)
        {
            var h = Form.Hint(hint);
            h.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(h);
        }
        return panel;
    }

    /// <summary>A text box, filling the width it is given. An explicit width is only for the
    /// odd numeric box; everything else should track the window and its label.</summary>
    public static TextBox Box(string text = "", double width = 0) => new()
    {
        Text = text,
        Width = width > 0 ? width : double.NaN,
        HorizontalAlignment = width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
        TextAlignment = TextAlignment.Left
    };

    /// <summary>
    /// Uses the same width rule as Box: 0 gives NaN and stretches to fill, while 80 fixes the width
    /// at 80 and aligns left.
    /// </summary>
    public static PasswordBox Secret(double width = 0) => new()
    { Width = width > 0 ? width : double.NaN, HorizontalAlignment = width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch };

    /// <summary>A yes/no question; returns true when the primary button is pressed.</summary>
    public static bool Confirm(Window? owner, string title, string text, string yes, bool danger = false)
    {
        var dlg = new Dlg(title, 520, owner);
        dlg.Add(Kit.T(text, 13, null, wrap: true));
        // The flag is captured by the button closures and read only after ShowDialog returns;
        // closing with Cancel or the title bar leaves it false.
        bool answer = false;
        dlg.Btn("Cancel", dlg.Close);
        if (danger)
        {
            // The danger button does not go through Btn, so it is given Btn's margin and added to
            // the row by hand.
            var b = Kit.Danger(yes, () => { answer = true; dlg.Close(); });
            b.Margin = new Thickness(8, 0, 0, 0); dlg.Buttons.Children.Add(b);
        }
        else dlg.Btn(yes, () => { answer = true; dlg.Close(); }, primary: true);
        dlg.ShowDialog();
        return answer;
    }

    /// <summary>
    /// Shows one OK button and returns only after the dialog closes.
    /// </summary>
    public static void Tell(Window? owner, string title, string text)
    {
        var dlg = new Dlg(title, 520, owner);
        dlg.Add(Kit.T(text, 13, null, wrap: true));
        dlg.Btn("OK", dlg.Close, primary: true);
        dlg.ShowDialog();
    }
}

/// <summary>The one-time setup run at the end of the first install: choose where the backups
/// go, choose a passphrase, save your recovery file.</summary>
public sealed class SetupWindow : Dlg
{
    /// <summary>
    /// Starts from the saved backup root, or from the default path when none is saved.
    /// </summary>
    readonly TextBox _folder = Box(App.Engine.Settings.BackupRoot != "" ? App.Engine.Settings.BackupRoot : Paths.DefaultBackupRoot);
    readonly PasswordBox _pass = Secret(), _pass2 = Secret();
    readonly TextBlock _found = Kit.T("", 12.5, Kit.Accent, wrap: true);
    readonly StackPanel _newPanel, _savePanel;
    readonly CheckBox _stored = new() { Content = "I have put the recovery file somewhere safe, away from this PC" };
    readonly Button _finish;
    /// <summary>
    /// _made is a key created in this window; _existing is a keyring read from the chosen folder,
    /// rechecked whenever the folder changes. _code comes from Vault.Create, feeds the recovery
    /// file and is cleared in Finish.
    /// </summary>
    Keyring? _made, _existing;
    string _code = "";
    bool _saved;

    public bool Done { get; private set; }

    public SetupWindow(Window owner) : base("Set up Lifeboat", 640, owner)
    {
        // Picking a folder rechecks it at once; text typed into the box is rechecked when the box
        // loses focus.
        var choose = Kit.Ghost("Choose…", () => { if (Form.AskFolder("Where should Lifeboat keep the backups?", _folder.Text) is { } p) { _folder.Text = p; LookForKeyring(); } });
        var folderRow = new DockPanel(); DockPanel.SetDock(choose, Dock.Right); choose.Margin = new Thickness(8, 5, 0, 0);
        folderRow.Children.Add(choose); folderRow.Children.Add(_folder);
        _folder.LostFocus += (_, _) => LookForKeyring();

        _newPanel = Kit.Stack(12,
            Field("Passphrase", _pass, "At least 10 characters. A few unrelated words are easy to remember and hard to guess."),
            Field("Passphrase again", _pass2));
        _savePanel = Kit.Stack(10,
            Kit.T("Your recovery file", 15, bold: true),
            Kit.T("This file opens your backups if you forget the passphrase, or on a new PC. Save it now, then keep it away from this PC: a USB stick in a drawer, a password manager, or printed. Lifeboat does not keep a copy and cannot make this one again.", 12.5, Kit.Dim, wrap: true),
            Kit.Ghost("Save the recovery file…", SaveRecovery),
            _stored);
        _savePanel.Visibility = Visibility.Collapsed;
        // The lambda runs only on a click, after _finish has been assigned. Finish stays disabled
        // until the file is saved and the box is ticked; SaveRecovery applies the same rule from
        // its side, so either step may come first.
        _stored.Click += (_, _) => _finish.IsEnabled = _stored.IsChecked == true && _saved;

        _found.Visibility = Visibility.Collapsed;

        Add(
            Kit.T("Lifeboat pulls backups of your servers to this PC and encrypts every one of them before keeping it.", 13.5, wrap: true),
            Field("Backup folder", folderRow, "A folder on this PC or on a drive that is always connected. Each server gets its own folder inside it."),
            _found,
            Kit.T("Encryption", 15, bold: true),
            Kit.T("Backups are encrypted with AES-256-GCM. Lifeboat can make them without your passphrase (it only needs the public half of the key), but opening one needs the passphrase or the recovery file. Lose both and nobody, including Ralsatia, can open your backups.", 12.5, Kit.Dim, wrap: true),
            _newPanel, _savePanel);

        Btn("Cancel", Close);
        _finish = Btn("Make the key", Next, primary: true);
        // Runs once the button exists, so the first notice and button label match the starting
        // folder.
        LookForKeyring();
    }

    void LookForKeyring()
    {
        // A keyring file that cannot be read or parsed is reported, and Next makes no new key for
        // its folder.
        _existing = null;
        var unread = "";
        try
        {
            var path = Path.Combine(_folder.Text.Trim(), Runner.KeyringName);
            // If the read or parse throws, _existing stays null and the catch sets the
            // unreadable-file message instead.
            if (File.Exists(path)) _existing = Keyring.FromJson(File.ReadAllText(path));
        }
        catch (Exception ex) { unread = "This folder holds a Lifeboat keyring file that cannot be read (" + ex.Message + "). Choose another folder."; }
        _found.Text = _existing == null ? unread :
            $"This folder already holds Lifeboat backups (keyring {_existing.Id[..8]}). Enter that keyring's passphrase to carry on with it; or choose an empty folder to start afresh.";
        _found.Visibility = _found.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        // The label follows the folder only until a key has been made; after that it stays
        // "Finish".
        if (_made == null && _finish != null) _finish.Content = _existing == null ? "Make the key" : "Use this keyring";
        // When a keyring is reused the passphrase is checked against it, so the confirmation box
        // is switched off.
        _pass2.IsEnabled = _existing == null;
    }

    void Next()
    {
        // Once a key exists, the same primary button completes the setup instead.
        if (_made != null) { Finish(); return; }

        var root = _folder.Text.Trim();
        // Relative paths are rejected; for example, "backups" fails here while "D:\backups" goes
        // on.
        if (root == "" || !Path.IsPathRooted(root)) { Say("Choose a folder for the backups."); return; }
        try { Directory.CreateDirectory(root); }
        catch (Exception ex) { Say("That folder cannot be used: " + ex.Message); return; }

        // Settings and the keyring are changed only after Unlock returns. A WrongKeyException
        // keeps the window open; other exceptions are not caught here.
        if (_existing != null)
        {
            try
            {
                Vault.Unlock(_existing, _pass.Password);
                App.Engine.UpdateSettings(s => s.BackupRoot = root);
                App.Engine.SetKeyring(_existing);
                Done = true; Close();
            }
            catch (WrongKeyException ex) { Say(ex.Message + " (Forgot it? Settings > Encryption can take a recovery file once Lifeboat is set up with a new folder.)"); }
            return;
        }

        // Reaching this point with the file present means _existing is null although a keyring
        // file exists, which is the unreadable case, so no second key is made for that folder.
        if (File.Exists(Path.Combine(root, Runner.KeyringName))) { Say("The keyring file in that folder cannot be read. Choose another folder."); return; }

        // The length is checked before the match, so a short passphrase is reported first.
        if (_pass.Password.Length < 10) { Say("The passphrase must be at least 10 characters."); return; }
        if (_pass.Password != _pass2.Password) { Say("The two passphrases are not the same."); return; }

        Say("Making the key…", Kit.Dim);
        Cursor = System.Windows.Input.Cursors.Wait;
        // Vault.Create runs on the UI thread under the wait cursor; its recovery code is kept in
        // _code for SaveRecovery.
        _made = Vault.Create(_pass.Password, out _code);
        Cursor = null;
        Say("");

        // Locks the passphrase fields so the key just made cannot drift from them, and shows the
        // recovery step.
        _newPanel.IsEnabled = false;
        _savePanel.Visibility = Visibility.Visible;
        _finish.Content = "Finish";
        _finish.IsEnabled = false;
    }

    void SaveRecovery()
    {
        // The save button is shown only after Next has made a key; this return covers any other
        // call.
        if (_made == null) return;
        var dlg = new SaveFileDialog
        {
            FileName = $"Lifeboat recovery {_made.Id[..8]}.txt",
            Filter = "Text file (*.txt)|*.txt", DefaultExt = ".txt"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The file is written, read back and unlocked with its code. Any failure along the
            // way, whether IO, parsing or unlocking, lands in the catch and leaves _saved
            // unchanged.
            File.WriteAllText(dlg.FileName, Vault.RecoveryFile(_made, _code));
            // Check the file we wrote, so the warning below is true about *this* file.
            var (k, c) = Vault.ReadRecoveryFile(File.ReadAllText(dlg.FileName));
            Vault.UnlockWithCode(k, c);
            _saved = true;
            Say("Saved and checked: the file opens the key. Now move it somewhere safe.", Kit.Good);
            // Enables Finish only if the box is already ticked; otherwise the checkbox handler
            // does it later.
            _finish.IsEnabled = _stored.IsChecked == true;
        }
        catch (Exception ex) { Say("Could not save it: " + ex.Message); }
    }

    void Finish()
    {
        // Repeats the button's conditions, so Finish does nothing unless a key was made, saved and
        // confirmed.
        if (_made == null || !_saved || _stored.IsChecked != true) return;
        var root = _folder.Text.Trim();
        App.Engine.UpdateSettings(s => s.BackupRoot = root);
        App.Engine.SetKeyring(_made);
        // The code is cleared once the keyring has been handed to the engine.
        _code = "";
        Done = true;
        Close();
    }
}

/// <summary>Gets a Keyring unlocked, with the passphrase or with the recovery file.</summary>
public sealed class UnlockWindow : Dlg
{
    /// <summary>
    /// Stays null unless an unlock succeeds, so Cancel or closing the window makes Ask return null.
    /// </summary>
    byte[]? _key;
    readonly PasswordBox _pass = Secret();

    UnlockWindow(Window owner, Keyring k, string why) : base("Passphrase", 520, owner)
    {
        Add(
            Kit.T(why, 13, wrap: true),
            Field("Passphrase", _pass),
            Kit.Link("I forgot my passphrase: use the recovery file…", () =>
            {
                var dlg = new OpenFileDialog { Filter = "Lifeboat recovery file (*.txt)|*.txt|All files|*.*" };
                if (dlg.ShowDialog(this) != true) return;
                try
                {
                    var (file, code) = Vault.ReadRecoveryFile(File.ReadAllText(dlg.FileName));
                    // The file's keyring Id must match the one being unlocked; both are shown by
                    // their first eight characters.
                    if (file.Id != k.Id) { Say($"That recovery file is for another keyring ({file.Id[..8]}); this one is {k.Id[..8]}."); return; }
                    // Parse or unlock failures fall into the catch below and show through Say, and
                    // the window stays open.
                    _key = Vault.UnlockWithCode(k, code);
                    Close();
                }
                catch (Exception ex) { Say(ex.Message); }
            }, 12.5));
        // Shared by the Unlock button and the Enter key, so both paths behave the same.
        void Unlock()
        {
            try { _key = Vault.Unlock(k, _pass.Password); Close(); }
            catch (WrongKeyException ex) { Say(ex.Message); _pass.Clear(); }
        }
        Btn("Cancel", Close);
        Btn("Unlock", Unlock, primary: true);
        _pass.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Unlock(); };
        // Focus is given once the window has loaded, so typing goes straight into the passphrase
        // box.
        Loaded += (_, _) => _pass.Focus();
    }

    /// <summary>
    /// The null-forgiving owner! passes a possibly null owner on; the base constructor accepts null
    /// and then centres on screen.
    /// </summary>
    public static byte[]? Ask(Window? owner, Keyring k, string why) { var w = new UnlockWindow(owner!, k, why); w.ShowDialog(); return w._key; }
}

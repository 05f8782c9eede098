/*
 * Lists every backup run found on disk under several root folders, lets the user filter them by
 * server and opens a detail panel for one run. The scan runs off the UI thread and its result
 * replaces _runs, which the server pills and the list both read. From the detail panel an item can
 * be checked, decrypted to a folder or handed to the guided restore. Both of those get the key
 * through Key, which finds the run's keyring and lets KeySession ask for or reuse the passphrase.
 * CommandsWindow then shows the decrypted file and the manual restore commands.
 */
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;
using Grid = System.Windows.Controls.Grid;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Lifeboat.Ui;

/// <summary>
/// Restore is for getting a database or a folder back: the disaster path from the README,
/// in the app, for all the backups already sitting on this disk whether or not their server
/// is still in Lifeboat (so it works after a PC change or a reinstall, and without a licence),
/// with the walkthrough for putting it back where it was.
/// </summary>
public sealed class RestorePage : PageBase
{
    public override string Title => "Restore";

    private readonly WrapPanel _pills = new() { Margin = new Thickness(0, 0, 0, -8) };
    private readonly Lines _lines;
    private readonly ContentControl _detail = new();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Result of the latest scan, replaced whole on each Shown; FillPills and Fill only read it.
    /// </summary>
    private List<RunOnDisk> _runs = new();
    /// <summary>
    /// Empty means all servers; otherwise the name of the selected pill.
    /// </summary>
    private string _server = "";
    /// <summary>
    /// One extra folder picked by the user, scanned alongside the others; a new pick replaces it.
    /// </summary>
    private string? _extra;

    public RestorePage()
    {
        // The column order matches the five cells built in Fill, and Fill's colour callback uses
        // the index, with 0 for Made and 4 for Result.
        _lines = new Lines(420, ("Made", 1.4, false), ("Server", 1.2, false), ("What", 2.6, false),
            ("Size", .7, true), ("Result", .7, false));
        _lines.Picked += o => { if (o is RunOnDisk r) Show(r); };

        Content = Kit.Stack(14,
            Form.Hint("Every backup is listed here from the backup folder itself, so this also works for a server removed from Lifeboat, on a new PC, and without a licence. Nothing is put back on a server unless you go through the guided restore and type the target's name."),
            Kit.Bar(Form.Row(Kit.Ghost("Look again", () => Shown()),
                Kit.Ghost("Open backups from another folder…", () =>
                {
                    var f = Form.AskFolder("Choose a Lifeboat backup folder (the one with lifeboat-keyring.json in it)",
                        App.Engine.Settings.BackupRoot);
                    if (f == null) return;
                    _extra = f;
                    Shown();
                })), new Button { Visibility = Visibility.Collapsed }, _note),
            _pills, _detail, Kit.Card(_lines));
    }

    /// <summary>
    /// Yields the configured backup root, the extra folder, and the grandparent of each recorded
    /// run folder. For example, a run in D:\Backups\srv\run1 yields D:\Backups. Runs with an empty
    /// Folder are skipped, and so is a null parent near a drive root. The same root can come out
    /// more than once.
    /// </summary>
    private IEnumerable<string> Roots()
    {
        yield return App.Engine.Settings.BackupRoot;
        if (_extra != null) yield return _extra;
        foreach (var r in App.Data.Runs(null, 2000))
            if (r.Folder != "" && Path.GetDirectoryName(Path.GetDirectoryName(r.Folder)) is { } p) yield return p;
    }

    public override void Shown()
    {
        _detail.Content = null;
        _note.Text = "Looking…";
        // Roots is materialised here on the UI thread, so the background scan gets a fixed list
        // and does not read page fields or App.Data itself.
        var roots = Roots().ToList();
        // ContinueWith runs whether the scan succeeds or fails, and Dispatcher.Invoke brings the
        // update back to the UI thread. A faulted scan shows as zero backups rather than an error.
        Task.Run(() => Restore.Scan(roots)).ContinueWith(t => Dispatcher.Invoke(() =>
        {
            _runs = t.IsCompletedSuccessfully ? t.Result : new();
            _note.Text = Fmt.Count(_runs.Count, "backup") + " found.";
            FillPills();
            Fill();
        }));
    }

    private void FillPills()
    {
        _pills.Children.Clear();
        // A fresh group name on each refill keeps the new pills in their own radio group.
        var group = System.Guid.NewGuid().ToString();
        var names = _runs.Select(r => r.ServerName).Distinct().OrderBy(n => n).ToList();
        // If a rescan no longer contains the selected server, the filter falls back to all servers
        // instead of showing an empty list.
        if (_server != "" && !names.Contains(_server)) _server = "";
        foreach (var name in new[] { "" }.Concat(names))
        {
            var pill = new RadioButton
            {
                Content = name == "" ? "All servers" : name,
                Style = (Style)System.Windows.Application.Current.FindResource("Pill"),
                GroupName = group,
                IsChecked = name == _server,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Each pill captures its own name, and clicking it refilters the list without
            // rescanning.
            pill.Click += (_, _) => { _server = name; Fill(); };
            _pills.Children.Add(pill);
        }
    }

    private void Fill()
    {
        var rows = _runs.Where(r => _server == "" || r.ServerName == _server).ToList();
        // What and Size count only items that succeeded, and Size sums their encrypted sizes.
        // Result is green only for exactly "ok"; any other value uses the watch colour.
        _lines.Set(rows, r => new[]
        {
            r.When.LocalDateTime.ToString("ddd d MMM yyyy, HH:mm"),
            r.ServerName,
            string.Join(", ", r.Manifest.Items.Where(i => i.Ok).Select(i => i.Kind == ItemKind.Folder ? i.Path : i.Database)),
            Fmt.Size(r.Manifest.Items.Where(i => i.Ok).Sum(i => i.EncryptedSize)),
            r.Manifest.Result
        }, (r, c) => c == 4 ? (r.Manifest.Result == "ok" ? Kit.Good : Kit.Watch) : c == 0 ? Kit.Fg : Kit.Dim,
           "No backups found in the backup folder yet.");
    }

    /// <summary>
    /// Failed items get no action buttons and show their message in the bad colour.
    /// </summary>
    private void Show(RunOnDisk r)
    {
        var list = new StackPanel();
        foreach (var item in r.Manifest.Items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (item.Ok)
            {
                var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
                btns.Children.Add(Kit.Ghost("Decrypt to a folder…", () => DecryptItem(r, item)));
                btns.Children.Add(Kit.Ghost("Restore to a server…", () => Guided(r, item)));
                DockPanel.SetDock(btns, Dock.Right);
                row.Children.Add(btns);
            }
            row.Children.Add(Kit.Stack(2, Kit.T(item.Label, 13.5, bold: true),
                Kit.T(item.Ok ? Fmt.Size(item.Size) + " as made on the server; " + item.Checks
                              : "Not in this backup: " + item.Message, 12, item.Ok ? Kit.Dim : Kit.Bad, wrap: true)));
            list.Children.Add(row);
        }

        var check = Kit.Ghost("Check files", () =>
        {
            // Runs without a key: an empty list means every file matches its manifest, and
            // otherwise each problem is one line of the dialog.
            var bad = Restore.CheckFiles(r);
            Dlg.Tell(Window.GetWindow(this), "Check files",
                bad.Count == 0 ? "Every encrypted file of this backup is there and unchanged since it was made (sizes and SHA-256 match its manifest). No passphrase was needed for this."
                               : string.Join("\n", bad));
        });
        var openFolder = Kit.Ghost("Open its folder", () => App.Reveal(r.Folder));
        // Used here only for the "not found" note; Key looks the keyring up again when an action
        // is clicked.
        var keyring = Restore.KeyringFor(r, App.Engine.Keyring);
        var panel = Kit.Detail(r.ServerName + "  ·  " + r.When.LocalDateTime.ToString("ddd d MMM yyyy, HH:mm"),
            () => { _detail.Content = null; _lines.ClearSelection(); },
            Kit.Facts(new[]
            {
                new[] { "Server", r.ServerName + " (" + r.Manifest.Host + ")" },
                new[] { "Result", r.Manifest.Result },
                new[] { "Made by", r.Manifest.App },
                new[] { "Keyring", r.Manifest.KeyringId[..8] + (keyring == null ? "  (not found: you will need the recovery file of that keyring)" : "") },
                new[] { "Folder", r.Folder }
            }), list, Form.Row(check, openFolder));
        _detail.Content = panel;
        Kit.Reveal(panel);
    }

    /// <summary>
    /// Always sets k. It returns null when the run's keyring is missing, after explaining why, or
    /// when the passphrase prompt is cancelled.
    /// </summary>
    private byte[]? Key(RunOnDisk r, out Keyring? k)
    {
        k = Restore.KeyringFor(r, App.Engine.Keyring);
        var owner = Window.GetWindow(this);
        if (k == null)
        {
            Dlg.Tell(owner, "Keyring not found",
                "This backup was made with keyring " + r.Manifest.KeyringId[..8] + ", and its keyring file is not in the backup folder. Open Settings > Encryption > Set up Lifeboat again with that backup folder, or use the backup folder that has its lifeboat-keyring.json.");
            return null;
        }
        return KeySession.Get(owner, k);
    }

    private async void DecryptItem(RunOnDisk r, ItemResult i)
    {
        var owner = Window.GetWindow(this);
        // The key is asked for before the folder, so a cancelled passphrase stops the action
        // before any folder dialog.
        var priv = Key(r, out var k);
        if (priv == null) return;
        var suggested = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Lifeboat restore");
        var dir = Form.AskFolder("Where should the decrypted file go?",
            Directory.Exists(suggested) ? suggested : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        if (dir == null) return;

        _note.Text = "Decrypting " + i.Label + "…";
        try
        {
            // The decryption runs on a worker thread. Progress goes through BeginInvoke, so the
            // worker does not wait for the UI to redraw.
            var (file, checks) = await Task.Run(() =>
                Restore.Decrypt(r, i, k!, priv, dir,
                    d => Dispatcher.BeginInvoke(() => _note.Text = "Decrypting " + i.Label + "… " + Fmt.Size(d))));
            _note.Text = "";
            // Null when the server has been removed from Lifeboat; Restore.Commands is then called
            // without a server.
            var server = App.Engine.Servers().FirstOrDefault(s => s.Name == r.ServerName);
            new CommandsWindow(owner, i, file, checks, Restore.Commands(i, file, server)).ShowDialog();
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or WrongKeyException)
        {
            _note.Text = "";
            Dlg.Tell(owner, "Not decrypted", e.Message);
        }
    }

    private void Guided(RunOnDisk r, ItemResult i)
    {
        // Passes a callback instead of a key, so the passphrase is asked for only when the window
        // invokes it. It returns null when no key is available.
        var window = new GuidedRestoreWindow(Window.GetWindow(this), r, i, () =>
        {
            var priv = Key(r, out var k);
            return priv == null ? null : (k!, priv);
        });
        window.ShowDialog();
    }
}

/// <summary>
/// Shows where the decrypted file was saved and the commands to put it back by hand.
/// Nothing is run: the operator reads them first.
/// </summary>
public sealed class CommandsWindow : Dlg
{
    /// <summary>
    /// The commands are shown and copied exactly as given; this window never runs them.
    /// </summary>
    public CommandsWindow(Window? owner, ItemResult i, string file, string checks, string commands)
        : base("Decrypted: " + i.Label, 820, owner)
    {
        var body = Kit.Raw(commands);
        Add(Kit.T("Saved as " + file, 13, bold: true),
            Form.Hint("Checked: " + checks + "."),
            Kit.T("To put it back by hand", 14, bold: true),
            Form.Hint("Read these before running them. The ones marked \"new, empty database\" leave your current data alone."),
            body);
        Btn("Open the folder", () => App.Reveal(file));
        Btn("Copy the commands", () => { Kit.Copy(commands); Say("Copied.", Kit.Good); });
        Btn("Close", Close, primary: true);
    }
}

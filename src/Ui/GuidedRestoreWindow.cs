/*
 * A modal dialog for restoring one backed-up item, a folder or a database, onto a server the user
 * picks. Each edit to the server choice, target box, replace box or typed confirmation calls
 * Refresh. Refresh checks the input, shows the plan and enables Restore only when the confirmation
 * text matches. Go decrypts into a throwaway directory off the UI thread, then hands the file to
 * Restore.Guided, whose progress callbacks are marshalled back through the Dispatcher. The _busy
 * flag, once set by Go, freezes Refresh so later events cannot re-enable the button.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>The guided copy-out: useful to a person with nothing but the backup and the key. The machine does
/// the careful part (decrypt, verify, send, check, make space, unpack, clean up); if anything goes wrong it
/// leaves your disk unchanged.</summary>
public sealed class GuidedRestoreWindow : Dlg
{
    private readonly RunOnDisk _r;
    private readonly ItemResult _i;
    /// <summary>
    /// Returns null when no key is available; Go then stops before touching any state.
    /// </summary>
    private readonly Func<(Keyring k, byte[] priv)?> _key;
    private readonly StackPanel _serverPills;
    private readonly TextBox _target, _typed;
    private readonly CheckBox _replace;
    private readonly TextBlock _expect, _plan, _progress;
    private readonly Button _go;
    private readonly List<Server> _servers;
    /// <summary>
    /// Null until the user picks a server or the constructor finds one matching the run's
    /// ServerName.
    /// </summary>
    private Server? _server;
    private bool _busy;

    public GuidedRestoreWindow(Window owner, RunOnDisk r, ItemResult i, Func<(Keyring, byte[])?> key) : base(i.Kind == ItemKind.Folder ? "Put back '" + i.Path + "'" : "Put back database '" + i.Database + "'", 680, owner)
    {
        _r = r; _i = i; _key = key;
        _servers = App.Engine.Servers();

        Body.Children.Add(H("What this does", i.Kind == ItemKind.Folder
            ? "Decrypts this backup on this PC, sends it to a server you choose, makes a folder there and unpacks into it. It never copies over a folder that is not empty. If anything goes wrong it leaves your disk unchanged."
            : "Decrypts this backup on this PC, sends it to a server you choose, and loads it as a NEW database there. The database is loaded under a temporary name and only swapped in once it has finished loading, so a failed load leaves the live database untouched."));

        Body.Children.Add(H("Server"));
        _serverPills = new StackPanel { Orientation = Orientation.Horizontal };
        // The picker gets each server's name paired with its list index, so the chosen index maps
        // straight back into _servers; the predicate rejects any index outside the list.
        var pick = Kit.Ghost("Choose…", () => Picker.Show(this, "What are you putting back on?", _servers.Select((s, n) => (s.Name, n)).ToList(), n => 0 <= n && n < _servers.Count, n => { _server = _servers[n]; Refresh(); }));
        Body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _serverPills, new TextBlock { Text = "   ", FontSize = 12.5 }, pick } });
        Body.Children.Add(new TextBlock
        {
            Text = "Before this works, Lifeboat needs three things to be true (Servers > Settings):\n    1. The confirmed identity must be this server's: that it is the same machine, reached at the address you gave. A task that restores on a DIFFERENT machine will not run here - the server must say that is what it intended, and Lifeboat shows you why. Give the address Lifeboat can see (a VPN address on its own name sees the host's LAN address and is refused).\n    2. The key for making a database must be entered - or, on a PostgreSQL server, signing in as its own postgres administrator must work.\n    3. Where folders are copied out to must be allowed; the smallest working choice are accepted on their own - other restore places must be chosen by hand. A new folder's owner and permissions are set when Lifeboat makes it, and are kept on every copy-out after that.",
            FontSize = 12.5, Foreground = Kit.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });

        var howTitle = i.Kind == ItemKind.Folder ? "Copy it out to" : "Make it as (new database)";
        Body.Children.Add(H(howTitle, i.Kind == ItemKind.Folder ? "A path that does not exist yet on that server. It must be inside a place Lifeboat is allowed to copy out to (set it in that server's Settings)." : "A fresh database name on that server, e.g. 'wiki_restored'. It must differ from the live name '" + i.Database + "' and must not already exist (unless replacing, below)."));
        // Folder default is /srv/restores/ plus the last path segment, trimming a trailing slash
        // first so "/data/wiki/" gives "/srv/restores/wiki" and not an empty name.
        _target = Box(i.Kind == ItemKind.Folder ? "/srv/restores/" + Path.GetFileName(i.Path.TrimEnd('/')) : "wiki_restored");
        _target.TextChanged += (_, _) => Refresh();
        Body.Children.Add(_target);

        _replace = new CheckBox { Content = "Replace it: drop and remake it if it is already there  (take care - this deletes what is at the name)", Style = (Style)System.Windows.Application.Current.FindResource("Check"), Margin = new Thickness(0, 6, 0, 0) };
        // Both checking and unchecking must refresh, because the phrase to type and the button
        // label depend on this box.
        RoutedEventHandler toggled = (_, _) => Refresh();
        _replace.Checked += toggled; _replace.Unchecked += toggled;
        Body.Children.Add(_replace);

        Body.Children.Add(H("What Lifeboat will do"));
        Body.Children.Add(_plan = new TextBlock { FontSize = 12.5, Foreground = Kit.Bad, TextWrapping = TextWrapping.Wrap });

        Body.Children.Add(H("Please make sure", "This touches a running server and reads its data come back. Type the words below to go ahead."));
        Body.Children.Add(_expect = new TextBlock { FontSize = 13, Foreground = Kit.Fg, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        Body.Children.Add(_typed = Box());
        _typed.TextChanged += (_, _) => Refresh();
        Body.Children.Add(_progress = new TextBlock { Text = "Nothing has been restored yet.", FontSize = 12.5, Foreground = Kit.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });

        Btn("Cancel", Close);
        // Starts disabled; only Refresh turns it on, once everything checks out.
        _go = Btn("Restore", Go, primary: true); _go.IsEnabled = false;

        // A run with no ServerName, or one naming a server no longer listed, leaves the choice to
        // the user.
        var def = r.ServerName == null ? null : _servers.Find(s => s.Name == r.ServerName);
        if (def != null) { _server = def; }
        // Runs last because it reads every control built above.
        Refresh();
    }

    /// <summary>A heading, with a line under it when there is more to say.</summary>
    private static StackPanel H(string title, string? text = null)
    {
        // With no text the stack gets no spacing, since there is only one child.
        var h = text == null ? Kit.Stack(0, Kit.T(title, 14, bold: true)) : Kit.Stack(4, Kit.T(title, 14, bold: true), Kit.T(text, 12.5, Kit.Dim, wrap: true));
        h.Margin = new Thickness(0, 14, 0, 6);
        return h;
    }

    /// <summary>
    /// For example, target " wiki_restored " with Replace checked gives "REPLACE wiki_restored";
    /// surrounding spaces never count.
    /// </summary>
    private string Expected => (_replace.IsChecked == true ? "REPLACE " : "") + _target.Text.Trim();

    private void Refresh()
    {
        // Once a restore has begun, changes must not re-enable the button or overwrite the status.
        if (_busy) { return; }
        _serverPills.Children.Clear();
        if (_server != null) _serverPills.Children.Add(Kit.Pills([(_server.Name, 0)], 0, _ => { }));
        var t = new RestoreTarget { Name = _target.Text.Trim(), Replace = _replace.IsChecked == true };
        // Checks run in order and the first failure wins; null means every check, including
        // Restore.CheckTarget, passed.
        var bad = _server == null
            ? "Choose a server."
            : _server.Mode == AccessMode.Agent ? _server.Name + " uses a backup-only key, which cannot change the server. Restore by hand (Decrypt to a folder gives the commands), or give Lifeboat a full account for it."
            : _server.HostKey == "" ? "Confirm the server's identity first (Servers > Settings > Test connection)."
            : Restore.CheckTarget(_i.Kind, t);
        // The database plan names the item's own DbUser when the server holds a non-empty one for
        // this ItemId, otherwise the server's login.
        _plan.Text = bad ?? (_i.Kind == ItemKind.Folder
            ? $"Lifeboat will: decrypt the backup on this PC and check it; send it to {_server?.Host} as {_server?.User}; check it arrived whole; make {t.Name} and unpack into it (refusing if it is not empty); delete the sent file."
            : $"Lifeboat will: decrypt the backup on this PC and check it; send it to {_server?.Host} as {_server?.User}; check it arrived whole; {(t.Replace ? "DROP the database " + t.Name + " if it exists and make it again" : "make the new database " + t.Name + " (refusing if it already exists)")}; load the dump into it; delete the sent file." + (_server?.Items.FirstOrDefault(x => x.Id == _i.ItemId)?.DbUser is { Length: > 0 } u ? " It signs in to the database as " + u + "." : " It uses the server's own database login."));
        _plan.Foreground = bad == null ? Kit.Dim : Kit.Bad;
        _expect.Text = bad == null ? "To go ahead, type:  " + Expected : "";
        _typed.Visibility = bad == null ? Visibility.Visible : Visibility.Collapsed;
        // The comparison is exact and case-sensitive after trimming, so "replace wiki_restored"
        // does not match "REPLACE wiki_restored".
        _go.IsEnabled = bad == null && _typed.Text.Trim() == Expected;
        _go.Content = _replace.IsChecked == true ? "Replace " + t.Name : "Restore";
    }

    private async void Go()
    {
        // Repeats Refresh's gate in case Go is reached while the button's state is stale.
        if (_busy || _server == null || _typed.Text.Trim() != Expected) { return; }
        var kr = _key();
        if (kr is null) { return; }
        var (k, priv) = kr.Value;
        // Disabling the body keeps the target, replace box and typed text fixed while the restore
        // runs.
        _busy = true; _go.IsEnabled = false; Body.IsEnabled = false;
        // A local copy gives the background work a fixed server even if _server changed later.
        var server = _server;
        var creds = server.Items.FirstOrDefault(x => x.Id == _i.ItemId);
        // Built from the same trimmed text and checkbox that Refresh validated and the user
        // confirmed.
        var target = new RestoreTarget { Name = _target.Text.Trim(), Replace = _replace.IsChecked == true };
        // A unique folder of 8 hex characters taken from a GUID under the data directory, so
        // concurrent or leftover attempts do not share files.
        var temp = Path.Combine(Paths.DataDir, "restore-temp", Guid.NewGuid().ToString("N")[..8]);

        try
        {
            _progress.Text = "Decrypting and checking…";
            // Decryption runs on the thread pool so the window stays responsive; only the
            // decrypted file path is used.
            var (file, _) = await Task.Run(() => Restore.Decrypt(_r, _i, k, priv, temp));

            // If the server has no item with this ItemId, Restore.Guided receives null.
            var res = await Task.Run(() => Restore.Guided(server, creds, _i, file, target,
                say => Dispatcher.BeginInvoke(() => _progress.Text = say),
                sent => Dispatcher.BeginInvoke(() => _progress.Text = "Sending… " + Fmt.Size(sent) + " of " + Fmt.Size(_i.Size))));
            // Takes the first output line starting with "OK " and drops that prefix, so "OK loaded
            // wiki_restored" becomes "loaded wiki_restored"; with no such line the message is
            // empty.
            var msg = res.Out.Split('\n').FirstOrDefault(l => l.StartsWith("OK ", StringComparison.Ordinal))?[3..];
            _progress.Text = res.Ok ? "Done: " + (msg ?? "") + "." : "Not restored: " + res.Why;
            _progress.Foreground = res.Ok ? Kit.Good : Kit.Bad;
        }
        catch (Exception e) { _progress.Text = "Not restored: " + e.Message; _progress.Foreground = Kit.Bad; }
        finally
        {
            // Removes the decrypted copy whether the restore worked or not; a failed delete, such
            // as when the folder was never made, is ignored.
            try { Directory.Delete(temp, true); } catch { }
            // _busy is never reset and the first button, Cancel, is relabelled "Close", so the
            // window allows only one restore attempt.
            Body.IsEnabled = true; ((Button)Buttons.Children[0]).Content = "Close";
        }
    }
}

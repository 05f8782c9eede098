/*
 * Two dialogs edit one backup server and the databases or folders it keeps. ServerWindow works on
 * a JSON-made copy of the server. Test, Prepare server, item edits and Save each first run
 * Collect, which copies the form's boxes back into that copy and returns the first problem as
 * text. Item edits go through ItemWindow on a second copy, which Take fills and OK checks.
 * ServerWindow swaps that copy into the server's list only when the dialog reports Saved. Nothing
 * leaves the dialog until Save hands the copy to App.Engine.SaveServer, or Remove calls
 * DeleteServer with its Id.
 */
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Button = System.Windows.Controls.Button;

namespace Lifeboat.Ui;

/// <summary>One server: where it is, how to get into it, which databases and
/// folders to keep, and when to check on them.</summary>
public sealed class ServerWindow : Dlg
{
    /// <summary>True when something changed, so the main window should redraw.</summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// The working copy made in the constructor; every handler reads and writes it, and only Save
    /// or Remove pass it on.
    /// </summary>
    private readonly Server _s;
    private readonly TextBox _name, _host, _port, _user;
    private readonly TextBox _start, _end, _daily, _weekly, _monthly;
    private readonly PasswordBox _password, _keyPass;
    private readonly TextBlock _keyState, _hostKey, _test;
    private readonly StackPanel _keyPanel, _passPanel, _items, _authPills, _modePills;
    private readonly CheckBox _enabled, _schedOn, _catchUp;
    /// <summary>
    /// One box per day, index d matching DayOfWeek d, so Sunday is index 0 and Saturday index 6.
    /// </summary>
    private readonly CheckBox[] _days = new CheckBox[7];
    // The private key's text, once one has been typed or loaded this session.
    // It is protected and stored on the server the next time the form is read.
    private string? _keyText;
    /// <summary>
    /// Set by LoadKey and PasteKey, cleared by Collect once the key text is protected into
    /// KeySecret, so the same key is not protected again on every later Collect.
    /// </summary>
    private bool _keyChanged;
    /// <summary>
    /// Test is async void, so without this flag a second click while the first is awaiting the
    /// connection would start another run alongside it.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// server is null when adding; the title and the Remove button both depend on that.
    /// </summary>
    public ServerWindow(Window owner, Server? server) : base(server == null ? "Add a server" : "Server: " + server.Name, 720, owner)
    {
        // Work on a copy, as EditItem does, so Cancel leaves the saved server as it was.
        _s = server == null ? new Server() : System.Text.Json.JsonSerializer.Deserialize<Server>(System.Text.Json.JsonSerializer.Serialize(server))!;
        _name = Box(_s.Name);
        _host = Box(_s.Host);
        _port = Box(_s.Port.ToString(), 80);
        _user = Box(_s.User);
        // A stored secret shows as the placeholder, which Collect takes as "keep what is saved".
        _password = Secret();
        _keyPass = Secret();
        // The placeholder is eight bullet characters; Collect compares each box with the same text
        // to decide whether to protect a new value.
        if (Secrets.Has(_s.PasswordSecret)) _password.Password = "••••••••";
        if (Secrets.Has(_s.KeyPassSecret)) _keyPass.Password = "••••••••";
        _keyState = Kit.T(Secrets.Has(_s.KeySecret) ? "A key is stored with the server." : "No key yet.", 12.5, Kit.Dim, wrap: true);
        _keyPanel = Kit.Stack(10, _keyState, Form.Row(Kit.Ghost("Load key…", LoadKey), Kit.Ghost("Paste key", PasteKey)),
            Field("Key passphrase", _keyPass, "Only if the key has one."));
        _passPanel = Kit.Stack(0, Field("Password", _password));
        _hostKey = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _test = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _items = new StackPanel();
        // Pill values are 0 or 1, and the starting index is chosen from the copy's current Auth
        // and Mode; SetAuth and SetMode map the values back to the enums.
        _authPills = Kit.Pills([("A private key", 0), ("A password", 1)], _s.Auth == AuthKind.Key ? 0 : 1, SetAuth);
        _modePills = Kit.Pills([("Full account", 0), ("Backup-only key", 1)], _s.Mode == AccessMode.Shell ? 0 : 1, SetMode);

        _schedOn = new CheckBox { Content = "Back up on a schedule", IsChecked = _s.Schedule.On };
        var days = new StackPanel { Orientation = Orientation.Horizontal };
        // Box d is DayOfWeek d, Sunday first: the bit Collect sets for it.
        for (var d = 0; d < 7; d++)
        {
            // The name is cut to three letters, e.g. Wednesday becomes Wed; the box is ticked when
            // bit d of Days is set, so Days 10 (binary 1010) ticks Mon and Wed.
            _days[d] = new CheckBox { Content = ((DayOfWeek)d).ToString()[..3], IsChecked = (_s.Schedule.Days & 1 << d) != 0, Margin = new Thickness(0, 0, 14, 0) };
            days.Children.Add(_days[d]);
        }
        _start = Box(Hm(_s.Schedule.Start), 70);
        _end = Box(Hm(_s.Schedule.End), 70);
        _catchUp = new CheckBox { Content = "If the PC was off at that time, back up when it is next on", IsChecked = _s.Schedule.CatchUp };
        _daily = Box(_s.Keep.Daily.ToString(), 60);
        _weekly = Box(_s.Keep.Weekly.ToString(), 60);
        _monthly = Box(_s.Keep.Monthly.ToString(), 60);
        _enabled = new CheckBox { Content = "Back up this server", IsChecked = _s.Enabled };

        Add(
            Kit.Row(14, [2, 3], Field("Name", _name), Field("Address", _host, "The server's name or IP address.")),
            Kit.Row(14, [1, 3], Field("SSH port", _port), Field("User name", _user)),
            Field("Sign in with", _authPills),
            _keyPanel, _passPanel,
            Field("Account", _modePills,
                "A backup-only key can make backups and nothing else. Prepare server sets one up."),
            _hostKey,
            Form.Row(Kit.Ghost("Test connection", Test), Kit.Ghost("Prepare server…", PrepareServer)),
            _test,
            Kit.Titled("What to back up", Kit.Stack(10, _items,
                Form.Row(Kit.Ghost("Add MySQL…", AddMySql), Kit.Ghost("Add PostgreSQL…", AddPostgres), Kit.Ghost("Add folder…", AddFolder)))),
            Kit.Titled("When", Kit.Stack(10, _schedOn, days,
                Form.Row(Form.Label("Start between"), _start, Form.Label("and"), _end), _catchUp)),
            Kit.Titled("How many to keep", Form.Row(_daily, Form.Label("daily"), _weekly, Form.Label("weekly"), _monthly, Form.Label("monthly"))),
            _enabled);

        // Only an existing server can be removed; Delete works from its Id.
        if (server != null) Btn("Remove", Delete);
        Btn("Cancel", Close);
        Btn("Save", Save, primary: true);
        // These three set the first view from the copy: which sign-in panel shows, the identity
        // line, and the item rows.
        ShowAuth();
        ShowHostKey();
        FillItems();
    }

    // ---- Small parts ----

    /// <summary>Minutes since midnight as HH:mm.</summary>
    private static string Hm(int m) => $"{m / 60:00}:{m % 60:00}";

    /// <summary>Parse HH:mm, or null when the text is not a time.</summary>
    private static int? ParseHm(string t)
        => TimeSpan.TryParse(t.Trim(), out var d) && d.TotalMinutes >= 0 && d.TotalMinutes < 1440
            ? (int)d.TotalMinutes : null;

    /// <summary>
    /// The key panel shows for Key and the password panel for Password; SetAuth calls this after
    /// each change of pill.
    /// </summary>
    private void ShowAuth()
    {
        _keyPanel.Visibility = _s.Auth == AuthKind.Key ? Visibility.Visible : Visibility.Collapsed;
        _passPanel.Visibility = _s.Auth == AuthKind.Password ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// An empty HostKey means no identity has been accepted yet; Test sets it and calls this again.
    /// </summary>
    private void ShowHostKey()
        => _hostKey.Text = _s.HostKey == ""
            ? "The server's identity has not been confirmed yet. Test connection does that."
            : "Server identity: " + _s.HostKey;

    private void SetAuth(int v)
    {
        _s.Auth = v == 0 ? AuthKind.Key : AuthKind.Password;
        ShowAuth();
    }

    /// <summary>
    /// Only the copy's mode changes here; Test reads it later to word its failure message.
    /// </summary>
    private void SetMode(int v)
    {
        _s.Mode = v == 0 ? AccessMode.Shell : AccessMode.Agent;
    }

    // ---- The key and its passphrase ----

    private void LoadKey()
    {
        // Any file can be chosen; the checks below decide whether it is taken as a private key.
        var dlg = new OpenFileDialog
        {
            Title = "Choose the private key (e.g. id_ed25519, or a .pem file)",
            Filter = "All files|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // A private key is a few kilobytes. A multi-gigabyte file named something
            // like it must not be read whole into memory.
            var info = new FileInfo(dlg.FileName);
            // 65536 bytes is the ceiling; a larger file is refused before any of it is read.
            if (info.Length > 65536) { Say("That file is too big to be a private key.", null); return; }
            var text = File.ReadAllText(dlg.FileName);

            // PuTTY's own format starts with a header instead of BEGIN, and asking
            // for a passphrase ourselves would not open it. Say so, rather than
            // call it unreadable.
            if (dlg.FileName.EndsWith(".ppk", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("PuTTY-User-Key-File", StringComparison.Ordinal))
            {
                Say("That is a PuTTY key. Convert it in PuTTYgen (Conversions > Export OpenSSH key) and load that.", null);
                return;
            }
            // Text without PRIVATE KEY, such as a .pub file, is refused; this is a text check
            // only, so passing it does not prove the key will open.
            if (!text.Contains("PRIVATE KEY", StringComparison.Ordinal))
            { Say("That does not look like a private key (a public .pub key will not do).", null); return; }

            // The text stays in memory until the next Collect protects it into the server copy.
            _keyText = text;
            _keyChanged = true;
            _keyState.Text = "Key loaded from " + Path.GetFileName(dlg.FileName) + " (saved with the server).";
            // Success passes an empty text to Say, in place of any earlier message.
            Say("", null);
        }
        catch (Exception ex) { Say("Could not read it: " + ex.Message, null); }
    }

    private void PasteKey()
    {
        var text = "";
        // When the clipboard cannot be read, text stays empty and the check below shows the
        // instruction.
        try { text = Clipboard.GetText(); }
        catch { /* the clipboard may be busy with another program */ }

        if (!text.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            Say("Copy the private key's text (starting with -----BEGIN) first, then press Paste key.", null);
            return;
        }
        _keyText = text;
        _keyChanged = true;
        _keyState.Text = "Key pasted (saved with the server).";
        Say("", null);
    }

    // ---- The form back into the server ----

    /// <summary>Read the form into the server object. Returns an error, or null.</summary>
    private string? Collect()
    {
        // K reads a keep count: a number is clamped to 0..999, so 5000 becomes 999 and -3 becomes
        // 0, and anything that is not a number becomes 0.
        static int K(TextBox t) => int.TryParse(t.Text.Trim(), out var v) ? Math.Clamp(v, 0, 999) : 0;

        // Name, host and user are written before any check, so the copy keeps what was typed even
        // when Collect returns an error.
        _s.Name = _name.Text.Trim();
        _s.Host = _host.Text.Trim();
        _s.User = _user.Text.Trim();
        // The port is the first check; when it fails, nothing below runs, so secrets, schedule and
        // retention stay as they were on the copy.
        if (!int.TryParse(_port.Text.Trim(), out var port) || port < 1 || port > 65535)
            return "The SSH port must be a number from 1 to 65535.";
        _s.Port = port;

        // _keyText is not null here, because only LoadKey and PasteKey set _keyChanged and both
        // set _keyText first.
        if (_keyChanged)
        {
            _s.KeySecret = Secrets.Protect(_keyText!);
            _keyChanged = false;
        }
        // The passphrase box keeps its placeholder while what is saved stays.
        if (_keyPass.Password != "••••••••") _s.KeyPassSecret = Secrets.Protect(_keyPass.Password);
        // An emptied box no longer holds the placeholder, so the empty value is protected and
        // stored in place of the old one.
        if (_password.Password != "••••••••") _s.PasswordSecret = Secrets.Protect(_password.Password);

        // These checks run after the secrets are stored, so a key loaded or pasted in this session
        // already counts.
        if (_s.Auth == AuthKind.Key && !Secrets.Has(_s.KeySecret))
            return "Load or paste the private key, or choose Password.";
        if (_s.Auth == AuthKind.Password && !Secrets.Has(_s.PasswordSecret))
            return "Enter the password.";

        // A text that is not a time becomes -1 and fails the check below; 2:00 gives 120, while a
        // bare 5 parses as five days and is refused by the 1440 limit.
        var start = ParseHm(_start.Text) ?? -1;
        var end = ParseHm(_end.Text) ?? -1;
        if (start < 0 || end < 0) return "Enter the window's times as HH:MM, e.g. 02:00 and 06:00.";
        var days = 0;
        // A bit is set for each ticked box, e.g. Sunday and Saturday give 1 | 64 = 65.
        for (var d = 0; d < 7; d++) if (_days[d].IsChecked == true) days |= 1 << d;
        // The schedule is replaced whole and before the day check, so a schedule that is on with
        // no days is still written to the copy when that error is returned.
        _s.Schedule = new Schedule
        {
            On = _schedOn.IsChecked == true,
            Days = days, Start = start, End = end,
            CatchUp = _catchUp.IsChecked == true,
        };
        if (_s.Schedule.On && days == 0) return "Choose at least one day, or turn the schedule off.";

        // Retention and Enabled are read last; after any earlier error they keep their previous
        // values on the copy.
        _s.Keep = new Retention { Daily = K(_daily), Weekly = K(_weekly), Monthly = K(_monthly) };
        _s.Enabled = _enabled.IsChecked == true;
        return null;
    }

    private async void Test()
    {
        if (_busy) return;
        var err = Collect();
        // A bad time window or an empty day list does not stop a test, since both errors come
        // after every connection field has been read; any other error does.
        if (err != null && !err.StartsWith("Enter the window", StringComparison.Ordinal) && !err.StartsWith("Choose at least", StringComparison.Ordinal))
        { Say(err, null); return; }
        // Collect does not check host or user, so Test needs them here before connecting.
        if (_s.Host == "" || _s.User == "") { Say("Enter the address and the user name first.", null); return; }

        _busy = true;
        _test.Text = "Connecting…";
        _test.Foreground = Kit.Dim;
        Say("", null);
        // s is the same object as _s, taken for the background lambdas.
        var s = _s;
        try
        {
            // First contact shows the server's identity for confirmation; once one
            // is recorded, a changed identity is refused before the login is sent.
            var seen = await Task.Run(() =>
            {
                // A connection that opens means the recorded identity matched, so the known one is
                // returned; a HostKeyException carries the identity the server presented instead.
                try { using (Ssh.Connect(s, false)) { return s.HostKey; } }
                catch (HostKeyException h) { return h.Seen; }
            });
            // A matching identity skips the prompt; otherwise the wording differs for a first
            // contact (nothing recorded) and for a changed identity.
            if (seen != s.HostKey)
            {
                var changed = s.HostKey != "";
                var text = changed
                    ? $"WARNING: {s.Host} now identifies itself as\n\n{seen}\n\nbut Lifeboat knows it as\n\n{s.HostKey}\n\nThat is expected if the server was rebuilt or moved. Otherwise someone may be intercepting the connection. Trust the new identity?"
                    : $"This is the first connection to {s.Host}. It identifies itself as:\n\n{seen}\n\nIf you can, compare this with the server's own fingerprint (ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub on the server). Trust it?";
                // Confirm is told whether the identity changed; refusing leaves HostKey as it was
                // and ends the test.
                if (!Confirm(this, "Server identity", text, "Trust it", changed))
                {
                    _test.Text = "Not connected: the server's identity was not accepted.";
                    _test.Foreground = Kit.Watch;
                    return;
                }
                // The accepted identity is written to the copy only, so it reaches disk only if
                // Save follows.
                s.HostKey = seen;
                ShowHostKey();
            }
            // A second connection runs the agent's hello, now that the identity matches what is
            // recorded.
            var r = await Task.Run(() => { using var conn = Ssh.Connect(s, false); return conn.Agent(new[] { "hello" }); });
            // Signed in, but the script did not answer; what went wrong is shown as it is.
            if (!r.Out.Contains("LIFEBOAT ", StringComparison.Ordinal))
            {
                _test.Text = s.Mode == AccessMode.Agent
                    ? "Signed in, but the backup-only key does not reach the Lifeboat agent: " + r.Why
                    : "Signed in, but the server did not run Lifeboat's script: " + r.Why;
                _test.Foreground = Kit.Bad;
                return;
            }
            // Each output line is trimmed; a tool line reads like tool gzip, and its second word
            // is taken as the tool name.
            var lines = r.Out.Split('\n').Select(l => l.Trim()).ToList();
            var tools = lines.Where(l => l.StartsWith("tool ", StringComparison.Ordinal)).Select(l => l.Split(' ')[1]).ToList();
            var freeLine = lines.FirstOrDefault(l => l.StartsWith("free ", StringComparison.Ordinal));
            // "free " is five characters, so the rest is the number. The figure is
            // multiplied by 1024 before display, so it is read as kilobytes. When the line is
            // missing or not a number, -1 leaves the free-space part out of the message.
            var free = (freeLine != null && long.TryParse(freeLine[5..], out var f2)) ? f2 : -1;

            var missing = new List<string>();
            // mysqldump counts as missing only when a MySQL item exists and neither mysqldump nor
            // mariadb-dump was found; pg_dump likewise for PostgreSQL items, while gzip is checked
            // in every case.
            if (s.Items.Any(i => i.Kind == ItemKind.MySql) && !tools.Contains("mysqldump") && !tools.Contains("mariadb-dump"))
                missing.Add("mysqldump");
            if (s.Items.Any(i => i.Kind == ItemKind.Postgres) && !tools.Contains("pg_dump")) missing.Add("pg_dump");
            if (!tools.Contains("gzip")) missing.Add("gzip");

            // The user and system parts take the text after their five- and seven-character
            // prefixes and are blank when the line is absent; for free 2048, Fmt.Size is given
            // 2097152 bytes.
            _test.Text = $"Connected as {lines.FirstOrDefault(l => l.StartsWith("user ", StringComparison.Ordinal))?[5..]} ({lines.FirstOrDefault(l => l.StartsWith("system ", StringComparison.Ordinal))?[7..]}), "
                       + (lines.Contains("mode agent") ? "through the backup-only key. " : "with a full account. ")
                       + (free >= 0 ? Fmt.Size(free * 1024) + " free for staging. " : "")
                       + "Found: " + (tools.Count == 0 ? "none of the backup tools" : string.Join(", ", tools.Where(t =>
                           t is "mysqldump" or "mariadb-dump" or "pg_dump" or "tar" or "gzip")))
                       + (missing.Count > 0 ? ". Missing for the chosen items: " + string.Join(", ", missing) : ".");
            // Any missing tool gives the warning colour; a full set gives the good one.
            _test.Foreground = missing.Count > 0 ? Kit.Watch : Kit.Good;
        }
        catch (Exception ex) { _test.Text = ex.Message; _test.Foreground = Kit.Bad; }
        finally { _busy = false; }
    }

    // ---- Databases and folders ----

    private void FillItems()
    {
        // The list is rebuilt whole after every add, change or remove.
        _items.Children.Clear();
        if (_s.Items.Count == 0)
            _items.Children.Add(Form.Hint("Nothing yet. Add the databases and folders this server should keep safe."));

        foreach (var item in _s.Items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Each lambda captures its own item, so Change and Remove act on that row's item even
            // after the list is rebuilt.
            var edit = Kit.Ghost("Change", () => EditItem(item));
            var remove = Kit.Ghost("Remove", () => { _s.Items.Remove(item); FillItems(); });
            var on = new CheckBox { IsChecked = item.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            // The tick writes straight into the item on the copy, so Cancel on the server dialog
            // drops it.
            on.Click += (_, _) => item.Enabled = on.IsChecked == true;
            DockPanel.SetDock(on, Dock.Left);
            // Docked right in the order added, Remove sits at the far right and Change to its
            // left; the text added last fills the rest, since a DockPanel's last child fills by
            // default.
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(edit, Dock.Right);
            row.Children.Add(on);
            row.Children.Add(remove);
            row.Children.Add(edit);

            // Folders show their exclusions; databases show the login used, e.g. as backup on db1
            // when both user and host are set.
            var what = item.Kind == ItemKind.Folder
                ? (item.Excludes.Count > 0 ? "leaving out " + string.Join(", ", item.Excludes) : "everything in it")
                : (item.DbUser != "" ? "as " + item.DbUser + (item.DbHost != "" ? " on " + item.DbHost : "") : "with the server's own login (~/.my.cnf or local socket)");
            var text = Kit.Stack(2, Kit.T(item.Label, 13, bold: true), Kit.T(what, 12, Kit.Dim));
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);

            _items.Children.Add(row);
        }
    }

    private void EditItem(Item item, bool isNew = false)
    {
        // Edit a copy, so Cancel can leave the server as it was.
        var work = System.Text.Json.JsonSerializer.Deserialize<Item>(System.Text.Json.JsonSerializer.Serialize(item))!;
        // The error Collect returns is not used here; the form's values are kept on the copy, and
        // the item dialog is given the server for its database listing.
        Collect(); // keep what is on the form if a database button is pressed
        var dlg = new ItemWindow(this, work, _s);
        dlg.ShowDialog();
        if (!dlg.Saved) return;
        // A new item is appended; an existing one is replaced at its index, and when it is no
        // longer found (at < 0) the edited copy is appended.
        var at = _s.Items.IndexOf(item);
        if (isNew || at < 0) _s.Items.Add(work); else _s.Items[at] = work;
        FillItems();
    }

    /// <summary>
    /// Each Add button opens the item dialog on a blank item of its kind, flagged as new.
    /// </summary>
    private void AddMySql() { EditItem(new Item { Kind = ItemKind.MySql }, true); }
    private void AddPostgres() { EditItem(new Item { Kind = ItemKind.Postgres }, true); }

    private void AddFolder() { EditItem(new Item { Kind = ItemKind.Folder }, true); }

    // ---- Preparing the server ----

    private void PrepareServer()
    {
        // Preparing needs a form that passes Collect and an accepted identity, since the dialog is
        // given this server to work with.
        var err = Collect();
        if (err != null) { Say(err, null); return; }
        if (_s.HostKey == "")
        { Say("Use Test connection first, so the server's identity is confirmed.", null); return; }

        // The prepare dialog is given the working copy itself, so anything it changes there is
        // kept only by a later Save.
        var dlg = new PrepareWindow(this, _s);
        dlg.ShowDialog();
        if (dlg.Switched)
        {
            // The choice is not saved to disk until Save is pressed, so saying
            // so here keeps the two sides telling the same story.
            _keyState.Text = "The backup-only key is stored.";
            // The form shows what Use set, with no password or passphrase, so Save keeps only the
            // backup-only key.
            _password.Password = ""; _keyPass.Password = "";
            ((RadioButton)_authPills.Children[0]).IsChecked = true;
            ((RadioButton)_modePills.Children[1]).IsChecked = true;
            Say("This server now uses its backup-only key. Save to keep it.", Kit.Good);
        }
    }

    // ---- Saving ----

    private void Save()
    {
        // Collect must pass before the engine sees the copy; an error text from SaveServer also
        // keeps the dialog open.
        var err = Collect();
        if (err != null) { Say(err, null); return; }
        var failure = App.Engine.SaveServer(_s);
        if (failure != null) { Say(failure, null); return; }
        // Saved tells the main window to redraw once this dialog closes.
        Saved = true;
        Close();
    }

    private void Delete()
    {
        if (!Confirm(this, "Remove server",
            "Remove " + _s.Name + " from Lifeboat?\n\nIts backups stay in the backup folder and can still be restored from there. Nothing on the server is touched.",
            "Remove", true)) return;
        // The server's record is removed by Id only after the user confirms.
        App.Engine.DeleteServer(_s.Id);
        Saved = true;
        Close();
    }
}

/// <summary>A database or a folder for the server to keep safe.</summary>
public sealed class ItemWindow : Dlg
{
    public bool Saved { get; private set; }
    /// <summary>
    /// The copy made by EditItem; Take writes into it, and ServerWindow adopts it only when Saved
    /// is true.
    /// </summary>
    private readonly Item _i;
    /// <summary>
    /// The server is read here only by ListDbs, for its host key and to connect.
    /// </summary>
    private readonly Server _server;
    private readonly TextBox _db, _dbHost, _dbPort, _dbUser, _path, _excl;
    private readonly PasswordBox _dbPass;
    private readonly StackPanel _dbList;

    public ItemWindow(Window owner, Item item, Server server)
        : base(item.Kind == ItemKind.Folder ? "Folder" : item.Kind == ItemKind.MySql ? "MySQL database" : "PostgreSQL database", 580, owner)
    {
        _i = item;
        _server = server;
        _db = Box(item.Database);
        _dbHost = Box(item.DbHost);
        // A port of 0 or less shows as an empty box; Take turns an empty or non-numeric box back
        // into 0.
        _dbPort = Box(item.DbPort > 0 ? item.DbPort.ToString() : "", 80);
        _dbUser = Box(item.DbUser);
        _dbPass = Secret();
        if (Secrets.Has(item.DbPassSecret)) _dbPass.Password = "••••••••";
        _path = Box(item.Path);
        // Exclusions are edited one per line and read back by Take.
        _excl = Form.Area(520, 80, item.Excludes);
        _dbList = new StackPanel();

        // Only the kind's own fields are shown; Take reads them all.
        if (item.Kind == ItemKind.Folder)
            Add(Field("Folder on the server", _path, "Its full path, e.g. /var/www."),
                Field("Leave out", _excl, "One per line, as tar matches them, e.g. cache or *.log."));
        else
            Add(Field("Database", _db), Form.Row(Kit.Ghost("List databases", ListDbs)), _dbList,
                Field("Database user", _dbUser, "Empty uses the server's own login (~/.my.cnf or the local socket)."),
                Field("Password", _dbPass),
                Kit.Row(14, [3, 1], Field("Database host", _dbHost, "Empty for the server itself."), Field("Port", _dbPort)));
        Btn("Cancel", Close);
        Btn("OK", Ok, primary: true);
    }

    private void Take()
    {
        _i.Database = _db.Text.Trim();
        _i.DbHost = _dbHost.Text.Trim();
        // A non-number, e.g. an empty box, becomes 0, which the constructor shows as empty again.
        _i.DbPort = int.TryParse(_dbPort.Text.Trim(), out var p) ? p : 0;
        _i.DbUser = _dbUser.Text.Trim();
        // Same placeholder rule as the server's secrets: only a changed box is protected and
        // stored.
        if (_dbPass.Password != "••••••••") _i.DbPassSecret = Secrets.Protect(_dbPass.Password);
        _i.Path = _path.Text.Trim();
        _i.Excludes = Form.Entries(_excl, false);
    }

    private async void ListDbs()
    {
        // Take runs first, so the listing uses the user, password, host and port now on the form.
        Take();
        // The agent asks the database itself, listing what it is allowed to
        // list, which is all it needs for this.
        if (_server.HostKey == "") { Say("Use Test connection on the server first.", null); return; }
        Say("Asking the server…", Kit.Dim);
        var item = _i;
        var server = _server;
        try
        {
            var r = await Task.Run(() =>
            {
                using var conn = Ssh.Connect(server, false);
                // The agent is sent list-dbs with mysql or pg, plus connection settings built from
                // the item by Runner.
                return conn.Agent(new[] { "list-dbs", item.Kind == ItemKind.MySql ? "mysql" : "pg" },
                    item.Kind == ItemKind.MySql ? Runner.MyCnf(item) : Runner.PgConn(item));
            });
            if (!r.Ok) { Say(r.Why, null); return; }
            // Blank lines and the systems' own databases, such as mysql, sys and postgres, are
            // dropped.
            var dbs = r.Out.Split('\n').Select(x => x.Trim())
                .Where(x => x != "" && x is not ("information_schema" or "performance_schema" or "sys" or "mysql" or "postgres"))
                .ToList();
            _dbList.Children.Clear();
            var wrap = new WrapPanel();
            // Each found name becomes a button that copies it into the Database box.
            foreach (var db in dbs) wrap.Children.Add(Kit.Ghost(db, () => _db.Text = db));
            _dbList.Children.Add(dbs.Count > 0 ? wrap : Form.Hint("No databases of your own were found."));
            Say("", null);
        }
        catch (Exception ex) { Say(ex.Message, null); }
    }

    private void Ok()
    {
        Take();
        // A folder path must start with / and be more than slashes, so / and /// are refused while
        // /var/www passes.
        if (_i.Kind == ItemKind.Folder)
        {
            if (!_i.Path.StartsWith('/')) { Say("Enter the folder's full path, starting with /.", null); return; }
            if (_i.Path.TrimEnd('/') == "") { Say("The whole disk cannot be packed; choose folders.", null); return; }
        }
        else
        {
            if (_i.Database == "") { Say("Enter the database's name.", null); return; }
            // Database and user names containing a line break are refused.
            if (_i.Database.Contains('\n') || _i.DbUser.Contains('\n')) { Say("Names cannot contain line breaks.", null); return; }
        }
        Saved = true;
        Close();
    }
}

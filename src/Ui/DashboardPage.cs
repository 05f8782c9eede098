/*
 * Shows a first-run setup card, a disk warning card, four summary tiles, an action row and one
 * ServerCard per server, all read from App.Engine. Shown discards the cards and the slow timer,
 * then calls Tick, which runs again on each later tick. Tick rebuilds the card list only when it
 * no longer matches the servers, and refreshes every card each time. It recomputes the tiles and
 * the disk warning at most every five seconds. The setup and add-server dialogs are modal, so
 * Shown runs after they close and rebuilds the page from the engine's new state.
 */
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;

namespace Lifeboat.Ui;

public sealed class DashboardPage : PageBase
{
    public override string Title => "Dashboard";

    private readonly Stat _servers = new("Servers", 24);
    private readonly Stat _fresh = new("Backed up in time", 24);
    private readonly Stat _used = new("Last backups take", 24);
    private readonly Stat _free = new("Free in the backup folder", 24);

    private readonly Border _setup;
    private readonly StackPanel _cards = new();
    private readonly Dictionary<string, ServerCard> _byId = new();

    private readonly TextBlock _disk = Kit.T("", 13, italic: true);
    private readonly Border _diskWrap;
    private readonly TextBlock _said = Kit.T("", 12.5, Kit.Dim, italic: true);
    private readonly Button _all;
    private readonly Button _add;

    public DashboardPage()
    {
        // First run: nothing works until the backup folder and the key passphrase exist, so say
        // that plainly and put the open button where the next action is.
        var go = new Button { Content = "Set up Lifeboat…", HorizontalAlignment = HorizontalAlignment.Left };
        // ShowDialog blocks until setup closes, so Shown then hides the setup card and can add the
        // empty-list hint.
        go.Click += (_, _) =>
        {
            var w = new SetupWindow(Window.GetWindow(this));
            w.ShowDialog();
            Shown();
        };
        _setup = Kit.Card(Kit.Stack(12, Kit.T("Welcome to Lifeboat", 18, bold: true),
            Kit.T("Lifeboat pulls backups of your Linux servers (databases and folders) down to this PC over SSH, "
                + "checks each one, and keeps it encrypted. First choose where the backups go and the passphrase that locks them.",
                13, Kit.Dim, italic: true), go), 22);

        _diskWrap = Kit.Card(_disk, 16);
        _diskWrap.BorderBrush = Kit.Watch;

        _all = Kit.Ghost("Back up all now", () => Say(App.RunAll()));
        _add = Kit.Ghost("Add a server…", () =>
        {
            ServersPage.Edit(Window.GetWindow(this), null);
            Shown();
        });

        Content = Kit.Stack(14, _setup, _diskWrap,
            Kit.Tiles(_servers, _fresh, _used, _free),
            Kit.Bar(Form.Row(_add), _all, _said),
            _cards);
    }

    private void Say(string text) => _said.Text = text;

    public override void Shown()
    {
        _byId.Clear();
        _cards.Children.Clear();
        // Resetting to zero opens the five-second gate in Tick, so the tiles fill on this call
        // instead of up to five seconds later.
        _lastSlow = 0;
        Tick();
    }

    private long _lastSlow;

    public override void Tick()
    {
        var engine = App.Engine;
        _setup.Visibility = engine.Ready ? Visibility.Collapsed : Visibility.Visible;
        _all.IsEnabled = _add.IsEnabled = !App.ReadOnly;

        var servers = engine.Servers();
        // A card is kept for as long as its server is listed (rebuilt when the list changes, and
        // while the area is empty, so the empty hint appears once setup is done).
        if (servers.Count != _byId.Count || servers.Any(s => !_byId.ContainsKey(s.Id)) || _cards.Children.Count == 0)
        {
            _byId.Clear();
            _cards.Children.Clear();
            foreach (var s in servers)
            {
                var card = new ServerCard(s.Id);
                _byId[s.Id] = card;
                card.Margin = new Thickness(0, 0, 0, 12);
                _cards.Children.Add(card);
            }
            // Before setup is ready no hint is added, so the area stays empty and the rebuild test
            // fires on every tick. Once Ready turns true the hint becomes the single child, and
            // that stops further rebuilds while there are still no servers.
            if (servers.Count == 0 && engine.Ready)
            {
                _cards.Children.Add(Kit.Card(Kit.T(
                    "No servers yet. Add one: Lifeboat needs its address, a user name and a key or password.",
                    13, Kit.Dim, italic: true), 16));
            }
        }
        foreach (var card in _byId.Values) card.Refresh();

        if (Environment.TickCount64 - _lastSlow < 5000) return;
        _lastSlow = Environment.TickCount64;

        // The slow numbers: where things stand, at most every five seconds.
        var statuses = servers.Select(s => (s, st: engine.Status(s))).ToList();
        // A server counts as active only if it is enabled and has at least one enabled item. It
        // counts as fresh if it also has a last good backup that is not overdue. With 5 servers, 3
        // active and 2 fresh, the tiles read 5 with "2 switched off", and "2 of 3" in the bad
        // colour.
        int active = statuses.Count(x => x.s.Enabled && x.s.Items.Any(i => i.Enabled));
        int fresh = statuses.Count(x => x.s.Enabled && x.s.Items.Any(i => i.Enabled)
                                        && x.st.LastGood != null && !x.st.Overdue);
        _servers.Set(servers.Count.ToString(), servers.Count == active ? null : $"{servers.Count - active} switched off");
        // The tile uses the bad colour when any active server lacks a fresh backup and the good
        // colour when all have one. It shows a dash with no colour when nothing is active.
        _fresh.Set(active == 0 ? "–" : $"{fresh} of {active}",
            $"good backup in the last {engine.Settings.OverdueHours} h",
            active > 0 && fresh < active ? Kit.Bad : active > 0 ? Kit.Good : null);

        // Only each server's last good backup is summed, so this is one round. Servers without a
        // good backup add 0, and a total of 0 shows a dash.
        long used = statuses.Sum(x => x.st.LastGood?.Bytes ?? 0);
        _used.Set(used > 0 ? Fmt.Size(used) : "–", "one round of all servers, encrypted");

        // -1 means no backup folder is chosen, and any negative value shows a dash.
        long freeBytes = engine.Settings.BackupRoot == "" ? -1 : Disk.Free(engine.Settings.BackupRoot);
        _free.Set(freeBytes < 0 ? "–" : Fmt.Size(freeBytes), engine.Settings.BackupRoot == "" ? null : engine.Settings.BackupRoot);

        string warn = engine.DiskWarning();
        _disk.Text = warn;
        // The warning card appears only when there is warning text and setup is done.
        _diskWrap.Visibility = warn != "" && engine.Ready ? Visibility.Visible : Visibility.Collapsed;
    }
}

/*
 * Lists every server as a card showing its address, items, schedule and retention, with a Settings
 * button. Tick rebuilds the list only when a signature of all servers changes. Clearing the
 * signature, as Shown and both dialog handlers do, forces the next Tick to rebuild. The static
 * Edit opens the modal server window, and the dashboard uses it as well.
 */
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>The list of servers, each with a settings button. New server and edit live in
/// ServerWindow; this is just the overview, refreshed from the engine.</summary>
public sealed class ServersPage : PageBase
{
    public override string Title => "Servers";

    private readonly StackPanel _list = new();
    private string _sig = "";

    public ServersPage()
    {
        var add = new Button { Content = "Add a server…", HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) =>
        {
            Edit(Window.GetWindow(this), null);
            // Clearing the signature forces a redraw right after the modal dialog closes.
            _sig = "";
            Tick();
        };
        // Read-only mode is checked once each time the page loads, not on every tick.
        Loaded += (_, _) => add.IsEnabled = !App.ReadOnly;

        Content = Kit.Stack(14, add,
            Form.Hint("Any Linux server you can reach with SSH: AWS, DigitalOcean, Hetzner, Hostinger, a box in the office. "
                      + "Lifeboat needs the address, a user name and a key or password, then what to back up."),
            _list);
    }

    /// <summary>Open a server's settings (or add one when <paramref name="s"/> is null).</summary>
    public static void Edit(Window owner, Server? s)
    {
        // A first server before any setup: run the setup first, then add the server.
        if (!App.Engine.Ready && s == null)
        {
            var setup = new SetupWindow(owner);
            setup.ShowDialog();
            // If setup is cancelled, no server window opens; editing an existing server skips
            // setup altogether.
            if (!setup.Done) return;
        }
        new ServerWindow(owner, s).ShowDialog();
    }

    public override void Shown()
    {
        _sig = "";
        Tick();
    }

    public override void Tick()
    {
        var servers = App.Engine.Servers();
        // A cheap signature so the list isn't rebuilt on every tick.
        string sig = string.Join("|", servers.Select(s => System.Text.Json.JsonSerializer.Serialize(s).GetHashCode()));
        if (sig == _sig) return;
        _sig = sig;

        _list.Children.Clear();
        foreach (var s in servers)
        {
            var edit = Kit.Ghost("Settings", () =>
            {
                Edit(Window.GetWindow(this), App.Engine.Find(s.Id));
                _sig = "";
                Tick();
            });
            edit.VerticalAlignment = VerticalAlignment.Top;
            var head = new DockPanel();
            DockPanel.SetDock(edit, Dock.Right);
            head.Children.Add(edit);
            string started = s.Schedule.On
                ? $"{DaysText(s.Schedule.Days)}, starting between {s.Schedule.Start / 60:00}:{s.Schedule.Start % 60:00} and {s.Schedule.End / 60:00}:{s.Schedule.End % 60:00}"
                : "only when asked";
            head.Children.Add(Kit.Stack(4,
                Kit.T(s.Name + (s.Enabled ? "" : "  (switched off)"), 15, bold: true),
                Kit.T($"{s.User}@{s.Host}:{s.Port}  ·  {(s.Mode == AccessMode.Agent ? "backup-only key" : "full account")}  ·  {(s.HostKey == "" ? "identity not confirmed" : "identity confirmed")}", 12, Kit.Dim),
                Kit.T(s.Items.Count == 0 ? "Nothing chosen to back up" : string.Join("   ·   ", s.Items.Select(i => i.Label + (i.Enabled ? "" : " (off)"))), 12.5, italic: true),
                Kit.T($"Backs up {started}; keeps {s.Keep.Daily} daily, {s.Keep.Weekly} weekly, {s.Keep.Monthly} monthly", 12, Kit.Dim, italic: true)));
            var card = Kit.Card(head, 16);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }
        if (servers.Count == 0)
            _list.Children.Add(Form.Hint("No servers yet."));
    }

    public static string DaysText(int days)
    {
        // Bits 0 to 6 stand for Sunday to Saturday, and all seven set reads "every day". Any other
        // set is listed Monday first and Sunday last, so 65 (bits 0 and 6) reads "on Sat, Sun".
        if ((days & 127) == 127) return "every day";
        if (days == 62) return "on weekdays"; // Mon..Fri = bits 1..5
        string[] names = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        return "on " + string.Join(", ", new[] { 1, 2, 3, 4, 5, 6, 0 }.Where(d => (days & (1 << d)) != 0).Select(d => names[d]));
    }
}

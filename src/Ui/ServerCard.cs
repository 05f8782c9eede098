/*
 * Draws one server as a card that is built once for its id and then updated in place by Refresh,
 * which runs on every dashboard tick. Refresh looks the server up in App.Engine by id. While that
 * server is running, Refresh redraws the phase text and progress bar on every call. The status
 * texts and the dot are redrawn on every call during a run and at most every two seconds
 * otherwise. The one run button also stops and cancels: Toggle checks whether this server is
 * running or queued, and either stops it or starts a run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>
/// One server on the dashboard: name, what the last good backup was, when the next one happens,
/// and a button to run it now. Refreshed from the engine's own state rather than rebuilt each tick,
/// so the progress numbers move smoothly while a backup runs.
/// </summary>
public sealed class ServerCard : Border
{
    private readonly string _id;
    private readonly TextBlock _name = Kit.T("", 16, bold: true);
    private readonly TextBlock _host = Kit.T("", 12, Kit.Dim);
    private readonly TextBlock _good = Kit.T("", 13.5, bold: true);
    private readonly TextBlock _goodSub = Kit.T("", 12, Kit.Dim, italic: true);
    private readonly TextBlock _last = Kit.T("", 12.5, Kit.Dim, italic: true);
    private readonly TextBlock _next = Kit.T("", 12, Kit.Dim);
    private readonly TextBlock _phase = Kit.T("", 12, Kit.Dim);
    private readonly Ellipse _dot = Kit.Dot(Kit.Grey, 12);
    private readonly Bar _bar = new(6);
    private readonly Button _run;
    private readonly StackPanel _running;
    /// <summary>
    /// Holds the tick count of the last full redraw; starting at 0 makes the first Refresh do
    /// everything.
    /// </summary>
    private long _slow;

    public ServerCard(string id)
    {
        _id = id;
        _run = Kit.Ghost("Back up now", Toggle);
        var history = Kit.Ghost("History", () =>
            ((MainWindow)Window.GetWindow(this)).OpenHistory(_id));
        var settings = Kit.Ghost("Settings", () => ServersPage.Edit(Window.GetWindow(this), App.Engine.Find(_id)));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        buttons.Children.Add(_run);
        buttons.Children.Add(history);
        buttons.Children.Add(settings);

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        _dot.Margin = new Thickness(0, 0, 10, 0);
        head.Children.Add(_dot);
        head.Children.Add(_name);
        _host.Margin = new Thickness(12, 4, 0, 0);
        head.Children.Add(_host);

        _running = Kit.Stack(6, _phase, _bar);

        var top = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(buttons);
        top.Children.Add(head);

        var left = Kit.Stack(4, _good, _goodSub);
        var right = Kit.Stack(4, _last, _next);

        Child = Kit.Stack(12, top, Kit.Row(18, new[] { 1d, 1d }, left, right), _running);
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(18, 16, 18, 16);
    }

    private void Toggle()
    {
        var e = App.Engine;
        // Clicking a running or waiting server cancels it instead of starting another run, which
        // matches the Stop and cancel labels Refresh puts on the button.
        if (e.CurrentServer == _id || e.IsQueued(_id))
        {
            e.Stop(_id);
            return;
        }
        var result = e.RunNow(_id, "by hand");
        // "ok", "busy" and "queued" count as accepted; any other result string is shown to the
        // user in a dialog.
        if (result is not ("ok" or "busy" or "queued"))
            Dlg.Tell(Window.GetWindow(this), "Lifeboat", result);
    }

    public void Refresh()
    {
        var e = App.Engine;
        var s = e.Find(_id);
        // If the server is no longer found, the card keeps its old text until the dashboard
        // rebuilds its list.
        if (s == null) return;
        bool running = e.CurrentServer == _id;
        bool queued = e.IsQueued(_id);

        _name.Text = s.Name;
        // The port is shown only when it is not 22, so port 2222 reads user@host:2222 and port 22
        // reads user@host.
        _host.Text = $"{s.User}@{s.Host}{(s.Port != 22 ? ":" + s.Port : "")}  ·  "
                     + (s.Mode == AccessMode.Agent ? "backup-only key" : "full account");
        _run.Content = running ? "Stop" : queued ? "Waiting… (cancel)" : "Back up now";
        _run.IsEnabled = !App.ReadOnly && e.Ready;

        _running.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running)
        {
            // The progress numbers move on every tick.
            var p = e.Progress;
            // Each 64-bit counter is read with Interlocked so it comes back whole even if another
            // thread writes it. For example, done 250 and total 1000 fills the bar to 0.25. A
            // total of 0 leaves the bar empty and drops the size text.
            long done = Interlocked.Read(ref p.Done), total = Interlocked.Read(ref p.Total);
            _phase.Text = $"{p.Phase} {(p.Item != "" ? "· " + p.Item : "")}  ({p.Index} of {p.Count})"
                          + (total > 0 ? "  ·  " + Fmt.Size(done) + " of " + Fmt.Size(total) : "");
            _bar.Set(total > 0 ? (double)done / total : 0);
        }

        // The rest only changes at the end of a round (or with a config edit), so do it on the
        // quick cadence too but skip it when nothing is running and it was just done.
        if (Environment.TickCount64 - _slow < 2000 && !running) return;
        _slow = Environment.TickCount64;

        var st = e.Status(s);
        bool active = s.Enabled && s.Items.Any(i => i.Enabled);
        var good = st.LastGood;
        if (good != null)
        {
            _good.Text = "Last good backup " + Fmt.Ago(good.Started);
            _good.Foreground = st.Overdue ? Kit.Bad : Kit.Good;
            _goodSub.Text = $"{Fmt.When(good.Started)}  ·  {Fmt.Count(good.ItemsOk, "item")}, {Fmt.Size(good.Bytes)} encrypted"
                            + (st.Overdue ? $"  ·  older than {e.Settings.OverdueHours} hours" : "");
        }
        else
        {
            _good.Text = "No good backup yet";
            // Without a good backup, the heading uses the bad colour if overdue and the watch
            // colour otherwise. The hint asks for identity confirmation before asking for items,
            // and is blank once both exist.
            _good.Foreground = st.Overdue ? Kit.Bad : Kit.Watch;
            _goodSub.Text = s.HostKey == ""
                ? "Open Settings and use Test connection to confirm the server's identity."
                : s.Items.Count == 0 ? "Choose what to back up in Settings." : "";
        }
        // Colours are tested in this order: running, switched off, overdue, no good backup yet,
        // then good.
        _dot.Fill = running ? Kit.Accent : !active ? Kit.Grey : st.Overdue ? Kit.Bad : st.LastGood == null ? Kit.Watch : Kit.Good;

        var last = st.LastRun;
        // The extra line appears only when the latest run is not the last good one, so a failed or
        // partial run after a good backup shows in red. When both are the same run, the line is
        // blank.
        if (last != null && last.Id != st.LastGood?.Id)
        {
            _last.Text = $"Last run {Fmt.Ago(last.Started)}: {last.Result}. {last.Message}";
            _last.Foreground = last.Result is "failed" or "partial" ? Kit.Bad : Kit.Dim;
        }
        else _last.Text = st.LastRun == null ? "Never run." : "";

        // If a schedule is on but the engine gives no next time, the line is left blank.
        _next.Text = !active ? "Switched off"
            : s.Schedule.On ? (st.Next is DateTime next ? $"Next backup {next:ddd d MMM, HH:mm}" : "")
            : "No schedule: backs up only when asked";
    }
}

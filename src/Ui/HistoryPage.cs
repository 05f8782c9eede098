/*
 * Shows past backup runs, newest first, with a server picker that includes an "all" choice, a list
 * of up to 500 runs and a detail card above the list. Tick refreshes the picker and redraws the
 * rows only when a signature of the current runs changes. Shown and a picker change reset that
 * signature to 0, so the next Refresh always redraws. Picking a row loads that run's items into
 * the card, and closing the card clears both the card and the list selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>
/// A list of every backup Lifeboat has run, newest first, for one server or all of them, and
/// what each run did to each item. No deleting from here.
/// </summary>
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";

    /// <summary>
    /// Signature of the rows last drawn. Refresh never produces 0, because an empty list gives 1,
    /// so setting it to 0 forces a redraw.
    /// </summary>
    private long _sig;
    private readonly ServerPicker _picker = new(includeAll: true);
    private readonly Lines _lines = new(520,
        ("Started", 1.5, false), ("Server", 1.2, false), ("By", 0.8, false),
        ("Result", 0.8, false), ("Size", 0.7, true), ("Took", 0.7, true), ("Message", 3, false));
    private readonly ContentControl _detail = new();

    public HistoryPage()
    {
        // Resetting the signature means the new server's runs are drawn even if their signature
        // equals the previous server's.
        _picker.Changed += () => { _sig = 0; Refresh(); };
        _lines.Picked += o => { if (o is RunRecord r) ShowRun(r); };
        Content = Kit.Stack(14, _picker, _detail, Kit.Card(_lines, 16));
    }

    public void Choose(string serverId) => _picker.Choose(serverId);

    public override void Shown()
    {
        _sig = 0;
        _detail.Content = null;
        Tick();
    }

    public override void Tick()
    {
        _picker.Refresh();
        Refresh();
    }

    private void Refresh()
    {
        // An empty selection stands for all servers and is passed as null.
        var runs = App.Data.Runs(_picker.Selected == "" ? null : _picker.Selected, 500);
        // For example, a newest run with Id 7 and Ended 1000 in a list of 3 gives 217 + 1000 + 3
        // plus the result's hash. A new run, a run that ends, or a changed result on the newest
        // run therefore changes it.
        long sig = runs.Count == 0 ? 1 : runs[0].Id * 31 + runs[0].Ended + runs.Count + runs[0].Result.GetHashCode();
        if (sig == _sig)
            return;
        _sig = sig;
        // Size and Took stay blank for zero bytes or a run without a later end time. Only column 3
        // is coloured by result, and any unknown result gets the accent colour.
        _lines.Set(runs, r => new[]
        {
            Fmt.When(r.Started), r.ServerName, r.Trigger,
            r.Removed ? r.Result + " (removed)" : r.Result,
            r.Bytes > 0 ? Fmt.Size(r.Bytes) : "",
            r.Ended > r.Started ? Fmt.Span(r.Ended - r.Started) : "",
            r.Message
        }, (r, c) => c switch
        {
            3 => r.Result switch { "ok" => Kit.Good, "warning" or "partial" or "cancelled" => Kit.Watch, "failed" => Kit.Bad, _ => Kit.Accent },
            _ => c == 0 ? Kit.Fg : Kit.Dim
        }, "No backups have run yet.");
    }

    private void ShowRun(RunRecord r)
    {
        // In the Result column, "ok" is good, "warning" is watch and every other value is bad.
        // Items that passed show their checks, plus the message for warnings, and items that did
        // not pass show only the message.
        var items = App.Data.RunItems(r.Id);
        var table = new Table(("Item", 1.6, false), ("Result", 0.7, false), ("Made on the server", 0.9, true),
            ("Kept", 0.8, true), ("Checks / message", 3.2, false));
        table.SetRows(items.Select(i => new[]
        {
            i.Label, i.Result,
            i.Size > 0 ? Fmt.Size(i.Size) : "",
            i.EncryptedSize > 0 ? Fmt.Size(i.EncryptedSize) : "",
            i.Ok ? i.Checks + (i.Result == "warning" ? ". " + i.Message : "") : i.Message
        }).ToList(), (row, c) => c == 1
            ? items[row].Result == "ok" ? Kit.Good : items[row].Result == "warning" ? Kit.Watch : Kit.Bad
            : c == 0 ? Kit.Fg : Kit.Dim, "This run did not get as far as any item.");
        var open = Kit.Ghost("Open its folder", () => App.Reveal(r.Folder));
        open.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // The button is disabled when the run has no folder or the folder no longer exists.
        open.IsEnabled = r.Folder != "" && System.IO.Directory.Exists(r.Folder);
        // The card's close action also clears the list selection, so the same run can be picked
        // again.
        var detail = Kit.Detail(r.ServerName + "  ·  " + Fmt.When(r.Started), () => { _detail.Content = null; _lines.ClearSelection(); },
            Kit.Facts(new[] { "Result", r.Result + (r.Removed ? " (later removed by the retention rule)" : "") },
                new[] { "Started by", r.Trigger },
                new[] { "Took", r.Ended > r.Started ? Fmt.Span(r.Ended - r.Started) : "" },
                new[] { "Kept", r.Bytes > 0 ? Fmt.Size(r.Bytes) + " encrypted" : "" },
                new[] { "Folder", r.Folder },
                new[] { "Message", r.Message }),
            table, open);
        _detail.Content = detail;
        Kit.Reveal(detail);
    }
}

/*
 * Shows the licence status and runs the licence and update actions, each through Licensing.Client,
 * writing any returned status back with Licensing.Set. Render rebuilds the status card from
 * Licensing.Status when the page is built, on every Shown, and whenever Licensing.Changed fires.
 * Every button action goes through Busy, so only one runs at a time, and an exception becomes a
 * log entry plus a red note. The available update is kept in Licensing.PendingUpdate, not on the
 * page, so the install button comes back on a later visit through ShowPendingUpdate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Lifeboat.Core;
using Mint.Client;

namespace Lifeboat.Ui;

/// <summary>Licence status, entering a licence key, buying one, and updates.</summary>
public sealed class LicencePage : PageBase
{
  private readonly TextBlock _state, _message, _detail, _note, _updateText;
  private readonly TextBox _key;
  private readonly Button _activate, _buy, _check, _deactivate, _manage, _updateCheck, _install;
  private readonly StackPanel _keyPanel, _ownerPanel;
  /// <summary>
  /// Busy checks and sets this before its first await, so a second click that arrives while an
  /// action is awaiting sees true and is dropped.
  /// </summary>
  private bool _busy;

  public override string Title => "Licence";

  public LicencePage()
  {
    _state = Kit.T("", 24);
    _message = Kit.T("", 13.5, wrap: true);
    _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    // Upper casing converts typed letters as they are entered, so the key sent to ActivateAsync is
    // already upper-case.
    _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    _activate = Btn("Activate");
    _buy = Btn("Buy a licence");
    _check = Btn("Check licence now");
    _deactivate = Btn("Deactivate this PC");
    _manage = Btn("Manage licence online");
    _updateText = Kit.T("", 13, wrap: true);
    _updateCheck = Btn("Check for updates");
    _install = Btn("Download and install");

    _key.Margin = new Thickness(0, 0, 10, 0);
    _keyPanel = Kit.Stack(12,
      Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
      Line(_key, _activate, _buy));
    _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

    _activate.Click += async (_, _) => await Activate();
    // Pressing Enter in the key box starts the same Activate as the button; Busy stops the two
    // from overlapping.
    _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Return) await Activate(); };
    _buy.Click += (_, _) => Open(Licensing.StoreUrl);
    _manage.Click += (_, _) => Open(Licensing.ManageUrl);
    _check.Click += async (_, _) => await Check();
    _deactivate.Click += async (_, _) => await Deactivate();
    _updateCheck.Click += async (_, _) => await CheckUpdate();
    _install.Click += async (_, _) => await Install();

    var offered = new Table(("", 1.0, false));
    offered.SetRows([["Lifeboat keeps backing up on this PC after the 14-day trial: every server, every schedule, retention and alerts"],
      ["One PC, one payment, no subscription"],
      ["Every version released in the following 12 months; the version you have keeps working after that"],
      ["The servers, backups and history from the trial, carried straight on"]], (_, _) => Kit.Fg, "Nothing to show yet.");

    Content = Kit.Stack(14,
      Kit.Card(Kit.Stack(8, _state, _message, _detail)),
      Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
      Kit.Titled("What a licence includes", Kit.Stack(12, offered,
        Kit.T("Lifeboat is free to try for 14 days with every feature. After that, without a licence it becomes read-only on this PC: no new backups are made, no server is contacted for backups, and nothing is deleted by the retention rule. Everything already backed up stays yours: you can always look at it, decrypt it and restore it.", 12, Kit.Faint, wrap: true))),
      Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

    // This line is replaced by ShowPendingUpdate or CheckUpdate once an update check has produced
    // a result.
    _updateText.Text = "You have version " + Licensing.Version + ".";
    _install.Visibility = System.Windows.Visibility.Collapsed;
    Licensing.Changed += Render;
    Render();
  }

  public override void Shown()
  {
    _note.Text = "";
    Render();
    ShowPendingUpdate();
  }

  private void Render()
  {
    var s = Licensing.Status;
    _state.Text = Licensing.ShortLabel(s);
    // Green only when fully licensed; a state that can still run gets the accent colour, and any
    // state that blocks backups gets the warning colour.
    _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;
    // The default arm covers every state other than Trial, Expired and Licensed, and adds the
    // read-only explanation to the status's own message.
    _message.Text = s.State switch
    {
      LicenceState.Trial => "Everything works during the trial. When it ends, Lifeboat becomes read-only until a licence key is entered: no new backups, but Restore always works.",
      LicenceState.Expired => "The trial has ended, so Lifeboat is read-only: no new backups run. Restore still works. Enter a licence key to start backing up again; your servers, backups and history are untouched.",
      LicenceState.Licensed => s.Message,
      _ => s.Message + " No backups run until this is sorted out; restoring still works, and your servers and backups are untouched.",
    };

    var bits = new List<string>();
    if (s.Licence is not null)
    {
      bits.Add($"Covers versions released until {s.Licence.UpdatesUntil:d MMM yyyy}.");
      // A null OfflineUntil means no offline deadline, which gets its own sentence instead of a
      // date.
      bits.Add(s.Licence.OfflineUntil is { } off
        ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
        : "Works without reaching the licence server indefinitely.");
    }
    if (s.LicenceFileRejected) bits.Add("A licence file on this PC was not genuine and was ignored.");
    _detail.Text = string.Join(" ", bits);
    // The detail line is hidden when there is no licence and no rejected file, so no empty gap is
    // left in the card.
    _detail.Visibility = bits.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    // The key entry and owner buttons depend on whether a licence object exists, not on State, so
    // any state that carries a licence shows the owner buttons.
    var licensed = s.Licence is not null;
    _keyPanel.Visibility = licensed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _ownerPanel.Visibility = licensed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    // Render can follow a Say, so the note's visibility is worked out again from its current text.
    // Only Shown and Say change that text.
    _note.Visibility = _note.Text == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
  }

  private void Say(string text, bool problem = false)
  {
    _note.Text = text;
    _note.Foreground = problem ? Kit.Bad : Kit.Good;
    _note.Visibility = text == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
  }

  private static void Open(string url)
  {
    // UseShellExecute is needed for a URL to open in the default handler. A failure is only
    // logged, so the page shows nothing.
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
    catch (Exception e) { Log.Write("Open link: " + e.Message); }
  }

  private async Task Busy(Func<Task> action)
  {
    if (_busy) return;
    _busy = true;
    // Any exception from the action is caught here, so an async click handler never lets one
    // escape.
    try { await action(); }
    catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
    finally { _busy = false; }
  }

  private Task Activate() => Busy(async () =>
  {
    var key = _key.Text.Trim();
    if (key == "") { Say("Enter your licence key first.", true); return; }
    // Clears the previous note before the network call, so an old message is not shown next to the
    // new result.
    Say("");
    var result = await Licensing.Client.ActivateAsync(key);
    // The key is kept after a failure, so a mistyped key can be corrected instead of retyped.
    if (result.Success) _key.Clear();
    Licensing.Set(result.Status);
    Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
  });

  private Task Check() => Busy(async () =>
  {
    // force: true asks for a fresh check. An outcome other than the three handled below leaves the
    // note as it was.
    var result = await Licensing.Client.RefreshAsync(force: true);
    Licensing.Set(result.Status);
    if (result.Outcome == CheckOutcome.Confirmed) Say("Confirmed with the licence server just now.");
    if (result.Outcome == CheckOutcome.Unreachable) Say("The licence server could not be reached, so nothing changed.", true);
    if (result.Outcome == CheckOutcome.NoLicence) Say(result.Status.Message, true);
  });

  private Task Deactivate() => Busy(async () =>
  {
    // The confirmation runs inside Busy, so no other licence action can start while the dialog is
    // open.
    if (System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
        "Deactivate this PC so the licence can be used on another one?", "Lifeboat", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK) return;
    var ok = await Licensing.Client.DeactivateAsync();
    // Reload runs before Status is read, so Set receives the status from after the deactivation
    // attempt.
    Licensing.Reload();
    Licensing.Set(Licensing.Status);
    Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
           : "The licence server could not be reached, so this PC is still activated.", !ok);
  });

  private void ShowPendingUpdate()
  {
    if (Licensing.PendingUpdate is not { } u) return;
    // Size is divided by 1048576 to give MB with one decimal, e.g. 5242880 shows as "5.0 MB".
    // TrimEnd drops the trailing line break when Notes is empty.
    _updateText.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
    _install.Visibility = System.Windows.Visibility.Visible;
  }

  private Task CheckUpdate() => Busy(async () =>
  {
    // The old pending update is cleared first, so a failed or negative check leaves no stale
    // install button.
    _install.Visibility = System.Windows.Visibility.Collapsed;
    Licensing.PendingUpdate = null;
    try
    {
      var check = await Licensing.Client.CheckForUpdateAsync();
      Licensing.PendingUpdate = check.Update;
      // An offered update takes priority; the entitlement message is only reached when no update
      // is returned.
      if (check.Update is not null) { ShowPendingUpdate(); return; }
      if (!check.Entitled)
        _updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
      else _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
    }
    catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
    catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
  });

  private Task Install() => Busy(async () =>
  {
    // With no pending update the click does nothing, so the button only acts after a successful
    // check.
    if (Licensing.PendingUpdate is not { } u) return;
    try
    {
      // Progress<T> reports on the thread that created it, so the UI text can be set directly; a
      // value of 0.42 shows as "42%".
      var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {u.Version}… {p * 100:0}%");
      var file = await Licensing.Client.DownloadUpdateAsync(u, progress);
      _updateText.Text = "Verified. Installing…";
      Licensing.Client.LaunchInstaller(file, u, "/SILENT /SUPPRESSMSGBOXES /NORESTART", relaunch: false);
      // The app quits right after starting the installer; relaunch: false is passed, so the
      // installer is not asked to restart it.
      App.QuitForUpdate();
    }
    catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
    catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
    catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
  });

  private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

  /// <summary>
  /// Centres each child vertically, so the text box and the buttons in one row line up.
  /// </summary>
  private static StackPanel Line(params UIElement[] kids)
  {
    var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    foreach (var k in kids)
    {
      if (k is FrameworkElement f) f.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      p.Children.Add(k);
    }
    return p;
  }
}

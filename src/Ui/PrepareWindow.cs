using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>Sets up a third access kind on a server: one that can back up but nothing else.</summary>
/// <remarks>Everything here is explicit and reversible. Lifeboat generates a fresh key (held encrypted the
/// same way every other secret is), shows the exact commands, and - only when the user asks - runs them over
/// the connection that is already in use. The key is then tested before it is relied on. A full account stays
/// saved until the user presses "Use": if the restricted key turns out not to work, nothing has been lost.</remarks>
public sealed class PrepareWindow : Dlg
{
  private readonly Server _s;
  private readonly TextBox _cmds = Kit.Raw("");
  private readonly TextBox _allow;
  private readonly TextBlock _state = Kit.T("", 12.5, Kit.Dim, wrap: true);
  private readonly Button _run, _test, _use;
  private string _priv = "";
  private string _pub = "";
  private bool _tested;

  public bool Switched { get; private set; }

  public PrepareWindow(Window owner, Server s) : base("Prepare " + s.Name, 860, owner)
  {
    _s = s;
    (_priv, _pub) = KeyGen.Ed25519("lifeboat@" + Environment.MachineName);
    _allow = Form.Area(800, 70, s.Items.Where(i => i.Kind == ItemKind.Folder).Select(i => i.Path));
    _allow.Width = double.NaN;
    _allow.HorizontalAlignment = HorizontalAlignment.Stretch;
    _allow.TextChanged += (_, _) => Fill();
    _cmds.MaxHeight = 260;
    var dbPass = Prepare.NewPassword();

    Add(
      Kit.T("A backup-only key can make and download backups and nothing else: the server runs Lifeboat's small agent "
        + "script for it, whatever is asked. Even if this PC were stolen, the key could not be used to log in, change "
        + "files or read files outside the folders listed below.", 13, wrap: true),
      Kit.T("Lifeboat has made a new key for this. These commands install the agent and let the key in. Read them, then "
        + "copy them into a terminal on the server yourself, or press the button to have Lifeboat run them over the "
        + "current connection. Nothing is changed on the server until you do one of those.", 12.5, Kit.Dim, wrap: true),
      Field("Folders the key may pack (one per line; leave empty to allow any folder the account can read)", _allow),
      _cmds,
      Form.Row(Kit.Ghost("Copy the commands", () => { Kit.Copy(_cmds.Text); Say("Copied.", Kit.Good); })),
      Kit.Titled("Optional: read-only database logins", Kit.Stack(8,
        Form.Hint("To keep database passwords with full rights off this PC, make logins that can only read, and use them "
          + "for this server's databases. Run in the database as an administrator:"),
        Kit.Raw("-- MySQL / MariaDB\n" + Prepare.MySqlUser(dbPass) + "\n-- PostgreSQL 14 or later\n" + Prepare.PostgresUser(dbPass)))),
      _state);

    Btn("Close", Close);
    _run = Btn("Run these on the server now…", RunOnServer);
    _test = Btn("Test the backup-only key", TestKey);
    _use = Btn("Use the backup-only key", Use, primary: true);
    _use.IsEnabled = false;
    Fill();
    // Running again keeps older agent keys, because lines are only ever added to authorized_keys.
    if (s.Mode == AccessMode.Agent) _state.Text = "This server already uses a backup-only key. Running these commands again installs the newest agent and adds this new key; the old key keeps working until you remove its line from ~/.ssh/authorized_keys.";
  }

  /// <summary>
  /// Rebuilt on every edit of the folder list so the shown commands always match it; an empty list
  /// allows any folder the account can read.
  /// </summary>
  private void Fill() => _cmds.Text = Prepare.AgentCommands(_pub, Form.Entries(_allow, false));

  private async void RunOnServer()
  {
    // An agent-mode connection only runs the agent, so it could not apply these commands.
    if (_s.Mode == AccessMode.Agent) { Say("The current connection uses the backup-only key, which cannot change the server. Copy the commands into a terminal on the server instead."); return; }
    if (!Confirm(this, "Change the server", $"Lifeboat will sign in to {_s.Host} as {_s.User} and run exactly the commands shown. They:\n\n"
      + "• make the folder ~/.lifeboat and put the agent script in it\n"
      + (Form.Entries(_allow, false).Count > 0 ? "• write the list of allowed folders to ~/.lifeboat/allow\n" : "")
      + "• add one line for the new key to ~/.ssh/authorized_keys (your other keys stay as they are)\n\n"
      + "Nothing else on the server is changed. Go ahead?", "Run them")) return;
    _run.IsEnabled = false;
    Say("Running…", Kit.Dim);
    // The text is captured before the background task starts, so edits to the folder list during
    // the run do not change what is sent.
    var script = _cmds.Text;
    try
    {
      // The script is piped to "sh -s" on stdin rather than passed as a command line, so its
      // quoting and line breaks reach the server unchanged. acceptAny: false means only the
      // server's confirmed identity is let in.
      var r = await Task.Run(() => { using var c = Ssh.Connect(_s, acceptAny: false, timeoutSeconds: 20); return c.Run("sh -s", script, null, null, default, timeoutSeconds: 120); });
      if (!r.Ok) { Say("The commands did not finish: " + r.Why); _run.IsEnabled = true; return; }
      Say("Done. Now test the backup-only key.", Kit.Good);
    }
    catch (Exception ex) { Say(ex.Message); _run.IsEnabled = true; }
  }

  private async void TestKey()
  {
    Say("Testing…", Kit.Dim);
    // A JSON round trip gives an independent copy, so the trial settings never touch the saved
    // server until Use.
    var trial = JsonSerializer.Deserialize<Server>(JsonSerializer.Serialize(_s))!;
    trial.Auth = AuthKind.Key;
    trial.Mode = AccessMode.Agent;
    trial.KeySecret = Secrets.Protect(_priv);
    trial.KeyPassSecret = "";
    try
    {
      var (hello, probe) = await Task.Run(() =>
      {
        using var c = Ssh.Connect(trial, acceptAny: false, timeoutSeconds: 20);
        // The probe must fail for the test to pass: a key that can run "id" is not restricted.
        return (c.Agent(["hello"]), c.Run("id", null, null, null, default, timeoutSeconds: 30)); //"id" is not something the agent will run, so it is the test that refusal works
      });
      // Both conditions are required: the agent must answer in agent mode and the plain command
      // must be refused.
      _tested = hello.Out.Contains("mode agent") && !probe.Ok;
      if (_tested) Say("The backup-only key works, and it is refused anything else (it could not run \"id\").", Kit.Good);
      else if (hello.Out.Contains("mode shell")) Say("That key signs in as a full account: the restriction is not in place. Check its line in ~/.ssh/authorized_keys.");
      else Say("The key does not reach the agent yet: " + hello.Why);
    }
    catch (Exception e) { Say("The key does not work yet: " + e.Message); _tested = false; }
    // Use stays disabled until a test in this window has passed; a later failed test disables it
    // again.
    _use.IsEnabled = _tested;
  }

  private void Use()
  {
    // Guards against the button being reached without a passing test.
    if (!_tested) return;
    if (!Confirm(this, "Switch to the backup-only key", $"From now on Lifeboat signs in to {_s.Name} with the backup-only key, and forgets the full account's "
      + (_s.Auth == AuthKind.Password ? "password" : "key") + ". Guided restores need a full account, so you will enter one again if you ever restore through Lifeboat.\n\nSwitch?", "Switch")) return;
    _s.Auth = AuthKind.Key;
    _s.Mode = AccessMode.Agent;
    _s.KeySecret = Secrets.Protect(_priv);
    _s.KeyPassSecret = "";
    // The full account's password is dropped only here, after the restricted key has been proven,
    // so a failed setup leaves the working login in place.
    _s.PasswordSecret = "";
    // The private key is kept only in its protected form from here on.
    _priv = "";
    Switched = true;
    Close();
  }
}

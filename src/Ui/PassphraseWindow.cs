/*
 * Collects a new keyring passphrase in two password boxes and accepts it only when the first has
 * at least 10 characters and both match. Value is set only on that path, so after Cancel it is
 * never assigned.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace Lifeboat.Ui;

/// <summary>Asks for a new keyring passphrase, twice.</summary>
public sealed class PassphraseWindow : Dlg
{
    public string Value { get; private set; }

    private readonly PasswordBox _a = Secret();
    private readonly PasswordBox _b = Secret();

    public PassphraseWindow(Window? owner) : base("New passphrase", 520, owner)
    {
        Add(Field("New passphrase", _a, "At least 10 characters."),
            Field("Again", _b));
        Btn("Cancel", Close);
        Btn("Change it", () =>
        {
            // Only the first box is length-checked; the equality test on the next line makes the
            // second box meet the same minimum.
            if (_a.Password.Length < 10)
            { Say("At least 10 characters."); return; }
            if (_a.Password != _b.Password) { Say("The two are not the same."); return; }
            Value = _a.Password;
            Close();
        }, primary: true);
    }
}

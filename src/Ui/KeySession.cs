using System.Security.Cryptography;
using System.Windows;
using Lifeboat.Core;

namespace Lifeboat.Ui;

/// <summary>
/// Keeps an unlocked keyring key while it is being used, so each step does not ask for the passphrase
/// again. It is held for 10 minutes after its last use and in memory only, never on disk; once that
/// runs out, the next use asks again.
/// </summary>
public static class KeySession
{
    private static byte[]? _key;
    private static string _id = "";
    private static long _until;

    public static byte[]? Get(Window? owner, Keyring k)
    {
        // A cached key is reused only for the same keyring id and before its deadline. Each reuse
        // pushes the deadline 10 minutes past now.
        if (_key != null && _id == k.Id && Environment.TickCount64 < _until)
        { _until = Environment.TickCount64 + 10 * Fmt.Min; return _key; }
        // Any other key, or an expired one, is wiped before asking again, so at most one unlocked
        // key is kept.
        Forget();
        var p = UnlockWindow.Ask(owner, k, "Enter the passphrase for keyring " + k.Id[..8] + " to open the backups. Lifeboat keeps it open for 10 minutes, in memory only.");
        if (p == null) return null;
        _key = p; _id = k.Id; _until = Environment.TickCount64 + 10 * Fmt.Min;
        return p;
    }

    public static void Forget()
    {
        // The shared array is zeroed in place, so any caller still holding a reference from Get
        // now sees zeros.
        if (_key != null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }
}

/*
 * Seals passwords with Windows DPAPI for the current account and keeps them as text: "dpapi:"
 * followed by Base64. Reveal undoes Protect, and only this account can unseal them.
 */
namespace Lifeboat.Core;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Passwords Lifeboat keeps, held by Windows sealed to this account so that they can
/// be used unattended.
/// </summary>
public static class Secrets
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lifeboat secrets v1");

    public static string Protect(string plain)
    {
        // An empty password stays empty, so Has only has to test for a non-empty stored value.
        if (plain == "") return "";
        var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return "dpapi:" + Convert.ToBase64String(sealed_);
    }

    public static string Reveal(string stored)
    {
        if (stored == "") return "";
        // Any non-empty value without the prefix is refused rather than returned as it stands.
        if (!stored.StartsWith("dpapi:", StringComparison.Ordinal))
            throw new CryptographicException("A stored secret is not in the expected form.");
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored[6..]), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    public static bool Has(string stored) => stored != "";
}

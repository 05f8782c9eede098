/*
 * Checks the Vault end to end: a keyring made from a passphrase must unlock with that passphrase
 * or its recovery code and refuse others, and data sealed with the shared test keyring must open
 * back to the same bytes and be refused when altered, cut short or sealed under another keyring.
 * Sealed and Open wrap Encrypt and Decrypt over memory streams, so each test works on byte arrays.
 */
using System.Security.Cryptography;
using Lifeboat.Core;

namespace Lifeboat.Tests;

public class VaultTests
{
    [Fact]
    public void Keyring_opens_with_passphrase_and_recovery_file_and_refuses_wrong_ones()
    {
        var k = Vault.Create("first passphrase", out var code);
        var key = Vault.Unlock(k, "first passphrase");

        // The recovery file alone, read back from its text, opens the same key.
        var (read, readCode) = Vault.ReadRecoveryFile(Vault.RecoveryFile(k, code));
        Assert.Equal(k.Id, read.Id);
        Assert.Equal(key, Vault.UnlockWithCode(read, readCode));

        Assert.Throws<WrongKeyException>(() => Vault.Unlock(k, "first passphrasf"));
        Assert.Throws<WrongKeyException>(() => Vault.UnlockWithCode(k, "AAAAA-AAAAA-AAAAA-AAAAA-AAAAA-AAAAA"));

        // Changing the passphrase keeps the unlocked key and the old recovery code working; only
        // the old passphrase stops opening it.
        Vault.ChangePassphrase(k, key, "second passphrase");
        Assert.Throws<WrongKeyException>(() => Vault.Unlock(k, "first passphrase"));
        Assert.Equal(key, Vault.Unlock(k, "second passphrase"));
        Assert.Equal(key, Vault.UnlockWithCode(k, code));

        // A new recovery code replaces the old one, so the earlier code is refused from here on.
        var code2 = Vault.NewRecoveryCode(k, key);
        Assert.Throws<WrongKeyException>(() => Vault.UnlockWithCode(k, code));
        Assert.Equal(key, Vault.UnlockWithCode(k, code2));
    }

    private static byte[] Sealed(byte[] plain, Keyring k)
    {
        using var o = new MemoryStream();
        Vault.Encrypt(new MemoryStream(plain), o, k, null, default);
        return o.ToArray();
    }

    private static byte[] Open(byte[] sealed_, Keyring k, Action<long>? progress = null)
    {
        using var o = new MemoryStream();
        // The key is unlocked from the test passphrase, which is the one TestEnv created the
        // shared keyring with.
        Vault.Decrypt(new MemoryStream(sealed_), o, k, Vault.Unlock(k, TestEnv.Passphrase), progress, default);
        return o.ToArray();
    }

    [Fact]
    public void File_round_trips_over_several_chunks()
    {
        var plain = RandomNumberGenerator.GetBytes(2_600_000);
        long done = 0;
        // The progress callback keeps the last count it is given, which must equal the full plain
        // length of 2,600,000 bytes.
        Assert.Equal(plain, Open(Sealed(plain, TestEnv.Keyring), TestEnv.Keyring, d => done = d));
        Assert.Equal(plain.Length, done);
        // A stream of whole chunks ends with an empty last chunk, and an empty stream opens as empty.
        Assert.Equal(new byte[1 << 20], Open(Sealed(new byte[1 << 20], TestEnv.Keyring), TestEnv.Keyring));
        Assert.Empty(Open(Sealed([], TestEnv.Keyring), TestEnv.Keyring));
    }

    [Fact]
    public void Damaged_cut_short_or_foreign_files_are_refused()
    {
        var k = TestEnv.Keyring;
        var s = Sealed(RandomNumberGenerator.GetBytes(1_500_000), k);

        var flipped = (byte[])s.Clone();
        // Flipping one bit midway must make decryption fail rather than return altered data.
        flipped[s.Length / 2] ^= 1;
        Assert.Throws<InvalidDataException>(() => Open(flipped, k));
        Assert.Throws<InvalidDataException>(() => Open(s[..^100], k));
        // Cut exactly after the first chunk: what is left still checks out, but the last part is missing.
        Assert.Throws<InvalidDataException>(() => Open(s[..(56 + (1 << 20) + 16)], k));

        var other = Vault.Create(TestEnv.Passphrase, out _);
        // other uses the same passphrase, so only the keyring differs, and opening its output with
        // k must be refused as a wrong key.
        Assert.Throws<WrongKeyException>(() => Open(Sealed([1, 2, 3], other), k));
    }
}

namespace Lifeboat.Core;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

/// <summary>
/// The keyring and the encrypted files. A backup is sealed to the keyring's X25519 public key, so
/// runs need no passphrase; the private key is kept twice, boxed with AES-256-GCM under an Argon2id
/// key from the passphrase and from the recovery code. Files are AES-256-GCM in chunks, each chunk
/// numbered and the last one marked, so a file cut short, reordered or changed does not open.
/// </summary>
public static class Vault
{
    private static readonly byte[] Magic = "LBX1"u8.ToArray();
    private const int Chunk = 1 << 20;
    private const int Tag = 16;
    private const int HeaderLength = 4 + 16 + 32 + 4;

    // ------------------------------------------------------------------ the keyring

    public static Keyring Create(string passphrase, out string recoveryCode)
    {
        var priv = new X25519PrivateKeyParameters(new SecureRandom());
        var k = new Keyring
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Created = DateTimeOffset.Now,
            PublicKey = Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded()),
        };
        var key = priv.GetEncoded();
        try
        {
            k.Passphrase = Seal(k, key, passphrase, 65536, 3);
            recoveryCode = NewCode();
            k.Recovery = Seal(k, key, Normal(recoveryCode), 19456, 2);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        return k;
    }

    public static byte[] Unlock(Keyring k, string passphrase)
        => Open(k, k.Passphrase, passphrase, "That passphrase does not open this keyring.");

    public static byte[] UnlockWithCode(Keyring k, string code)
        => Open(k, k.Recovery, Normal(code), "That recovery code does not open this keyring.");

    public static void ChangePassphrase(Keyring k, byte[] privateKey, string newPassphrase)
        => k.Passphrase = Seal(k, privateKey, newPassphrase, k.Passphrase.MemoryKiB, k.Passphrase.Iterations);

    /// <summary>A new code in a new seal; the old code no longer opens the keyring.</summary>
    public static string NewRecoveryCode(Keyring k, byte[] privateKey)
    {
        var code = NewCode();
        k.Recovery = Seal(k, privateKey, Normal(code), k.Recovery.MemoryKiB, k.Recovery.Iterations);
        return code;
    }

    /// <summary>The keyring and its code in one text, enough to open the backups on another PC.</summary>
    public static string RecoveryFile(Keyring k, string code) =>
        "Lifeboat recovery file\n" +
        $"With this file the backups made with keyring {k.Id[..8]} open on any computer, without the passphrase.\n" +
        "Keep it somewhere safe, away from the PC and the backups.\n\n" +
        "Recovery code: " + code + "\n\n" + k.ToJson() + "\n";

    public static (Keyring Keyring, string Code) ReadRecoveryFile(string text)
    {
        var line = text.Split('\n').FirstOrDefault(l => l.StartsWith("Recovery code:", StringComparison.Ordinal));
        int from = text.IndexOf('{'), to = text.LastIndexOf('}');
        if (line is null || from < 0 || to < from) throw new InvalidDataException("This is not a Lifeboat recovery file.");
        return (Keyring.FromJson(text[from..(to + 1)]), line["Recovery code:".Length..].Trim());
    }

    private static Keyring.Sealed Seal(Keyring k, byte[] privateKey, string secret, int memoryKiB, int iterations)
    {
        var s = new Keyring.Sealed
        {
            Kdf = "argon2id", MemoryKiB = memoryKiB, Iterations = iterations, Parallelism = 1,
            Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
            Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)),
        };
        var box = new byte[privateKey.Length + Tag];
        using (var aes = new AesGcm(Derive(s, secret), Tag))
            aes.Encrypt(Convert.FromBase64String(s.Nonce), privateKey, box.AsSpan(0, privateKey.Length), box.AsSpan(privateKey.Length), k.IdBytes);
        s.Box = Convert.ToBase64String(box);
        return s;
    }

    private static byte[] Open(Keyring k, Keyring.Sealed s, string secret, string wrong)
    {
        var box = Convert.FromBase64String(s.Box);
        var key = new byte[box.Length - Tag];
        try
        {
            using var aes = new AesGcm(Derive(s, secret), Tag);
            aes.Decrypt(Convert.FromBase64String(s.Nonce), box.AsSpan(0, key.Length), box.AsSpan(key.Length), key, k.IdBytes);
            return key;
        }
        catch (AuthenticationTagMismatchException) { throw new WrongKeyException(wrong); }
    }

    private static byte[] Derive(Keyring.Sealed s, string secret)
    {
        var gen = new Argon2BytesGenerator();
        gen.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2id).WithVersion(Argon2Parameters.Version13)
            .WithSalt(Convert.FromBase64String(s.Salt)).WithMemoryAsKB(s.MemoryKiB)
            .WithIterations(s.Iterations).WithParallelism(s.Parallelism).Build());
        var key = new byte[32];
        gen.GenerateBytes(Encoding.UTF8.GetBytes(secret), key);
        return key;
    }

    /// <summary>Six groups of five from an alphabet without look-alikes: about 148 bits.</summary>
    private static string NewCode()
    {
        const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var c = Enumerable.Range(0, 30).Select(_ => abc[RandomNumberGenerator.GetInt32(abc.Length)]).ToArray();
        return string.Join('-', c.Chunk(5).Select(g => new string(g)));
    }

    /// <summary>A code typed with spaces, without dashes or in lower case still opens.</summary>
    private static string Normal(string code)
        => new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    // ------------------------------------------------------------------ files

    public static void Encrypt(Stream input, Stream output, Keyring k, Action<long>? progress, CancellationToken ct)
    {
        var eph = new X25519PrivateKeyParameters(new SecureRandom());
        var header = new byte[HeaderLength];
        Magic.CopyTo(header, 0);
        k.IdBytes.CopyTo(header, 4);
        eph.GeneratePublicKey().Encode(header, 20);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(52), Chunk);
        var secret = new byte[32];
        eph.GenerateSecret(new X25519PublicKeyParameters(k.Public), secret, 0);
        output.Write(header);

        using var aes = new AesGcm(FileKey(secret, header), Tag);
        var plain = new byte[Chunk];
        var sealed_ = new byte[Chunk + Tag];
        long done = 0, index = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var n = input.ReadAtLeast(plain, Chunk, throwOnEndOfStream: false);
            // A short chunk is the last; a stream of whole chunks ends with an empty one.
            var last = n < Chunk;
            aes.Encrypt(Nonce(index++, last), plain.AsSpan(0, n), sealed_.AsSpan(0, n), sealed_.AsSpan(n, Tag), header);
            output.Write(sealed_, 0, n + Tag);
            done += n;
            progress?.Invoke(done);
            if (last) break;
        }
    }

    public static void Decrypt(Stream input, Stream output, Keyring k, byte[] privateKey, Action<long>? progress, CancellationToken ct)
    {
        var header = new byte[HeaderLength];
        if (input.ReadAtLeast(header, HeaderLength, throwOnEndOfStream: false) < HeaderLength || !header.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("This is not a Lifeboat encrypted file.");
        if (!header.AsSpan(4, 16).SequenceEqual(k.IdBytes))
            throw new WrongKeyException($"This file was made with another keyring ({Convert.ToHexString(header, 4, 4).ToLowerInvariant()}), not {k.Id[..8]}.");
        var chunk = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(52));
        if (chunk is < 1 or > 64 << 20) throw new InvalidDataException("The file's header is damaged.");
        var secret = new byte[32];
        new X25519PrivateKeyParameters(privateKey).GenerateSecret(new X25519PublicKeyParameters(header, 20), secret, 0);

        using var aes = new AesGcm(FileKey(secret, header), Tag);
        var sealed_ = new byte[chunk + Tag];
        var plain = new byte[chunk];
        long done = 0, index = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var n = input.ReadAtLeast(sealed_, sealed_.Length, throwOnEndOfStream: false);
            var last = n < sealed_.Length;
            if (n < Tag) throw new InvalidDataException("The file is cut short.");
            try { aes.Decrypt(Nonce(index++, last), sealed_.AsSpan(0, n - Tag), sealed_.AsSpan(n - Tag, Tag), plain.AsSpan(0, n - Tag), header); }
            catch (AuthenticationTagMismatchException)
            { throw new InvalidDataException("The file is damaged or cut short: part " + index + " does not check out."); }
            output.Write(plain, 0, n - Tag);
            done += n - Tag;
            progress?.Invoke(done);
            if (last) break;
        }
    }

    private static byte[] FileKey(byte[] secret, byte[] header)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, header, "lifeboat file key"u8.ToArray());

    private static byte[] Nonce(long index, bool last)
    {
        var n = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(n, index);
        n[11] = last ? (byte)1 : (byte)0;
        return n;
    }
}

/*
 * Holds an RSA-3072 recovery key pair whose private half is encrypted under a password. Create
 * derives a wrapping key with PBKDF2-SHA256 and seals the PKCS#8 private key with CryptoEnvelope,
 * bound to a context built from the key Id. Wrap uses only the public key to produce a
 * MasterRecoverySlot around a 32-byte vault key. Unlock reverses this: it opens the private key
 * with the password, decrypts the slot, and checks that the slot names the requested vault.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RalviTia.Crypto;

internal sealed partial class MasterRecoveryKey
{
    public int Version { get; set; } = 1;
    public int Iterations { get; set; } = 600_000;
    public string Id { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Salt { get; set; } = "";
    public string PrivateKey { get; set; } = "";

    /// <summary>
    /// Because the Id is part of the envelope context, a sealed private key only opens under the
    /// same Id.
    /// </summary>
    private string Context => "RalviTia/master-recovery/1/" + Id;

    public static MasterRecoveryKey Create(string password)
    {
        if (password.Length < 8)
            throw new ArgumentException("A senha mestra deve ter pelo menos 8 caracteres.");
        using var rsa = RSA.Create(3072);
        byte[] raw = rsa.ExportSubjectPublicKeyInfo();
        var salt = RandomNumberGenerator.GetBytes(32);
        var item = new MasterRecoveryKey
        {
            Id = Convert.ToHexString(SHA256.HashData(raw)),
            PublicKey = Convert.ToBase64String(raw),
            Salt = Convert.ToBase64String(salt)
        };
        var wrapping = Rfc2898DeriveBytes.Pbkdf2(
            password, salt, item.Iterations, HashAlgorithmName.SHA256, 32);
        byte[] pkcs8 = rsa.ExportPkcs8PrivateKey();
        try
        {
            item.PrivateKey = Convert.ToBase64String(
                CryptoEnvelope.Seal(wrapping, pkcs8, item.Context));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapping);
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        return item;
    }

    public MasterRecoverySlot Wrap(string vaultId, byte[] key)
    {
        Validate();
        if (!Guid.TryParseExact(vaultId, "N", out _) || key.Length != 32)
            throw new ArgumentException("Chave de cofre inválida.");
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The payload is 52 bytes: the "PPM1" marker (4), the vault GUID (16) and the vault key
        // (32).
        var payload = new byte[52];
        "PPM1"u8.CopyTo(payload);
        // The GUID is taken from the 32-hex-digit "N" form already checked above.
        Guid.Parse(vaultId).TryWriteBytes(payload.AsSpan(4, 16));
        key.CopyTo(payload, 20);
        try
        {
            return new MasterRecoverySlot
            {
                Key = this,
                WrappedKey = Convert.ToBase64String(
                    rsa.Encrypt(payload, RSAEncryptionPadding.OaepSHA256))
            };
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Succeeds only if the password opens the private key and that key passes all checks; the RSA
    /// object is disposed at once.
    /// </summary>
    public void VerifyPassword(string password)
    {
        using var rsa = OpenPrivateKey(password);
    }

    internal RSA OpenPrivateKey(string password)
    {
        Validate();
        var wrapping = Rfc2898DeriveBytes.Pbkdf2(
            password, Convert.FromBase64String(Salt), Iterations,
            HashAlgorithmName.SHA256, 32);
        byte[]? pkcs8 = null;
        RSA? rsa = null;
        try
        {
            pkcs8 = CryptoEnvelope.Open(wrapping,
                Convert.FromBase64String(PrivateKey), Context);
            rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(pkcs8, out int consumed);
            // The key must fill the whole PKCS#8 buffer, be 3072 bits, and export exactly the
            // stored public key. This ties the decrypted key to PublicKey and Id.
            if (consumed != pkcs8.Length || rsa.KeySize != 3072 ||
                !CryptographicOperations.FixedTimeEquals(
                    rsa.ExportSubjectPublicKeyInfo(), Convert.FromBase64String(PublicKey)))
                throw new CryptographicException("A chave privada de recuperação não confere.");
            return rsa;
        }
        catch { rsa?.Dispose(); throw; }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapping);
            if (pkcs8 != null) CryptographicOperations.ZeroMemory(pkcs8);
        }
    }
}

internal sealed class MasterRecoverySlot
{
    public MasterRecoveryKey Key { get; set; } = new();
    public string WrappedKey { get; set; } = "";

    public void Validate()
    {
        // The 1024-character limit is checked before any Base64 decoding is attempted.
        if (Key == null || WrappedKey == null || WrappedKey.Length > 1024)
            throw new InvalidDataException("Chave de recuperação inválida.");
        Key.Validate();
        try
        {
            // A 3072-bit RSA-OAEP ciphertext is always 384 bytes, so any other length cannot be a
            // slot made by Wrap.
            if (Convert.FromBase64String(WrappedKey).Length != 384)
                throw new InvalidDataException("Chave de recuperação inválida.");
        }
        catch (FormatException e) { throw new InvalidDataException("Chave de recuperação inválida.", e); }
    }

    public byte[] Unlock(string vaultId, string password)
    {
        Validate();
        using var rsa = Key.OpenPrivateKey(password);
        byte[]? payload = rsa.Decrypt(
            Convert.FromBase64String(WrappedKey), RSAEncryptionPadding.OaepSHA256);
        try
        {
            // The marker and the embedded GUID must match, so a slot wrapped for one vault cannot
            // unlock another.
            if (payload.Length != 52 || !payload.AsSpan(0, 4).SequenceEqual("PPM1"u8) ||
                new Guid(payload.AsSpan(4, 16)) != Guid.ParseExact(vaultId, "N"))
                throw new CryptographicException("A recuperação não pertence a este cofre.");
            return payload.AsSpan(20, 32).ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
}

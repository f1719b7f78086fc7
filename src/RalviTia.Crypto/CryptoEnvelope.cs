/*
 * Seals and opens byte payloads in a fixed 64-byte-header envelope using AES-GCM, with a
 * per-message key derived from a 32-byte master key. The layout is the "PPE1" marker, a 32-byte
 * salt, a 12-byte nonce, a 16-byte tag, then the ciphertext. The context string is used both as
 * the HKDF info and as GCM associated data, so Open must be given the same context that Seal used.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalviTia.Crypto;

internal static class CryptoEnvelope
{
    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, string context)
    {
        if (key.Length != 32) throw new CryptographicException("Chave inválida.");
        // The output is the 64-byte header plus a ciphertext of the same length as the input, so
        // 100 input bytes give 164 output bytes.
        var result = new byte[checked(data.Length + 64)];
        "PPE1"u8.CopyTo(result);
        // One fill covers the salt (offsets 4 to 35) and the nonce (36 to 47), so every call gets
        // a fresh derived key and nonce.
        RandomNumberGenerator.Fill(result.AsSpan(4, 44));
        var contextBytes = Encoding.UTF8.GetBytes("RalviTia/2.0/" + context);
        var messageKey = new byte[32];
        try
        {
            // The salt stored in the header becomes the HKDF salt, which lets Open rebuild the
            // same message key from the header alone.
            HKDF.DeriveKey(HashAlgorithmName.SHA256, key, messageKey, result.AsSpan(4, 32), contextBytes);
            using var aes = new AesGcm(messageKey, 16);
            // Encrypt writes the tag into offsets 48 to 63, completing the header.
            aes.Encrypt(result.AsSpan(36, 12), data, result.AsSpan(64),
                result.AsSpan(48, 16), contextBytes);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(messageKey);
        }
    }

    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, string context)
    {
        // Anything shorter than 64 bytes cannot hold a full header and is rejected before slicing.
        if (key.Length != 32 || data.Length < 64 || !data[..4].SequenceEqual("PPE1"u8))
            throw new CryptographicException("Dados criptografados inválidos.");
        var contextBytes = Encoding.UTF8.GetBytes("RalviTia/2.0/" + context);
        var messageKey = new byte[32];
        var result = new byte[data.Length - 64];
        try
        {
            HKDF.DeriveKey(HashAlgorithmName.SHA256, key, messageKey, data.Slice(4, 32), contextBytes);
            using var aes = new AesGcm(messageKey, 16);
            // If the tag or context does not match, Decrypt throws, and the catch below wipes any
            // partial plaintext before rethrowing.
            aes.Decrypt(data.Slice(36, 12), data[64..], data.Slice(48, 16), result, contextBytes);
            return result;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(result);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(messageKey);
        }
    }
}

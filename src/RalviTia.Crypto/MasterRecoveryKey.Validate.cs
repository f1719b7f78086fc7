/*
 * Checks the shape of a deserialized master recovery key, throwing InvalidDataException when any
 * field is missing, out of range or inconsistent.
 */
using System.Security.Cryptography;

namespace RalviTia.Crypto;

internal sealed partial class MasterRecoveryKey
{
    public void Validate()
    {
        if (Version != 1 || Iterations != 600_000 || Id == null || PublicKey == null ||
            Salt == null || PrivateKey == null || PublicKey.Length > 4096 || PrivateKey.Length > 16384)
            throw new InvalidDataException("Chave mestra de recuperação inválida.");
        try
        {
            // Id must equal the uppercase hex SHA-256 of the decoded public key, compared
            // case-sensitively.
            if (Id != Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(PublicKey))) ||
                Convert.FromBase64String(Salt).Length != 32 ||
                Convert.FromBase64String(PrivateKey).Length <= 64)
                throw new InvalidDataException("Chave mestra de recuperação inválida.");
        }
        catch (FormatException e) { throw new InvalidDataException("Chave mestra de recuperação inválida.", e); }
    }
}

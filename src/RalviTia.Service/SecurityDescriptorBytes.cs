using System.Security.AccessControl;
namespace RalviTia.Service;
internal static class SecurityDescriptorBytes
{
    /// <summary>
    /// Copies the descriptor's binary form into a new array sized exactly by BinaryLength.
    /// </summary>
    public static byte[] ToBinary(this RawSecurityDescriptor descriptor)
    {
        byte[] value = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(value, 0);
        return value;
    }
}

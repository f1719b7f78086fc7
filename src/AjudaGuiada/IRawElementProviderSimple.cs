/*
 * Declares a COM interface, used through IUnknown, that exposes provider options, pattern objects,
 * property values by integer id and an optional host provider.
 */
using System.Runtime.InteropServices;
namespace AjudaGuiada;

[ComVisible(true)]
[Guid("d6dd68d1-86fd-4332-8666-9abedea2d24c")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IRawElementProviderSimple
{
    int ProviderOptions { get; }

    [return: MarshalAs(UnmanagedType.IUnknown)]
    object? GetPatternProvider(int patternId);

    /// <summary>
    /// Marshalled as a VARIANT so values of any property type can cross the COM boundary.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Struct)]
    object? GetPropertyValue(int propertyId);

    IRawElementProviderSimple? HostRawElementProvider
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
}

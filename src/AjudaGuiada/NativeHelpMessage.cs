/*
 * Holds a window message's handle, code, two parameters, time, point and a private value.
 */
namespace AjudaGuiada;

public struct NativeHelpMessage
{
    public nint Window;
    public uint Message;
    public nint WParam;
    public nint LParam;
    public uint Time;
    public int X;
    public int Y;
    public uint Private;
}

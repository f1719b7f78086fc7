/*
 * System-drawn checkbox that sends the object-request window message straight to default
 * processing and raises a state-change accessibility event whenever its check state changes while
 * it has a live handle.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace RalviTia.Tray;

internal sealed class WindowsCheckBox : CheckBox
{
    public WindowsCheckBox()
    {
        FlatStyle=FlatStyle.System;
        AutoSize=true;
        ThreeState=false;
    }
    protected override void WndProc(ref Message message)
    {
        // Skipping base processing lets the native control answer accessibility queries itself.
        if(message.Msg==ObjectMessage){DefWndProc(ref message);return;}
        base.WndProc(ref message);
    }
    protected override void OnCheckStateChanged(EventArgs e)
    {
        base.OnCheckStateChanged(e);
        // Without a created, undisposed handle there is no window to report for.
        if(IsHandleCreated&&!IsDisposed) NotifyWinEvent(ObjectStateChange,Handle,ObjectIdentifierClient,0);
    }
    const int ObjectMessage=0x003D;
    const uint ObjectStateChange=0x800A;
    const int ObjectIdentifierClient=-4;
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]
    static extern void NotifyWinEvent(uint eventId,IntPtr window,int objectId,int childId);
}

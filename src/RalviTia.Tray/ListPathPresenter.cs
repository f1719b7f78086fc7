/*
 * Shows the full path of a list item in two ways: a read-only text box and spoken notice for the
 * keyboard selection, and a tooltip for the item under the mouse. List, form and timer events feed
 * two DelayedPathReveal trackers, one for the selection and one for the hover. A 100 ms timer asks
 * the trackers for a path that is due and shows it. The mouseMode flag decides which tracker the
 * timer reads: mouse movement sets it, and focus, keys or leaving the list clear it. Dispose
 * unhooks every handler, and it runs when the list itself is disposed.
 */
using System;
using System.Drawing;

namespace RalviTia.Tray;

/// <summary>
/// Both parts are nullable, because the resolver may get -1 from SelectedIndex or IndexFromPoint
/// when no item is there.
/// </summary>
internal readonly record struct ListedPath(string? Id, string? Path);

internal sealed class ListPathPresenter : IDisposable
{
    private readonly System.Windows.Forms.ListBox list;
    private readonly AccessibleForm owner;
    private readonly Func<int, ListedPath?> resolve;
    /// <summary>
    /// While this returns true, SelectionChanged ignores selection events; Tick still observes the
    /// selection on its next pass.
    /// </summary>
    private readonly Func<bool> refreshing;
    public System.Windows.Forms.TextBox FullPath { get; }
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
    private readonly System.Windows.Forms.ToolTip tooltip = new() { ShowAlways = false, UseAnimation = false, UseFading = false };
    private readonly DelayedPathReveal selection = new();
    private readonly DelayedPathReveal hover = new();
    /// <summary>
    /// mouseMode picks the tooltip path in Tick; when it is false the selection path is used.
    /// </summary>
    private bool disposed, mouseMode;
    /// <summary>
    /// Starts at an impossible point, so the first MouseMove always counts as movement.
    /// </summary>
    private Point lastMouse = new(int.MinValue, int.MinValue);

    public ListPathPresenter(AccessibleForm owner, System.Windows.Forms.ListBox list, Func<int, ListedPath?> resolve, string accessibleName, Func<bool>? refreshing = null)
    {
        this.owner = owner; this.list = list; this.resolve = resolve; this.refreshing = refreshing ?? (() => false);
        FullPath = new() { Dock = System.Windows.Forms.DockStyle.Bottom, ReadOnly = true,
            AccessibleName = accessibleName, AccessibleDescription = "Após dois segundos no item, mostra o caminho completo. Use Home e End para percorrer, Control mais A para selecionar e Control mais C para copiar." };
        list.SelectedIndexChanged += SelectionChanged;
        list.GotFocus += Focused;
        list.LostFocus += Blurred;
        list.MouseMove += MouseMoved;
        list.MouseLeave += MouseLeft;
        list.KeyDown += KeyPressed;
        list.Disposed += ListDisposed;
        FullPath.Enter += PathFocused;
        timer.Tick += Tick;
        owner.Deactivate += Inactive;
        owner.VisibleChanged += VisibilityChanged;
        timer.Start();
        // Records the selection already present when the presenter is attached.
        ObserveSelection();
    }

    private void ObserveSelection(bool restart = false)
    {
        var item = resolve(list.SelectedIndex);
        // When Observe reports true, the old path is cleared so a stale value is not left in the
        // box.
        if (selection.Observe(item?.Id, item?.Path, DateTimeOffset.UtcNow, restart)) FullPath.Clear();
    }
    private void SelectionChanged(object? sender, EventArgs e) { if (!refreshing()) ObserveSelection(); }
    private void Focused(object? sender, EventArgs e) { mouseMode = false; tooltip.Hide(list); ObserveSelection(true); }
    private void Blurred(object? sender, EventArgs e) { selection.Cancel(); tooltip.Hide(list); }
    private void KeyPressed(object? sender, System.Windows.Forms.KeyEventArgs e) { mouseMode = false; hover.Clear(); tooltip.Hide(list); ObserveSelection(true); }
    private void MouseMoved(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        // MouseMove can fire again at the same spot; ignoring these keeps a stationary cursor from
        // switching to mouse mode after a key press.
        if (lastMouse == e.Location) return;
        lastMouse = e.Location;
        mouseMode = true;
        var item = resolve(list.IndexFromPoint(e.Location));
        if (hover.Observe(item?.Id, item?.Path, DateTimeOffset.UtcNow)) tooltip.Hide(list);
    }
    private void MouseLeft(object? sender, EventArgs e) { lastMouse = new Point(int.MinValue, int.MinValue); hover.Clear(); tooltip.Hide(list); mouseMode = false; if (list.Focused) ObserveSelection(true); }
    private void PathFocused(object? sender, EventArgs e) { FullPath.Text = resolve(list.SelectedIndex)?.Path ?? ""; FullPath.SelectAll(); }
    private void Inactive(object? sender, EventArgs e) => tooltip.Hide(list);
    private void VisibilityChanged(object? sender, EventArgs e) { if (!owner.Visible) tooltip.Hide(list); }
    private void Tick(object? sender, EventArgs e)
    {
        // Paths are revealed only while the owner is the visible, active form, so nothing is
        // announced from the background.
        if (disposed || owner.IsDisposed || !owner.Visible || System.Windows.Forms.Form.ActiveForm != owner) return;
        ObserveSelection();
        if (!mouseMode && list.Focused)
        {
            var path = selection.Take(DateTimeOffset.UtcNow);
            if (path != null) { FullPath.Text = path; owner.Notify("Caminho completo: " + path); NativeSpeech.Speak("Caminho completo: " + path, true); }
        }
        // Reads the live cursor position, because no MouseMove arrives while the mouse rests over
        // an item.
        if (mouseMode && list.ClientRectangle.Contains(list.PointToClient(System.Windows.Forms.Cursor.Position)))
        {
            var point = list.PointToClient(System.Windows.Forms.Cursor.Position);
            var hovered = resolve(list.IndexFromPoint(point));
            hover.Observe(hovered?.Id, hovered?.Path, DateTimeOffset.UtcNow);
            var tip = hover.Take(DateTimeOffset.UtcNow);
            if (tip != null)
            {
                // Offsets the tip 12 px right and 24 px down, capped near the right edge: for
                // width 200 and X 190, min(202, 176) gives 176; it stays for 10 seconds.
                tooltip.Show(tip, list, new Point(Math.Min(point.X + 12, Math.Max(0, list.Width - 24)), point.Y + 24), 10000);
                // The text box follows the hover only when the hovered item has the same Id as the
                // selected one.
                if (hovered?.Id == resolve(list.SelectedIndex)?.Id) FullPath.Text = tip;
            }
        }
    }
    private void ListDisposed(object? sender, EventArgs e) => Dispose();
    public void Dispose()
    {
        // Repeat calls return at once, and the flag set here also stops Tick.
        if (disposed) return;
        disposed = true;
        timer.Stop(); timer.Dispose(); tooltip.Dispose();
        list.SelectedIndexChanged -= SelectionChanged;
        list.GotFocus -= Focused;
        list.LostFocus -= Blurred;
        list.MouseMove -= MouseMoved;
        list.MouseLeave -= MouseLeft;
        list.KeyDown -= KeyPressed;
        list.Disposed -= ListDisposed;
        FullPath.Enter -= PathFocused;
        owner.Deactivate -= Inactive;
        owner.VisibleChanged -= VisibilityChanged;
    }
}

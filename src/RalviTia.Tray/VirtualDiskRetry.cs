/*
 * Builds a dialog that collects the password and recovery key for resuming a drive creation, plus
 * static helpers that lay out two-column wizard pages and list free drive letters. The dialog
 * closes through its buttons' DialogResult values and exposes the typed text afterwards; the
 * layout helpers append one auto-sized row per call by bumping the table's RowCount.
 */
using System.IO;
using System.Windows.Forms;
using FalaNativa;
using RalviTia.VirtualDisks;
namespace RalviTia.Tray;

internal sealed class VirtualDiskRetryForm : AccessibleForm
{
    /// <summary>
    /// Read after the dialog closes; its prompt tells users to leave both fields empty when the
    /// creation had no encryption.
    /// </summary>
    public string Password => password.Text;
    public string Recovery => recovery.Text;

    readonly TextBox password = new TextBox { UseSystemPasswordChar=true,
        AccessibleName = "Senha escolhida na criação" };
    readonly TextBox recovery = new TextBox { UseSystemPasswordChar=true,
        AccessibleName = "Chave de recuperação já guardada" };

    public VirtualDiskRetryForm()
    {
        Text = "Retomar criação da unidade";
        Width = 710; Height = 290;
        StartPosition = FormStartPosition.CenterParent;
        var root = new AccessibleFlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(14),
            FlowDirection=FlowDirection.TopDown, WrapContents=false };
        root.Controls.Add(new AccessibleLabel { Text =
            "Para retomar uma criação criptografada, informe a mesma senha e a chave\n"
            + "de recuperação que você guardou. Sem criptografia, deixe os campos vazios.", AutoSize=true });
        root.Controls.Add(new AccessibleLabel { Text = "Senha:", AutoSize=true });
        root.Controls.Add(password);
        root.Controls.Add(new AccessibleLabel { Text = "Recuperação:", AutoSize=true });
        root.Controls.Add(recovery);
        var row = new AccessibleFlowLayoutPanel { AutoSize=true };
        var retry = new Button { Text="Retomar", DialogResult=DialogResult.OK,AutoSize=true };
        var cancel = new Button { Text="Cancelar", DialogResult=DialogResult.Cancel,AutoSize=true };
        row.Controls.Add(retry); row.Controls.Add(cancel); root.Controls.Add(row);
        // Enter triggers Retomar and Esc triggers Cancelar, and each button's DialogResult closes
        // a modal dialog with OK or Cancel.
        Controls.Add(root); AcceptButton = retry; CancelButton = cancel;
    }
}

internal static class VirtualDiskWizardLayout
{
    public static AccessibleTableLayoutPanel Page()
    {
        var page = new AccessibleTableLayoutPanel { Dock=DockStyle.Fill, AutoScroll=true,
            ColumnCount=2, RowCount=0, Padding=new Padding(4) };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return page;
    }

    public static void Field(TableLayoutPanel page, string caption, Control control)
    {
        // Takes the current row count as this row's index and then bumps it, so successive calls
        // fill rows 0, 1, 2 in order; the caption sits in the auto-sized column 0 and the control
        // fills column 1.
        int row = page.RowCount++;
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.Controls.Add(new AccessibleLabel { Text=caption, AutoSize=true,
            Margin=new Padding(3,8,10,3) }, 0, row);
        control.Dock=DockStyle.Top;
        control.Margin=new Padding(3,5,3,5);
        page.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Same row bookkeeping as Field, but the control starts in column 0 and spans both columns.
    /// </summary>
    public static void Full(TableLayoutPanel page, Control control)
    {
        int row = page.RowCount++;
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Dock=DockStyle.Top;
        page.Controls.Add(control, 0, row);
        page.SetColumnSpan(control, 2);
    }

    public static TextBox Text(string name, int height = 150)
    {
        var box = new TextBox { AccessibleName=name, Multiline=true, ReadOnly=true,
            ScrollBars=ScrollBars.Vertical, Height=height, Dock=DockStyle.Fill };
        return box;
    }

    /// <summary>
    /// Returns the 23 letters D to Z minus those used by current drives, except that letters in own
    /// count as free so a caller keeps its own letters selectable; with drives C and E and own
    /// {"e"}, the result is D, E, F through Z.
    /// </summary>
    public static List<string> Letters(IEnumerable<string>? own = null)
    {
        var occupied = new HashSet<string>(DriveInfo.GetDrives().Select(d =>
            d.Name[..1].ToUpperInvariant()));
        if (own is not null) occupied.ExceptWith(own.Select(l => l.ToUpperInvariant()));
        return Enumerable.Range('D','Z'-'D'+1).Select(c => ((char)c).ToString())
            .Where(l => !occupied.Contains(l)).ToList();
    }
}

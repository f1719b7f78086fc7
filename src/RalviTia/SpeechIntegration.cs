/*
 * Draws list rows with a scaled icon beside the item text, connects native speech and guided help
 * to a form, saves their settings, and supplies hint text for controls. ListArtwork.Attach sets a
 * row height, and each DrawItem event fills the background, calls Draw with the artwork for that
 * index, then draws the text and the focus frame. NativeSpeech builds one speech controller and
 * one help controller for each Attach. Both save callbacks write into the same preferences object.
 * Closing the owner form disposes both controllers and clears them, so a later Attach can build
 * them again. HelpHints.For is installed as the help controller's hint provider.
 */
using System.Drawing;
using AjudaGuiada;
using FalaNativa;
using WinForms = System.Windows.Forms;
namespace RalviTia;
/// <summary>
/// Itens com desenho próprio desenham tudo pelo código. Aqui a arte fica no mesmo
/// sistema de medidas da interface e respeita a ampliação e o tema de contraste.
/// O símbolo é desenhado mesmo quando não há proteção nem alerta: a ausência de
/// colunas na lista não pode tirar de uma pasta sua representação visual.
/// </summary>
internal static class ListArtwork
{
    /// <summary>
    /// The artwork callback receives the row index, so the icon must match the item at that
    /// position in list.Items.
    /// </summary>
    public static void Attach(WinForms.ListBox list, Func<int, ItemArtwork> artwork)
    {
        list.DrawMode = WinForms.DrawMode.OwnerDrawFixed; list.IntegralHeight = false;
        // Row height is the larger of the font height plus 14 and 42 units scaled by the screen
        // DPI. At 96 DPI with a 15-pixel font it is max(29, 42) = 42, and at 144 DPI it is 63.
        // Measuring again on FontChanged and invalidating keeps rows from clipping a larger font.
        void Measure() { using var g = Graphics.FromHwnd(IntPtr.Zero); list.ItemHeight = Math.Max(list.Font.Height + 14, (int)(42 * g.DpiX / 96F)); list.Invalidate(); }
        Measure(); list.FontChanged += (_, _) => Measure();
        list.DrawItem += (_, e) =>
        {
            // DrawItem can arrive with an index of -1 or one past the items, for example on an
            // empty list, so those rows draw nothing.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            bool high = WinForms.SystemInformation.HighContrast;
            bool selected = (e.State & WinForms.DrawItemState.Selected) != 0;
            // In high contrast the system highlight replaces the app's selection colour, and
            // unselected rows keep the list background.
            Color back = selected ? high ? SystemColors.Highlight : AppAppearance.Selection : list.BackColor;
            Color fore = selected && high ? SystemColors.HighlightText : list.ForeColor;
            using var brush = new SolidBrush(back); e.Graphics.FillRectangle(brush, e.Bounds);
            // The icon is 30 units square and the inset is 10, both scaled by DPI, so they are 30
            // and 10 pixels at 96 DPI and 45 and 15 at 144 DPI.
            int icon = (int)(30 * e.Graphics.DpiX / 96F), inset = (int)(10 * e.Graphics.DpiX / 96F);
            Rectangle iconBounds = new(e.Bounds.Left + inset, e.Bounds.Top + (e.Bounds.Height - icon) / 2, icon, icon);
            Draw(e.Graphics, iconBounds, artwork(e.Index), high, fore, back);
            // The width is clamped at zero so a list narrower than the icon and its insets never
            // gets a negative text rectangle.
            Rectangle text = new(iconBounds.Right + inset, e.Bounds.Top,
                Math.Max(0, e.Bounds.Right - iconBounds.Right - 2 * inset), e.Bounds.Height);
            // NoPrefix shows "&" in names as written instead of turning it into a mnemonic
            // underline.
            WinForms.TextRenderer.DrawText(e.Graphics, list.GetItemText(list.Items[e.Index]), list.Font,
                text, fore, WinForms.TextFormatFlags.VerticalCenter | WinForms.TextFormatFlags.SingleLine | WinForms.TextFormatFlags.EndEllipsis | WinForms.TextFormatFlags.NoPrefix);
            if ((e.State & WinForms.DrawItemState.Focus) != 0)
                WinForms.ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -2, -2), fore, back);
        };
    }
    /// <summary>Desenha numa grade de 32 unidades ajustada ao retângulo. O cadeado e o alerta cabem dentro do ícone sem concorrer com o nome.</summary>
    internal static void Draw(Graphics graphics, Rectangle bounds, ItemArtwork artwork, bool highContrast, Color foreground, Color background)
    {
        // Saving and restoring the state keeps the translate, scale and smoothing changes from
        // reaching the text that the caller draws afterwards.
        var old = graphics.Save();
        try
        {
            graphics.TranslateTransform(bounds.Left, bounds.Top);
            // Every shape below uses a 32-unit grid. A 30-pixel icon scales it by 30/32 = 0.9375.
            graphics.ScaleTransform(bounds.Width / 32F, bounds.Height / 32F);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Color primary = highContrast ? foreground : AppAppearance.Blue;
            Color state = highContrast ? foreground : artwork.Attention ? AppAppearance.Warning : AppAppearance.Green;
            using var ink = new Pen(primary, 1.8F);
            // In high contrast the fill is transparent, so the row background shows through and
            // only the outline carries the colour.
            using var fill = new SolidBrush(highContrast ? Color.Transparent : Color.FromArgb(220, 235, 249));
            if (artwork.Symbol == ItemSymbol.Folder)
            {
                var folder = new[] { new PointF(2, 8), new PointF(11, 8), new PointF(14, 11), new PointF(29, 11), new PointF(29, 27), new PointF(2, 27) };
                graphics.FillPolygon(fill, folder); graphics.DrawPolygon(ink, folder);
            }
            else if (artwork.Symbol == ItemSymbol.Disk)
            {
                using var diskInk = new SolidBrush(primary);
                graphics.FillRectangle(fill, 2, 5, 27, 22); graphics.DrawRectangle(ink, 2, 5, 27, 22);
                graphics.DrawLine(ink, 3, 21, 28, 21); graphics.FillEllipse(diskInk, 6, 23, 2, 2);
            }
            else
            {
                // Any symbol other than Folder or Disk gets a circle with two lines drawn from its
                // centre.
                graphics.DrawEllipse(ink, 3, 3, 25, 25); graphics.DrawLine(ink, 16, 8, 16, 16); graphics.DrawLine(ink, 16, 16, 22, 19);
            }
            // When there is neither protection nor an alert, the plain symbol is left as it is.
            // When both are set, the alert is drawn and the lock is not.
            if (!artwork.Protected && !artwork.Attention) return;
            // O interior opaco separa o destaque do símbolo.
            using var separator = new SolidBrush(highContrast ? background : Color.White);
            // This opaque disc covers the lower-right part of the symbol, so the badge strokes
            // stay readable over the folder or disk lines.
            graphics.FillEllipse(separator, 14, 14, 19, 19);
            using var badge = new Pen(state, 1.8F);
            if (artwork.Attention)
            {
                graphics.DrawPolygon(badge, [new PointF(23, 15), new PointF(31, 30), new PointF(15, 30)]);
                graphics.DrawLine(badge, 23, 20, 23, 24); graphics.DrawEllipse(badge, 22.5F, 27, 1, 1);
            }
            else
            {
                // The shackle arc starts at x 19 when closed, sitting over the body from 17 to 31.
                // When Open it moves to 25, so it no longer lines up with the body.
                graphics.DrawArc(badge, artwork.Open ? 25 : 19, 15, 9, 11, 180, 180);
                using var stateFill = new SolidBrush(state); graphics.FillRectangle(stateFill, 17, 23, 14, 9);
                using var keyhole = new Pen(highContrast ? background : Color.White, 1.5F); graphics.DrawLine(keyhole, 24, 26, 24, 29);
            }
        }
        finally
        { graphics.Restore(old); }
    }
}
internal static class NativeSpeech
{
    internal static WinFormsSpeechController? Controller { get; private set; }
    internal static GuidedHelpController? Help { get; private set; }
    /// <summary>
    /// Loaded when the type starts and again in Attach. Both save callbacks write into this one
    /// object, so each Save stores the speech and help fields together.
    /// </summary>
    private static AccessibilityPreferences preferences = AccessibilityPreferences.Load();
    /// <summary>
    /// Before Attach, or after the form closes, the options are rebuilt from the stored preferences
    /// on every read.
    /// </summary>
    internal static SpeechOptions Options => Controller?.Options ?? ToSpeech(preferences);

    internal static GuidedHelpOptions HelpOptions => Help?.Options ?? new GuidedHelpOptions
    {
        Enabled = preferences.HelpEnabled,
        Initialized = true,
        DelayMilliseconds = preferences.HelpDelayMilliseconds
    };

    private static SpeechOptions ToSpeech(AccessibilityPreferences p) => new()
    {
        Enabled = p.SpeechEnabled, ActivationAsked = p.SpeechActivationAsked, Voice = p.Voice,
        Rate = p.Rate, Pitch = p.Pitch, EchoWords = p.EchoWords, Parameter = p.SpeechParameter
    };

    internal static void Attach(WinForms.Form owner)
    {
        // A second Attach is ignored while a controller exists. Controller becomes null again only
        // when the owner form closes.
        if (Controller != null) return;
        preferences = AccessibilityPreferences.Load();
        Controller = new WinFormsSpeechController(owner, ToSpeech(preferences), o =>
        {
            preferences.SpeechEnabled = o.Enabled; preferences.SpeechActivationAsked = o.ActivationAsked;
            preferences.Voice = o.Voice; preferences.Rate = o.Rate; preferences.Pitch = o.Pitch;
            preferences.EchoWords = o.EchoWords; preferences.SpeechParameter = o.Parameter;
            preferences.Save();
        });
        // HelpOptions is read here while Help is still null, so the help controller starts from
        // the stored preferences.
        Help = new GuidedHelpController(owner, HelpOptions, o =>
        {
            preferences.HelpEnabled = o.Enabled; preferences.HelpDelayMilliseconds = o.DelayMilliseconds;
            preferences.Save();
        }) { HintProvider = HelpHints.For };
        GuidedHelpSpeechIntegration.Connect(Help, Controller);
        Controller.Announcement += Announce;
        // Clearing both properties makes the static helpers do nothing after the close and lets
        // Attach run again for a new owner.
        owner.FormClosed += (_, _) => { Help?.Dispose(); Controller?.Dispose(); Help = null; Controller = null; };
    }
    internal static void Startup(bool prompt) { if (prompt) Controller?.PromptForActivation(); Help?.Startup(); }
    /// <summary>
    /// The second argument to Say is the inverse of automatic, so a call without automatic passes
    /// true.
    /// </summary>
    public static void Speak(string text, bool automatic = false) { Controller?.Say(text, !automatic); }
    public static void Stop() => Controller?.StopSpeech();
    /// <summary>
    /// Only an active AccessibleForm receives the announcement. Otherwise the text is dropped.
    /// </summary>
    public static void Announce(string text) { if (WinForms.Form.ActiveForm is AccessibleForm form) form.Notify(text); }
    internal static void Apply(bool enabled, string voice, int rate, int pitch, bool echo, bool help, int delay)
    {
        // Apply does nothing until Attach has built both controllers.
        if (Controller == null || Help == null) return;
        // The controller's options are changed in place, and ActivationAsked is set to true so the
        // activation prompt counts as answered.
        var o = Controller.Options; o.Enabled = enabled; o.ActivationAsked = true;
        o.Voice = voice; o.Rate = rate; o.Pitch = pitch; o.EchoWords = echo;
        Controller.Output.Reset(); Controller.Save();
        Help.Options.DelayMilliseconds = delay; Help.SetEnabled(help);
        preferences.Save();
    }
}
internal static class HelpHints
{
    public const string StorageWarning = "O programa guarda os dados na pasta oculta RalviTia.Dados, no mesmo disco das pastas protegidas. Não apague, mova ou renomeie essa pasta nem seu conteúdo. Isso pode impedir o acesso e causar perda dos arquivos. Use Desproteger definitivamente ou Cancelar e restaurar pelo programa.";

    public const string Keys = "F2 liga ou desliga a fala nativa. F4 liga ou desliga a ajuda guiada. F1 abre o manual de uso com tópicos. Insert mais B lê a janela; com leitor de telas, use o comando do próprio leitor. Na fala nativa, Insert mais seta para baixo lê a partir do cursor. Control interrompe a fala.";

    /// <summary>
    /// An AccessibleDescription always takes priority. After that the name is matched by substring
    /// in a fixed order, and the first match wins. If nothing matches, the result is an empty
    /// string.
    /// </summary>
    internal static string For(WinForms.Control control)
    {
        if (!string.IsNullOrWhiteSpace(control.AccessibleDescription)) return control.AccessibleDescription;
        // Removing "&" lets a mnemonic label such as "&Proteger pasta" match "Proteger pasta".
        // Text is used only when AccessibleName is null.
        string name = (control.AccessibleName ?? control.Text).Replace("&", "");
        if (name.Contains("Configurações")) return "Abre as guias Segurança, Fala nativa, Ajuda guiada, Mensagens e Atualizações. A senha mestra é necessária para alterar o prazo de senha.";
        if (name.Contains("Proteger pasta")) return "Escolha o caminho antes de proteger. Você poderá usar criptografia, senha exclusiva e chave de recuperação. " + StorageWarning;
        if (name.Contains("Desproteger")) return "Devolve os arquivos ao caminho original e remove definitivamente a proteção. Em pastas criptografadas, acompanhe o trabalho no progresso.";
        if (name.Contains("Continuar em segundo plano")) return "Oculta o painel. O serviço continua trabalhando e o progresso aparece na bandeja do sistema.";
        if (name.Contains("Cancelar e restaurar")) return "Encerra a tentativa de proteção e restaura os arquivos originais. A restauração pode continuar em segundo plano.";
        return "";
    }
}
/// <summary>Um tópico do manual de uso. <c>ToString</c> devolve o título.</summary>
internal sealed record UserManualTopic(string Id, string Title, string Body)
{
    /// <summary>
    /// ListBox shows items through GetItemText, which falls back to ToString, so the list shows
    /// only the title.
    /// </summary>
    public override string ToString() => Title;
}

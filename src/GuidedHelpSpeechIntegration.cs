using AjudaGuiada;
using FalaNativa;

/// <summary>
/// Liga a ajuda guiada à fala de trabalho: a ajuda fala por meio dela e recebe
/// as teclas que a fala não tratou.
/// </summary>
public static class GuidedHelpSpeechIntegration
{
    /// <summary>
    /// Integra a fala de trabalho com a ajuda estruturada.
    /// </summary>
    public static void Connect(GuidedHelpController help, WinFormsSpeechController speech)
    {
        help.SpeechOutput = speech.Say;
        help.InterruptSpeech = speech.StopSpeech;
        // Keys now reach the help through the speech handler below, so the help's own shortcut
        // handling is switched off.
        help.AutoHandleShortcuts = false;
        speech.ExtraKeyHandler = key => help.HandleKey(key, false);
    }

    /// <summary>
    /// Desfaz as ligações feitas por <see cref="Connect"/>, restaurando o comportamento
    /// padrão independente dos dois componentes.
    /// </summary>
    public static void Disconnect(GuidedHelpController help, WinFormsSpeechController speech)
    {
        // Cleared first, so the speech stops forwarding keys before the help loses its speech
        // links.
        speech.ExtraKeyHandler = null;
        help.SpeechOutput = null;
        help.InterruptSpeech = null;
        help.AutoHandleShortcuts = true;
    }
}

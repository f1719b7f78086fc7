/*
 * Contract for a host that speaks or stops text, queues actions, reads a focused control and
 * checks and handles speech keys.
 */
using System.Windows.Forms;
namespace FalaNativa;

public interface INativeSpeechHost
{
    bool SpeechActive { get; }
    void Say(string text,bool interrupt);
    void StopSpeech();
    void PostAction(Action action);
    void ReadFocus(Control control);
    bool CanHandleSpeechKey(Keys key,Keys modifiers,bool insert);
    bool HandleSpeechKey(Keys key,Keys modifiers,bool insert,bool repeat);
}

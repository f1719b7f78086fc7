/*
 * Disposable speech engine that speaks with voice, rate and pitch, stops, resets and lists voices.
 */
namespace FalaNativa;

public interface ISpeechOutput : IDisposable
{
    bool Speak(string text,string voice,int rate,int pitch,bool interrupt);
    void Stop();
    void Reset();
    SpeechVoice[] Voices();
}

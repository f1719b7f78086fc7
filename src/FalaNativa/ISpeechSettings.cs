/*
 * Read-write speech preferences: voice, rate, pitch, word echo and one integer parameter.
 */
namespace FalaNativa;

public interface ISpeechSettings
{
    string Voice { get; set; }
    int Rate { get; set; }
    int Pitch { get; set; }
    bool EchoWords { get; set; }
    int Parameter { get; set; }
}

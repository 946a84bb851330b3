/*
 * Disposable contract for playing a correction sound. The play call takes no arguments.
 */
namespace DraleNor.Core.Abstractions;

public interface ICorrectionSoundPlayer : IDisposable
{
    void Play();
}

using DraleNor.Core.Abstractions;
using static DraleNor.Windows.NativeMethods;

namespace DraleNor.Windows;

/// <summary>
/// Plays the system's information sound.
/// </summary>
public sealed class CorrectionSoundPlayer : ICorrectionSoundPlayer
{
    private const uint InformationSound = 0x40;

    public void Play() => MessageBeep(InformationSound);

    public void Dispose()
    {
    }
}

using DraleNor.Core.Abstractions;
using DraleNor.Core.Models;

namespace DraleNor.Windows;

/// <summary>
/// Reads the same physical keys in the layout they were typed in and in the other one: an Arabic
/// layout's opposite is the English layout, any other layout's opposite is the Arabic one.
/// </summary>
public sealed class PhysicalLayoutCandidateResolver(IKeyboardLayoutService layouts) : IPhysicalLayoutCandidateResolver
{
    public PhysicalLayoutCandidatePair Resolve(IReadOnlyList<PhysicalKeyStroke> strokes, nint sourceLayout)
    {
        var sourceIsArabic = layouts.IsArabic(sourceLayout);
        var opposite = sourceIsArabic ? layouts.EnglishLayout : layouts.ArabicLayout;
        return new PhysicalLayoutCandidatePair(
            new LayoutCandidate(layouts.Convert(strokes, sourceLayout), layouts.GetLayoutId(sourceLayout), sourceLayout),
            new LayoutCandidate(layouts.Convert(strokes, opposite), layouts.GetLayoutId(opposite), opposite),
            sourceIsArabic ? PredictionLanguage.Arabic : PredictionLanguage.English,
            sourceIsArabic ? PredictionLanguage.English : PredictionLanguage.Arabic);
    }
}

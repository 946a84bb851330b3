/*
 * Contract over keyboard layouts held as native handles. It offers fixed English and Arabic
 * layouts, classifies the active layout, maps physical strokes to text under a target layout, and
 * switches the foreground layout.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface IKeyboardLayoutService
{
    nint EnglishLayout { get; }

    nint ArabicLayout { get; }

    nint GetActiveLayout();

    string GetLayoutId(nint layout);

    bool IsArabic(nint layout);

    bool IsEnglish(nint layout);

    string Convert(IReadOnlyList<PhysicalKeyStroke> strokes, nint targetLayout);

    string ConvertKey(PhysicalKeyStroke stroke, nint targetLayout);

    bool SwitchForegroundLayout(nint layout);
}

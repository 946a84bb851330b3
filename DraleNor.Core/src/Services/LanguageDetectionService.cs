namespace DraleNor.Core.Services;

public static class LanguageDetectionService
{
    /// <summary>
    /// Covers the main Arabic blocks only; presentation forms are not counted here.
    /// </summary>
    public static bool IsArabic(char value)
    {
        return value is
            >= '\u0600' and <= '\u06FF' or
            >= '\u0750' and <= '\u077F' or
            >= '\u08A0' and <= '\u08FF';
    }
}

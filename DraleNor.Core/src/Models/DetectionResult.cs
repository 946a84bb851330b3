namespace DraleNor.Core.Models;

/// <summary>
/// زوج تعلم مقابل: المصدر والهدف مع الخط الهدف
/// </summary>
/// <param name="Source">النص المصدر (من الخط الأصلي)</param>
/// <param name="Target">النص المقابل (في الخط الهدف)</param>
/// <param name="TargetLanguage">الخط الهدف</param>
public sealed record LearningPair(
    string Source,
    string Target,
    PredictionLanguage TargetLanguage);

/// <summary>
/// سجل تصحيح في الذاكرة
/// </summary>
/// <param name="OriginalText">النص الأصلي قبل التحويل</param>
/// <param name="CorrectedText">النص بعد التحويل</param>
/// <param name="Separator">الفاصل (مثلاً مسافة)</param>
/// <param name="OriginalLayout">معرف Layout الأصلي للخيط</param>
/// <param name="CorrectedLayout">معرف Layout بعد التحويل</param>
/// <param name="Timestamp">وقت التصحيح</param>
/// <param name="PhysicalStrokes">تسلسل عمليات الضغط الفيزيائية المخزنة</param>
/// <param name="LearningPairs">
/// أزواج التعلم المقابلة (المصدر → الهدف) بالتسلسل الكامل.
/// </param>
public sealed record CorrectionRecord(
    string OriginalText,
    string CorrectedText,
    string Separator,
    IntPtr OriginalLayout,
    IntPtr CorrectedLayout,
    DateTimeOffset Timestamp,
    IReadOnlyList<PhysicalKeyStroke>? PhysicalStrokes = null,
    IReadOnlyList<LearningPair>? LearningPairs = null);

/// <summary>
/// Verdict on whether typed text belongs to the alternative layout. Confidence and scores are set
/// by the detector, and the validity flags and scores default to false and zero when the detector
/// does not fill them.
/// </summary>
public sealed record DetectionResult(
    bool ShouldCorrect,
    double Confidence,
    LayoutCandidate Source,
    LayoutCandidate Alternative,
    string Reason,
    bool IsAmbiguous = false,
    bool SourceIsValid = false,
    bool AlternativeIsValid = false,
    double SourceScore = 0.0,
    double AlternativeScore = 0.0);

/// <summary>
/// Caret context: the language near the caret and whether the focused control accepts text.
/// </summary>
public readonly record struct CaretContextDetection(
    ContextLanguage Language,
    bool IsEditable)
{
    /// <summary>
    /// Unknown language with IsEditable false, so callers treat an unreadable caret context as not
    /// editable.
    /// </summary>
    public static CaretContextDetection Unavailable => new(ContextLanguage.Unknown, false);

    /// <summary>
    /// Always marks the context editable, so use it only once the control is known to accept input.
    /// </summary>
    public static CaretContextDetection Editable(ContextLanguage language) =>
        new(language, true);
}

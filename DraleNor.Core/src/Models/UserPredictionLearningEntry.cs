namespace DraleNor.Core.Models;

/// <summary>
/// لقطة من الكلمات المحلية التي تعلمها محرك التنبؤ من المستخدم.
/// </summary>
public sealed record UserPredictionLearningEntry(
    string Word,
    PredictionLanguage Language,
    int UsageCount,
    int SelectionCount,
    double Confidence,
    DateTimeOffset LastUsedUtc,
    bool IsCustomWord)
{
    /// <summary>
    /// Needs confidence of at least 0.65 plus either four or more uses or any selection; 0.7 with
    /// three uses fails.
    /// </summary>
    public bool IsEligible => Confidence >= 0.65 && (UsageCount >= 4 || SelectionCount > 0);

    /// <summary>
    /// Any language other than English is labelled Arabic.
    /// </summary>
    public string LanguageLabel => Language == PredictionLanguage.English ? "English" : "Arabic";
}

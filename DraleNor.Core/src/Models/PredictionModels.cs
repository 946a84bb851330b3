/*
 * Immutable records that carry word-prediction data: per-word statistics, context observations,
 * migration counts, commit outcomes and candidate scores. They hold no logic and compare by value.
 */
using System;
using DraleNor.Core.Services;

namespace DraleNor.Core.Models;

public sealed record UserPredictionWordStatistics(
    int UsageCount,
    int SelectionCount,
    double Confidence,
    DateTimeOffset LastUsedUtc,
    bool IsCustomWord,
    bool IsEligible);

/// <summary>
/// ContextOrder defaults to 1 when a caller omits it.
/// </summary>
public sealed record UserPredictionContextObservation(
    string Word,
    int Count,
    DateTimeOffset LastUsedUtc,
    int ContextOrder = 1);

public sealed record PredictionLearningMigrationResult(
    int DiscoveredEntries,
    int MigratedEntries,
    int DuplicateEntriesSkipped,
    int InvalidEntriesSkipped,
    int MigratedTombstones,
    int MigrationVersion);

public sealed record PredictionCommitResult(
    string NormalizedWord,
    PredictionLanguage Language,
    bool IsTrusted,
    bool IsBaseWord,
    bool IsProvisional,
    string Decision);

/// <summary>
/// TotalScore is stored as its own value; this record does not compute it from LexicalScore or
/// ContextScore.
/// </summary>
public sealed record PredictionWordScore(
    string Text,
    PredictionLanguage Language,
    bool IsValid,
    int Frequency,
    double LexicalScore,
    double ContextScore,
    double TotalScore);

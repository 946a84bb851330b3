/*
 * Resolves a pair of layout candidates from physical strokes and the layout they were typed in.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface IPhysicalLayoutCandidateResolver
{
    PhysicalLayoutCandidatePair Resolve(
        IReadOnlyList<PhysicalKeyStroke> strokes,
        nint sourceLayout);
}

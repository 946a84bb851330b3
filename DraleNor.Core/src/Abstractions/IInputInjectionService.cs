/*
 * Contract for editing text in the focused target. Each call carries a separator string, and it
 * either replaces or deletes existing text or injects text or physical key strokes.
 */
using DraleNor.Core.Models;

namespace DraleNor.Core.Abstractions;

public interface IInputInjectionService
{
    void ReplaceText(string existingText, string replacement, string separator);

    void ReplaceWithPhysicalKeys(string existingText, IReadOnlyList<PhysicalKeyStroke> strokes, string separator);

    void DeleteText(string existingText, string separator);

    void InjectPhysicalKeys(IReadOnlyList<PhysicalKeyStroke> strokes, string separator);

    void InjectText(string text, string separator);
}

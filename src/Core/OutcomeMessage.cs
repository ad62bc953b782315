/*
 * Builds the one-line result of a packing run: the yard or bank line with the name, then the
 * Layout and story notes.
 */
using ExiledToolkit.Kit;

namespace PackageBank.Core;

/// <summary>A packing run's one-line words.</summary>
public static class OutcomeMessage
{
    static string PackedUp(BankOutcome.PackedUp packed, bool isChinese)
    {
        var line = (packed.IsIntoBank ? Texts.PackedUpIntoBank : Texts.PackedUp).Say(isChinese, packed.Name);
        if (packed.IsInLayout) line = Join(line, Texts.LayoutNote, isChinese);
        if (packed.IsStory) line = Join(line, Texts.StoryNote, isChinese);
        return line;
    }

    /// <summary>
    /// Chinese sentences are joined with no space between them, English ones with a single space.
    /// </summary>
    static string Join(string line, Phrase note, bool isChinese) =>
        line + (isChinese ? "" : " ") + note.Pick(isChinese);
}

/*
 * Defines the immutable records that carry data between the game picker, backend translation
 * calls, OCR and the overlay: game entries, translation requests with context and results,
 * recognized lines with screen bounds, and positioned overlay text.
 */
using System.Drawing;

namespace JalroVex.Client.Models;

public sealed record GameSummary(string Id, string Title)
{
    /// <summary>
    /// List controls show the title instead of the record's default text.
    /// </summary>
    public override string ToString() => Title;
}

public sealed record TranslationContext(
    string GameId,
    string Kind,
    string? Speaker = null,
    int? MaxLength = null,
    string[]? Surrounding = null);

public sealed record TranslationRequest(
    string Source,
    TranslationContext Context);

public sealed record TranslationResult(
    string Source,
    string Target,
    bool FromCache,
    string? Model = null,
    string[]? UsedGlossaryTerms = null,
    string[]? Warnings = null);

public sealed record OcrLine(string Text, Rectangle Bounds);

public sealed record OverlayItem(string Text, Rectangle SourceBounds, int LineHeightPx);

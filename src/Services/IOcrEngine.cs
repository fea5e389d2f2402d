/*
 * Interface for on-device text recognition that turns one bitmap frame into recognized lines,
 * asynchronously and cancellably.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using JalroVex.Client.Models;

namespace JalroVex.Client.Services;

/// <summary>Local text recognition.</summary>
public interface IOcrEngine
{
    Task<IReadOnlyList<OcrLine>> RecognizeAsync(Bitmap frame, CancellationToken ct);
}

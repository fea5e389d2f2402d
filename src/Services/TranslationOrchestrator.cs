using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using JalroVex.Client.Config;
using JalroVex.Client.Models;

namespace JalroVex.Client.Services;

public sealed class TranslationOrchestrator
{
    private readonly IScreenCapture _capture;
    private readonly IOcrEngine _ocr;
    private readonly BackendClient _backend;
    private readonly TranslationCache _cache;
    private readonly string _gameId;
    private readonly int _minConfidenceChars;
    private readonly Action<IReadOnlyList<OverlayItem>, Size, System.Windows.Media.Imaging.BitmapSource> _render;
    private readonly Action<bool> _setBusy;
    private readonly int _minIntervalMs;
    private readonly int _maxIntervalMs;
    private readonly int _minBackendGapMs;
    private int _intervalMs;

    private long _lastFrameSig;
    private bool _hasRendered;
    private long _lastBackendTicks;

    private long _lastSig;
    private List<OverlayItem>? _lastItems;
    private System.Windows.Media.Imaging.BitmapSource? _lastFrameImage;

    /// <summary>Подпись только <i>переводимого</i> сейчас текста после фильтра. Изменения пикселей
    /// кадра без смены текста (индикатор загрузки, счётчик FPS, живая анимация) не считаются
    /// «изменением», иначе оркестратор оставался бы в быстром интервале опроса бесконечно.</summary>
    private string _lastTextSig = "";

    public TranslationOrchestrator(
        IScreenCapture capture,
        IOcrEngine ocr,
        BackendClient backend,
        TranslationCache cache,
        AppConfig config,
        string gameId,
        Action<IReadOnlyList<OverlayItem>, Size, System.Windows.Media.Imaging.BitmapSource> render,
        Action<bool> setBusy)
    {
        _capture = capture;
        _ocr = ocr;
        _backend = backend;
        _cache = cache;
        _gameId = gameId;
        _minConfidenceChars = config.MinConfidenceChars;
        _render = render;
        _setBusy = setBusy;
        // Polling is clamped so that 100 <= min <= max. The starting interval lies inside that
        // range, and the backend gap is never negative.
        _minIntervalMs = Math.Max(100, config.MinIntervalMs);
        _maxIntervalMs = Math.Max(_minIntervalMs, config.MaxIntervalMs);
        _minBackendGapMs = Math.Max(0, config.MinBackendGapMs);
        _intervalMs = Math.Clamp(config.PollIntervalMs, _minIntervalMs, _maxIntervalMs);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop. Every other exception is swallowed so the next tick
                // can retry.
                break;
            }
            catch
            {
                // Transient capture/OCR/network hiccups must not kill the loop.
            }

            try
            {
                await Task.Delay(_intervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Pending cache entries are written once the loop exits through cancellation.
        _cache.Flush();
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Дешёвый сырой кадр только для подписи.
        long sig;
        using (Bitmap raw = _capture.CaptureRaw()) sig = FrameSignature(raw);

        // The raw-frame check runs before the full capture and OCR. An unchanged frame costs only
        // a 32x32 downscale and a hash.
        if (_hasRendered && sig == _lastFrameSig)
        {
            GrowInterval();
            return; // кадр тот же, всё уже отрисовано
        }

        // The frame signature is stored only once this frame's text is handled. A tick that throws,
        // is throttled or gets no translation runs again on an identical frame.
        using var frame = _capture.Capture(); // полный кадр только при изменении

        // Строки OCR после фильтра: слишком короткие и уже переведённые отбрасываются.
        var lines = (await _ocr.RecognizeAsync(frame, ct))
            .Where(l => l.Text.Trim().Length >= _minConfidenceChars
                && !IsAlreadyTarget(l.Text.Trim())) // текст уже на целевом языке, переводить нечего
            .ToList();

        // Блоки до рендера и до подписи: сигнатура текста считается по тому, что
        // фактически переводится.
        var blocks = GroupIntoBlocks(lines);

        // Гейт по тексту. Кадр сменился, а текст, который мы переводим, тот же: ничего не делаем.
        string textSig = TextSignature(blocks);
        // The text gate runs after filtering and grouping, so frame-only changes such as
        // animation, a loading spinner or an FPS counter still back off polling. Until a backend
        // round succeeds, _lastTextSig is not updated, so the same text is retried on later ticks.
        if (_hasRendered && textSig == _lastTextSig)
        {
            _lastFrameSig = sig;
            GrowInterval();
            return;
        }

        var frameImage = ToBitmapSource(frame);

        // Сначала рисуем то, что есть: перевод из кэша или оригинал до ответа бэкенда.
        _render(BuildItems(blocks), _capture.FrameSize, frameImage);
        _hasRendered = true;
        // Any change in translatable text resets polling to the fastest interval. GrowInterval
        // then backs it off again on quiet ticks.
        _intervalMs = _minIntervalMs;

        // Строки, не попавшие в кэш. Дедупликация по тексту.
        var misses = MissesOf(blocks);
        if (misses.Count == 0)
        {
            // With every block already cached there is nothing to fetch, so the text counts as
            // handled and later identical text is skipped.
            _lastTextSig = textSig;
            _lastFrameSig = sig;
            return;
        }

        // Дроссель запросов к бэкенду.
        var now = Environment.TickCount64;
        // If the throttle is hit, the method returns with _lastTextSig unchanged. The next tick
        // with the same text then passes the gate and tries the backend again once the gap has
        // elapsed.
        if (now - _lastBackendTicks < _minBackendGapMs) return;
        _lastBackendTicks = now;

        _setBusy(true);
        try
        {
            var results = await _backend.TranslateAsync(misses, ct);
            // A failed round yields no results: the text stays unhandled and is sent again.
            if (results.Count == 0) return;
            foreach (var r in results) _cache.Set(r.Source, r.Target);
        }
        finally
        {
            _setBusy(false);
        }

        _render(BuildItems(blocks), _capture.FrameSize, frameImage);
        _cache.Flush();
        _lastTextSig = textSig;
        _lastFrameSig = sig;
    }

    /// <summary>Без изменений интервал опроса растёт до верхней границы.</summary>
    private void GrowInterval() =>
        _intervalMs = Math.Min(_maxIntervalMs, (int)(_intervalMs * 1.6) + 1);

    /// <summary>
    /// The signature covers block texts in reading order, so the same text at a new position does
    /// not count as a change.
    /// </summary>
    private static string TextSignature(List<Block> blocks) =>
        string.Join("\n", blocks.Select(b => b.Source));

    /// <summary>Подложки строим всегда: перевод из кэша, если он есть, иначе исходный текст.</summary>
    private List<OverlayItem> BuildItems(List<Block> blocks)
    {
        var items = new List<OverlayItem>(blocks.Count);
        foreach (var b in blocks)
        {
            // A block with no cached translation is shown in its source language rather than being
            // dropped.
            string text = _cache.TryGet(b.Source, out var hit) ? hit : b.Source;
            items.Add(new OverlayItem(text, b.Bounds, b.LineHeightPx));
        }
        return items;
    }

    private List<TranslationRequest> MissesOf(List<Block> blocks)
    {
        var misses = new List<TranslationRequest>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in blocks)
        {
            // Identical paragraphs appear in only one request, compared by exact ordinal string.
            if (!seen.Add(b.Source)) continue;
            if (!_cache.TryGet(b.Source, out _))
                misses.Add(new TranslationRequest(b.Source, new TranslationContext(_gameId, "subtitle")));
        }
        return misses;
    }

    /// <summary>
    /// Принудительный перевод текущего кадра. В отличие от тикового пути, здесь нет гейта по тексту
    /// и нет дросселя запросов: пользователь сам хочет получить перевод прямо сейчас. Повторный вызов
    /// на неизменённом кадре перерисовывает прошлый результат и не уходит в бэкенд.
    /// </summary>
    public async Task TranslateNowAsync(CancellationToken ct)
    {
        using var frame = _capture.Capture();

        // Кадр не изменился с прошлого прогона — перерисовываем тем же полным списком.
        long sig = FrameSignature(frame);
        // This reuse check uses the signature of the full capture, kept apart from the tick path's
        // raw-frame signature. A repeat call on the same frame skips both OCR and the backend.
        if (_lastItems is not null && _lastFrameImage is not null && sig == _lastSig)
        {
            // The stored full item list is redrawn, so the overlay matches the last on-demand
            // result.
            _render(_lastItems, _capture.FrameSize, _lastFrameImage);
            return;
        }

        _setBusy(true);
        try
        {
            var lines = (await _ocr.RecognizeAsync(frame, ct))
                .Where(l => l.Text.Trim().Length >= _minConfidenceChars
                    && !IsAlreadyTarget(l.Text.Trim())) // text already in target language, nothing to translate
                .ToList();

            var blocks = GroupIntoBlocks(lines);

            var misses = new List<TranslationRequest>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in blocks)
            {
                if (!seen.Add(b.Source)) continue; // тот же текст два раза — один запрос
                if (!_cache.TryGet(b.Source, out _))
                    misses.Add(new TranslationRequest(b.Source, new TranslationContext(_gameId, "subtitle")));
            }

            bool failed = false;
            if (misses.Count > 0)
            {
                var results = await _backend.TranslateAsync(misses, ct);
                foreach (var r in results) _cache.Set(r.Source, r.Target);
                // A failed round yields no results.
                failed = results.Count == 0;
            }

            // Полный список обратно в рендер — оверлей чистится, а не дополняется.
            var items = BuildItems(blocks);

            var frameImage = ToBitmapSource(frame);
            _render(items, _capture.FrameSize, frameImage);
            _cache.Flush();
            if (failed) return;

            // Запомнить результат: повторный вызов на неизменённом кадре больше не уходит в бэкенд
            _lastSig = sig;
            // The result is cached only after a successful render and backend round. Otherwise
            // nothing is stored, and the next call on the same frame does the full work again.
            _lastItems = items;
            _lastFrameImage = frameImage;
        }
        finally
        {
            _setBusy(false);
        }
    }

    // Объединение строк OCR в блоки подложки: соседние по вертикали строки, перекрывающиеся
    // по горизонтали, склеиваются одним пробелом в абзац, и абзац переводится целиком.
    private List<Block> GroupIntoBlocks(List<OcrLine> lines)
    {
        // Lines are sorted top-to-bottom, then left-to-right, so each paragraph grows downward and
        // is compared with its last line only.
        var ordered = lines.OrderBy(l => l.Bounds.Top).ThenBy(l => l.Bounds.Left).ToList();
        var paragraphs = new List<List<OcrLine>>();
        foreach (var line in ordered)
        {
            List<OcrLine>? home = null;
            foreach (var p in paragraphs)
            {
                // A line joins the first paragraph whose last line fits it. Otherwise it starts a
                // new paragraph, which lets side-by-side columns stay separate.
                if (SameParagraph(p[^1], line)) { home = p; break; }
            }
            if (home is null) paragraphs.Add(new List<OcrLine> { line });
            else home.Add(line);
        }

        var blocks = new List<Block>(paragraphs.Count);
        foreach (var p in paragraphs)
        {
            var source = Normalize(string.Join(" ", p.Select(l => l.Text)));
            // The length threshold is applied again after joining and normalising, because
            // collapsed whitespace can shorten the text.
            if (source.Length < _minConfidenceChars) continue; // слишком короткий блок не переводится
            int left = p.Min(l => l.Bounds.Left);
            int top = p.Min(l => l.Bounds.Top);
            int right = p.Max(l => l.Bounds.Right);
            int bottom = p.Max(l => l.Bounds.Bottom);
            var heights = p.Select(l => l.Bounds.Height).OrderBy(h => h).ToList();
            // For an even count the upper middle is taken. Heights 10,12,14,20 give index 2, so
            // 14. The Max keeps the value at least 1 px.
            int lineHeight = Math.Max(1, heights[heights.Count / 2]); // медиана высот строк группы
            blocks.Add(new Block(source, new Rectangle(left, top, right - left, bottom - top), lineHeight));
        }
        return blocks;
    }

    /// <summary>
    /// Соседние боксы одного абзаца: строки перекрываются по горизонтали, зазор по вертикали
    /// не больше 0.8 средней высоты строки.
    /// </summary>
    private static bool SameParagraph(OcrLine prev, OcrLine cur)
    {
        double avgH = (prev.Bounds.Height + cur.Bounds.Height) / 2.0;
        // Zero-height or zero-width boxes never merge, which avoids degenerate ratios.
        if (avgH <= 0) return false;
        double dv = cur.Bounds.Top - prev.Bounds.Bottom;
        // The vertical gap may reach 0.8 of the average height, and lines may overlap by up to one
        // average height. Heights 20 and 20 accept a gap of -20..16 px.
        if (dv > avgH * 0.8 || dv < -avgH) return false;
        int overlap = Math.Min(prev.Bounds.Right, cur.Bounds.Right) - Math.Max(prev.Bounds.Left, cur.Bounds.Left);
        int minW = Math.Min(prev.Bounds.Width, cur.Bounds.Width);
        if (minW <= 0) return false;
        // Widths 100 and 60 need more than 18 px of horizontal overlap.
        return overlap > minW * 0.3; // перекрытие больше 30% ширины более узкой строки
    }

    /// <summary>
    /// Строка, в которой кириллицы больше латиницы, считается уже переведённой.
    /// </summary>
    private static bool IsAlreadyTarget(string s)
    {
        int cyr = 0, lat = 0;
        foreach (char c in s)
        {
            // Only U+0400..U+04FF and ASCII letters are counted. Digits, punctuation and other
            // scripts are ignored, so a string with no letters gives 0 > 0, which is false, and is
            // still sent for translation.
            if (c >= '\u0400' && c <= '\u04FF') cyr++;
            else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) lat++;
        }
        return cyr > lat;
    }

    // Нормализованный текст строки: NFC и схлопывание пробельных последовательностей.
    private static string Normalize(string text) =>
        WhitespaceRun.Replace(text.Normalize().Trim(), " ");

    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Дешёвая подпись кадра: уменьшение до 32×32 и FNV-1a по старшим 4 битам на канал.
    /// </summary>
    private static long FrameSignature(Bitmap src)
    {
        // Downscaling to 32x32 with bilinear filtering averages out small pixel changes before
        // hashing.
        using var small = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            g.DrawImage(src, 0, 0, 32, 32);
        }
        var bd = small.LockBits(new Rectangle(0, 0, 32, 32), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // The stride may include padding, and the padding bytes are hashed too. They are the
            // same on every call, so they do not change the comparison.
            int bytes = bd.Stride * 32;
            var pix = new byte[bytes];
            Marshal.Copy(bd.Scan0, pix, 0, bytes);
            // These are the 64-bit FNV-1a offset basis and prime. Multiplication wraps silently in
            // the default unchecked context.
            const long offset = 1469598103934665603L;
            const long prime = 1099511628211L;
            long h = offset;
            for (int i = 0; i < pix.Length; i++)
            {
                // Dropping the low nibble means a channel change from 0x37 to 0x3A keeps the
                // signature, while 0x3F to 0x40 changes it.
                var q = (byte)(pix[i] & 0xF0); // младший полубайт отбрасывается: мелкий шум не меняет подпись
                h ^= q;
                h *= prime;
            }
            return h;
        }
        finally
        {
            small.UnlockBits(bd);
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The pixels are locked as 32bpp ARGB, which is BGRA in memory, matching Bgra32.
            // BitmapSource.Create copies the buffer, so unlocking afterwards is allowed.
            var src = System.Windows.Media.Imaging.BitmapSource.Create(
                bmp.Width, bmp.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * bmp.Height, data.Stride);
            // Freezing makes the image usable from the UI thread even though it was created on the
            // polling thread.
            src.Freeze();
            return src;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    private sealed record Block(string Source, Rectangle Bounds, int LineHeightPx);
}

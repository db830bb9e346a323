/*
 * Wraps one native OP recognition handle around an in-memory BMP and a private dot-matrix glyph
 * dictionary, and runs every public operation under one lock. Callers load an image with SetImage
 * first, then run color, image, text and OCR searches or extract glyphs from regions that must lie
 * inside it. Plain RRGGBB color rules go straight to the native engine. HSV, '#' grayscale and
 * "b@" background rules are evaluated in managed code into a 0/1 mask, which is re-encoded as a
 * black-on-white BMP and searched by a short-lived child session. Dictionary edits are built in
 * whichever of two private slots is idle and then switched in, while a third slot holds a
 * size-ordered copy for near-exact recognition; native text results are parsed, range-checked and
 * capped here.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DesktopAutomation;

/// <summary>提供一个应用独占的小型 OP 离线识别会话。</summary>
public sealed class ImageVisionSession : IDisposable
{
    /// <summary>
    /// Accepts one or more six-digit hex colors, each optionally followed by '-' and a second
    /// six-digit value, joined by '|'. For example "ff0000-101010|00ff00" passes, while HSV, '#'
    /// grayscale or "b@" rules do not and are sent to the managed mask path instead.
    /// </summary>
    private static readonly Regex Colors = new("\\A[0-9a-f]{6}(?:-[0-9a-f]{6})?(?:\\|[0-9a-f]{6}(?:-[0-9a-f]{6})?)*\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly six hex digits; used for the delta color of image searches, which takes no ranges
    /// and no alternatives.
    /// </summary>
    private static readonly Regex Rgb = new("\\A[0-9a-f]{6}\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// No BOM is emitted and invalid bytes throw, so ReadTextDictionary gets a
    /// DecoderFallbackException for non-UTF-8 input and can fall back to the Chinese code page.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// The active dictionary alternates between slots 1 and 2, so ReplaceDictionary can fill the
    /// idle slot completely before switching to it.
    /// </summary>
    private const int FirstPrivateSlot = 1;
    private const int SecondPrivateSlot = 2;
    /// <summary>
    /// Slot used only on the throwaway handle that imports format-0 binary dictionaries.
    /// </summary>
    private const int ImportSlot = 99;
    /// <summary>
    /// Equal to Int16.MaxValue, the largest count the Int16 header field of the binary dictionary
    /// format can hold.
    /// </summary>
    private const int MaxGlyphs = 32767;
    /// <summary>
    /// Holds the ordered copy that WithRecognitionDictionary builds when similarity is above
    /// ExactSimilarityThreshold.
    /// </summary>
    private const int RecognitionDictionarySlot = 3;
    /// <summary>
    /// Similarities strictly above this value select the ordered copy in slot 3.
    /// RecognitionSimilarity clamps non-exact requests to this value, so those requests keep using
    /// the active slot.
    /// </summary>
    private const double ExactSimilarityThreshold = 0.99999;
    /// <summary>
    /// A color range that selects only pure black, the ink color EncodeRecognitionMask writes into
    /// the child session's image.
    /// </summary>
    private const string BinaryInk = "000000-000000";
    /// <summary>
    /// Caps on the hits returned by one search and on templates or color rules per call. Exceeding
    /// the hit cap throws; results are not silently truncated.
    /// </summary>
    public const int MaximumSearchResults = 1800;
    public const int MaximumSearchTemplates = 32;
    /// <summary>
    /// Per-file and total byte limits for the template files that FindAllImages reads (16 MiB and
    /// 64 MiB).
    /// </summary>
    private const int MaximumTemplateFileBytes = 16777216;
    private const int MaximumTemplateLoadBytes = 67108864;
    /// <summary>
    /// Upper bound on the candidate top-left positions summed over all templates in one
    /// FindAllImages call.
    /// </summary>
    private const int MaximumSearchImagePositions = 16777216;
    private const int MaximumSearchColorPoints = 128;
    /// <summary>
    /// Word grouping and block extraction work on at most this many pixels, and on at most
    /// MaxWordDimension pixels per side.
    /// </summary>
    private const int MaxWordPixels = 4194304;
    private const int MaxWordDimension = 8192;
    private const int MaxWordResults = 1800;
    /// <summary>
    /// Upper bound on area pixels times dictionary glyph count before native OCR is attempted.
    /// </summary>
    private const long MaxNativeWordWork = 536870912L;
    /// <summary>
    /// Shared budget of pixel comparisons for glyph matching. It is also the pixel cap for the
    /// managed color path and for total template pixels.
    /// </summary>
    private const long MaxWordPixelChecks = 16777216L;

    /// <summary>
    /// Guards the handle, the image fields and the active slot. Public methods take it, and helpers
    /// that call other public methods rely on C# locks being re-entrant.
    /// </summary>
    private readonly object gate = new();
    private readonly OpHandle handle;
    /// <summary>
    /// Slot the native handle is currently using. After the constructor, only ReplaceDictionary
    /// changes it.
    /// </summary>
    private int dictionarySlot = FirstPrivateSlot;
    /// <summary>
    /// Stays zero until SetImage succeeds; CheckRegion treats zero as "no image loaded".
    /// </summary>
    private int imageWidth;
    private int imageHeight;
    /// <summary>
    /// Managed copy of the last loaded BMP, read pixel by pixel by the advanced color rules in
    /// GetRecognitionPreview.
    /// </summary>
    private byte[]? recognitionFrame;
    /// <summary>
    /// Tells WithRecognitionDictionary whether slot 3 still mirrors the active dictionary; every
    /// dictionary change resets it to false.
    /// </summary>
    private bool recognitionDictionaryReady;
    /// <summary>
    /// Builds a 0/1 mask of the region, where 1 means ink. Text after the first comma of color is
    /// dropped, and a leading "b@" flips the result. Plain RGB rules use the native preview; other
    /// rules are matched in managed code against the retained BMP. Example: "b@ff0000" marks every
    /// pixel that the native preview for ff0000 left as 0.
    /// </summary>
    public BinaryPreview GetRecognitionPreview(Region area, string color, double similarity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(color);
        CheckSimilarity(similarity);
        var recognitionColor = RecognitionColor(color);
        // Case-insensitive prefix test. The prefix and any following spaces are removed before the
        // rule is parsed.
        var invert = recognitionColor.StartsWith("b@", StringComparison.OrdinalIgnoreCase);
        if (invert) recognitionColor = recognitionColor[2..].Trim();
        lock (gate)
        {
            CheckRegion(area);
            if (Colors.IsMatch(recognitionColor))
            {
                // The native preview checks the color and similarity again and marks ink with 1;
                // inversion is applied here afterwards, on the returned array.
                var preview = GetBinaryPreview(area, recognitionColor, similarity);
                if (invert)
                {
                    for (var index = 0; index < preview.Pixels.Length; index++) preview.Pixels[index] = preview.Pixels[index] == 0 ? (byte)1 : (byte)0;
                }
                return preview;
            }
            // Advanced rules are checked per pixel in managed code, so the area is capped at
            // 16,777,216 pixels. For example, 4096 × 4097 is already rejected.
            if ((long)area.Width * area.Height > MaxWordPixelChecks) throw new AutomationException("color_area_too_large", "高级色彩模式最多处理 16,777,216 个像素，请缩小选区。");
            var frame = recognitionFrame ?? throw new InvalidOperationException("原图尚未就绪。");
            var criteria = recognitionColor.Split('|', StringSplitOptions.TrimEntries);
            if (criteria.Length > MaximumSearchTemplates) throw new ArgumentException("最多支持 32 项色彩规则。", nameof(color));
            // The first rule decides the mode. A leading '#' makes every rule grayscale, and
            // ColorCriterion.Parse then rejects any rule that lacks '#'.
            var grayscale = criteria[0].StartsWith('#');
            var parsed = Array.ConvertAll(criteria, value => ColorCriterion.Parse(value, grayscale));
            // The header field at offset 28 is bits per pixel; after dividing by 8 this variable
            // holds bytes per pixel, which is 3 or 4 for frames that ValidateBmp accepted.
            var bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(28)) / 8;
            // BMP rows are padded to a multiple of 4 bytes. For example, width 5 at 3 bytes per
            // pixel is 15 bytes, rounded up to 16.
            var rowStride = (imageWidth * bitsPerPixel + 3) & ~3;
            // Offset 10 holds where the pixel data starts. The checked conversion throws instead
            // of wrapping when the value is too large.
            var firstPixel = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(10)));
            // A negative height at offset 22 marks a top-down bitmap. Otherwise row y is stored at
            // imageHeight - y - 1, so y = 0 in a 100-row image maps to stored row 99.
            var topDown = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(22)) < 0;
            var mask = new byte[area.Width * area.Height];
            var destination = 0;
            for (var y = area.Y; y < area.Y + area.Height; y++)
            {
                var row = firstPixel + (topDown ? y : imageHeight - y - 1) * rowStride + area.X * bitsPerPixel;
                for (var x = 0; x < area.Width; x++)
                {
                    // Pixels are stored blue, green, red. In 32-bit frames the fourth byte is
                    // skipped because the step per pixel is 4.
                    var blue = frame[row];
                    var green = frame[row + 1];
                    var red = frame[row + 2];
                    // Grayscale puts the integer average of the three channels (0–255) in First.
                    // Color converts to hue 0–360, and saturation and value 0–100.
                    var components = grayscale
                        ? new ColorComponents((red + green + blue) / 3, 0, 0)
                        : ColorComponents.FromRgb(red, green, blue);
                    var matched = false;
                    foreach (var criterion in parsed)
                    {
                        if (criterion.Contains(components))
                        {
                            matched = true;
                            break;
                        }
                    }
                    // XOR with invert: a background rule marks exactly the pixels that no
                    // criterion contains.
                    mask[destination++] = (byte)(matched != invert ? 1 : 0);
                    row += bitsPerPixel;
                }
            }
            return new BinaryPreview(area.Width, area.Height, mask);
        }
    }

    /// <summary>
    /// Reports the first inked pixel in row-major order. Example: in a 10-wide area whose first 1
    /// is at index 23, the result is (X + 3, Y + 2). Plain RGB rules use native FindColor instead;
    /// both paths report index 0.
    /// </summary>
    public Match? FindRecognitionColor(Region area, string color, double similarity)
    {
        if (Colors.IsMatch(color)) return FindColor(area, color, similarity);
        var mask = GetRecognitionPreview(area, color, similarity);
        var index = Array.IndexOf(mask.Pixels, (byte)1);
        return index < 0 ? null : new Match(area.X + index % area.Width, area.Y + index / area.Width, 0);
    }

    /// <summary>
    /// Keeps only the text before the first comma, trimmed; the rest is used only as the line
    /// separator in the options overload of Ocr. For example, "#80-20,|" gives "#80-20".
    /// </summary>
    private static string RecognitionColor(string color)
    {
        var start = color.IndexOf(',');
        return (start < 0 ? color : color[..start]).Trim();
    }

    /// <summary>
    /// Checks the region and, when asked, a non-empty dictionary before any pixel work. It then
    /// builds the mask and hands it to InRecognitionMask while still holding this session's lock.
    /// </summary>
    private T InRecognitionFrame<T>(Region area, string color, double similarity, bool includeDictionary, Func<ImageVisionSession, Region, T> work)
    {
        lock (gate)
        {
            CheckRegion(area);
            if (includeDictionary) RequireDictionary();
            var mask = GetRecognitionPreview(area, color, similarity);
            return InRecognitionMask(mask, includeDictionary, work);
        }
    }

    /// <summary>
    /// Runs work against a temporary child session whose image is the mask, so native text and
    /// glyph functions can act on managed color rules. The child gets the active glyphs when asked,
    /// and work receives a region covering the whole mask. Results are in mask-local coordinates,
    /// so callers add the original area offset. The child and its handle are disposed when work
    /// returns or throws.
    /// </summary>
    private T InRecognitionMask<T>(BinaryPreview mask, bool includeDictionary, Func<ImageVisionSession, Region, T> work)
    {
        using var view = new ImageVisionSession();
        view.SetImage(EncodeRecognitionMask(mask), mask.Width, mask.Height);
        // The child reads its glyphs from this session's active slot, so both sessions recognize
        // with the same dictionary.
        if (includeDictionary) view.ReplaceDictionary(ReadGlyphs(handle, dictionarySlot));
        return work(view, new Region(0, 0, mask.Width, mask.Height));
    }

    /// <summary>
    /// Writes a 24-bit top-down BMP with a 54-byte header (a 14-byte file header plus a 40-byte
    /// info header). Ink becomes black (0) and background white (255) in all three channels.
    /// Example: a 5 × 2 mask has 16-byte rows, giving an 86-byte file.
    /// </summary>
    private static byte[] EncodeRecognitionMask(BinaryPreview mask)
    {
        var stride = (mask.Width * 3 + 3) & ~3;
        var data = new byte[checked(54 + stride * mask.Height)];
        data[0] = 0x42;
        data[1] = 0x4d;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(2), data.Length);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(18), mask.Width);
        // The negative height makes the rows top-down, matching the row order of mask.Pixels.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(22), -mask.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(26), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(28), 24);
        for (var y = 0; y < mask.Height; y++)
        {
            for (var x = 0; x < mask.Width; x++)
            {
                var value = mask.Pixels[y * mask.Width + x] == 0 ? (byte)255 : (byte)0;
                data.AsSpan(54 + stride * y + x * 3, 3).Fill(value);
            }
        }
        return data;
    }

    /// <summary>创建会话，并隔离本应用的活动字库。</summary>
    public ImageVisionSession()
    {
        // Slot 1 is cleared and made active, so the session starts with an empty dictionary of its
        // own. If that fails, the handle is released before throwing, because the half-built
        // object is never returned.
        handle = CreateHandle();
        if (Native.OpClearDict(handle, dictionarySlot) != 1 || OpNative.OpUseDict(handle, dictionarySlot) != 1)
        {
            handle.Dispose();
            throw new AutomationException("dictionary_init_failed", "无法创建私有点阵字库。");
        }
    }

    /// <summary>把 24 位未压缩 BMP 载入离线识别引擎。</summary>
    public void SetImage(byte[] bmp, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(bmp);
        lock (gate)
        {
            CheckDisposed();
            // The caller's array is cloned before validation, so later changes to it cannot alter
            // the stored frame that the managed color path reads.
            var data = (byte[])bmp.Clone();
            ValidateBmp(data, width, height);
            // The clone is pinned so its address stays fixed while it is handed to the engine as a
            // "mem:0x" input string holding the address in hex; the pin is released when the call
            // returns.
            var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var address = pinned.AddrOfPinnedObject();
                var input = "mem:0x" + address.ToString("X", CultureInfo.InvariantCulture);
                if (OpNative.OpSetDisplayInput(handle, input) != 1) throw new AutomationException("image_invalid", "无法把 BMP 载入识别引擎。");
                // Size and frame are recorded only after the engine accepts the input, so a failed
                // load leaves the previous image state in place.
                imageWidth = width;
                imageHeight = height;
                recognitionFrame = data;
            }
            finally
            {
                pinned.Free();
            }
        }
    }

    /// <summary>加载并取代唯一的活动字库。</summary>
    public void LoadDictionary(string path)
    {
        lock (gate)
        {
            CheckDisposed();
            var bytes = File.ReadAllBytes(path);
            // Treated as binary when the data is at least 8 bytes long, byte 1 is zero and byte 0
            // (the format byte) is 0 or 1; anything else is read as text. An empty binary
            // dictionary is accepted, an empty text one is rejected.
            var binary = bytes.Length >= 8 && bytes[1] == 0 && bytes[0] <= 1;
            var glyphs = binary ? ReadBinaryDictionary(bytes) : ReadTextDictionary(bytes);
            if (!binary && glyphs.Length == 0) throw new AutomationException("dictionary_invalid", "字库没有可读取的字形。");
            // ReplaceDictionary builds the glyphs in the idle slot, so a load that fails part way
            // leaves the current dictionary active.
            ReplaceDictionary(glyphs);
        }
    }

    /// <summary>
    /// Returns a snapshot read from the native slot at call time; later edits do not change the
    /// returned list.
    /// </summary>
    public IReadOnlyList<GlyphEntry> GetGlyphs()
    {
        lock (gate)
        {
            CheckDisposed();
            return Array.AsReadOnly(ReadGlyphs(handle, dictionarySlot));
        }
    }

    /// <summary>添加一个经 OP 验证并规范化的字形；成功返回前不改变当前字库。</summary>
    public void AddGlyph(GlyphEntry entry)
    {
        lock (gate)
        {
            CheckDisposed();
            // Normalization and the label check run before the count check, so an invalid entry
            // throws before the dictionary is touched. Unlike AddDistinctGlyphs, no
            // duplicate-shape check is made.
            var normalized = NormalizeGlyph(entry);
            if (OpNative.OpGetDictCount(handle, dictionarySlot) >= MaxGlyphs) throw new AutomationException("dictionary_full", "字库已达到 OP 支持的字形数量上限。");
            if (Native.OpAddDict(handle, dictionarySlot, normalized.Data) != 1) throw new AutomationException("glyph_invalid", "无法添加点阵字形。");
            // Any change to the active slot makes the ordered copy in slot 3 stale.
            recognitionDictionaryReady = false;
        }
    }

    /// <summary>
    /// Adds only glyphs whose shape (everything after the label) is new, both against the current
    /// dictionary and among the candidates, and returns how many were added. Example: two
    /// candidates with identical bits labelled "a" and "b" add only "a". All candidates are
    /// normalized before the single ReplaceDictionary, so one bad entry throws and nothing is
    /// added.
    /// </summary>
    public int AddDistinctGlyphs(IEnumerable<GlyphEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var candidates = entries.ToArray();
        lock (gate)
        {
            CheckDisposed();
            var current = ReadGlyphs(handle, dictionarySlot).ToList();
            var existingCount = current.Count;
            var shapes = current.Select(entry => GlyphShape(entry.Data)).ToHashSet(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                var normalized = NormalizeGlyph(candidate);
                if (shapes.Add(GlyphShape(normalized.Data))) current.Add(normalized);
            }
            var added = current.Count - existingCount;
            if (added > 0) ReplaceDictionary(current);
            return added;
        }
    }

    public void RemoveGlyph(int index) => RemoveGlyphs([index]);

    /// <summary>
    /// Duplicate indices collapse in the set, and every index is range-checked before anything
    /// changes; the remaining glyphs keep their order. An empty set returns without reading the
    /// dictionary.
    /// </summary>
    public void RemoveGlyphs(IEnumerable<int> indices)
    {
        ArgumentNullException.ThrowIfNull(indices);
        var positions = indices.ToHashSet();
        lock (gate)
        {
            CheckDisposed();
            if (positions.Count == 0) return;
            var current = ReadGlyphs(handle, dictionarySlot);
            foreach (var index in positions)
            {
                ArgumentOutOfRangeException.ThrowIfNegative(index);
                ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, current.Length);
            }
            ReplaceDictionary(current.Where((_, index) => !positions.Contains(index)).ToArray());
        }
    }

    /// <summary>
    /// Sorts by label using zh-CN culture rules and ignoring case. OrderBy is stable, so glyphs
    /// with equal labels keep their relative order. Returns false and leaves the dictionary alone
    /// when the order is already the same, comparing entry by entry.
    /// </summary>
    public bool SortGlyphs(bool descending)
    {
        lock (gate)
        {
            CheckDisposed();
            var current = ReadGlyphs(handle, dictionarySlot);
            var comparer = StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), ignoreCase: true);
            var sorted = descending
                ? current.OrderByDescending(entry => entry.Text, comparer).ToArray()
                : current.OrderBy(entry => entry.Text, comparer).ToArray();
            if (current.AsSpan().SequenceEqual(sorted)) return false;
            ReplaceDictionary(sorted);
            return true;
        }
    }

    /// <summary>
    /// Replaces only the label: the new text is joined to everything from the first '$' of the
    /// stored data, so size, point count and bits are kept. Example: renaming "a$12,10,40$…" to "b"
    /// gives "b$12,10,40$…".
    /// </summary>
    public void RenameGlyph(int index, string text)
    {
        ValidateGlyphText(text);
        lock (gate)
        {
            CheckDisposed();
            var current = ReadGlyphs(handle, dictionarySlot);
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, current.Length);
            var original = current[index].Data;
            current[index] = new GlyphEntry(text, text + original[original.IndexOf('$')..]);
            ReplaceDictionary(current);
        }
    }

    /// <summary>
    /// Clears the active slot in place instead of swapping slots.
    /// </summary>
    public void ClearDictionary()
    {
        lock (gate)
        {
            CheckDisposed();
            if (Native.OpClearDict(handle, dictionarySlot) != 1) throw new AutomationException("dictionary_clear_failed", "无法清空点阵字库。");
            recognitionDictionaryReady = false;
        }
    }

    /// <summary>
    /// Writes to a randomly named hidden file in the target's directory, then moves it over the
    /// target, so the destination is replaced by one move rather than rewritten in place. The
    /// finally block deletes the temporary file; after a successful move it is already gone, and
    /// File.Delete does not throw for a missing file.
    /// </summary>
    public void SaveDictionary(string path)
    {
        var finalPath = Path.GetFullPath(path);
        // Placed beside the target, so the final move is a rename within one directory.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(finalPath)!, $".op-{Guid.NewGuid():N}.dict");
        lock (gate)
        {
            CheckDisposed();
            try
            {
                // The empty form is format 1 with count 0 and a complement field of 0 ^ 1 = 1, the
                // same header ReadOrderedDictionary accepts.
                if (OpNative.OpGetDictCount(handle, dictionarySlot) == 0)
                {
                    // OP treats an empty dictionary as requiring a file name during serialization.
                    // Emit its empty canonical form directly so clearing works without a dummy glyph.
                    File.WriteAllBytes(temporaryPath, [1, 0, 0, 0, 1, 0, 0, 0]);
                }
                else if (Native.OpSaveDict(handle, dictionarySlot, temporaryPath) != 1)
                {
                    throw new AutomationException("dictionary_save_failed", "无法保存 OP 二进制点阵字库。");
                }
                File.Move(temporaryPath, finalPath, overwrite: true);
            }
            finally
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>从图像选区取出规范化的单字点阵及其字符。</summary>
    public GlyphEntry ExtractGlyph(Region area, string color, double similarity, string text)
    {
        // Asks the engine for one glyph covering the whole region, labelled with text. An empty
        // reply means no ink matched the color inside the region.
        ValidateGlyphText(text);
        CheckRecognition(color, similarity);
        lock (gate)
        {
            CheckRegion(area);
            var result = ReadString(Native.OpFetchWordEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity, text));
            if (result.Length == 0) throw new AutomationException("glyph_not_found", "选区内没有可提取的点阵，请调整选区或颜色。");
            return ParseGlyph(result);
        }
    }

    /// <summary>
    /// Lets the engine split the region into glyphs; 1, 2 and 0 fill the minWidth, minHeight and
    /// padding parameters. Exactly one glyph is required per character of text, so "abc" must yield
    /// three glyphs, taken in the engine's order.
    /// </summary>
    public IReadOnlyList<GlyphEntry> ExtractGlyphs(Region area, string color, double similarity, string text)
    {
        ValidateBatchLabel(text);
        CheckRecognition(color, similarity);
        lock (gate)
        {
            CheckRegion(area);
            var result = ReadString(Native.OpFetchWordsEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity, text, 1, 2, 0));
            var entries = result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (entries.Length != text.Length) throw new AutomationException("glyph_count_mismatch", "选区中分割出的字形数量与标注文字不一致。");
            return Array.AsReadOnly(Array.ConvertAll(entries, ParseGlyph));
        }
    }

    /// <summary>
    /// Returns the engine's binarized view of the region; the point-count out value is ignored.
    /// </summary>
    public BinaryPreview GetBinaryPreview(Region area, string color, double similarity)
    {
        CheckRecognition(color, similarity);
        lock (gate)
        {
            CheckRegion(area);
            var result = ReadString(Native.OpGetBinaryPreview(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity, out _));
            return ParsePreview(result, false);
        }
    }

    /// <summary>
    /// Renders stored glyph data as a 0/1 grid. The engine reports invalid data through status
    /// rather than through the returned string.
    /// </summary>
    public BinaryPreview PreviewGlyph(GlyphEntry entry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Data);
        lock (gate)
        {
            CheckDisposed();
            var result = ReadString(Native.OpGetWordPreview(handle, entry.Data, out var status));
            if (status != 1) throw new AutomationException("glyph_invalid", "无法预览无效的点阵字形。");
            return ParsePreview(result, true);
        }
    }

    /// <summary>
    /// Recognizes text with the active dictionary, or with the ordered copy when similarity is
    /// above 0.99999.
    /// </summary>
    public string Ocr(Region area, string color, double similarity)
    {
        CheckRecognition(color, similarity);
        lock (gate)
        {
            CheckRegion(area);
            return WithRecognitionDictionary(similarity, () => ReadString(OpNative.OpOcr(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity)));
        }
    }

    /// <summary>
    /// The native index and coordinates become a Match only when the index is not negative and the
    /// point lies inside the area.
    /// </summary>
    public Match? FindText(Region area, string color, double similarity, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (text.Contains('\0')) throw new ArgumentException("查找文字不能包含空字符。", nameof(text));
        CheckRecognition(color, similarity);
        lock (gate)
        {
            CheckRegion(area);
            return WithRecognitionDictionary(similarity, () => ToMatch(OpNative.OpFindStr(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, text, color, similarity, out var x, out var y), x, y, area));
        }
    }

    /// <summary>
    /// The native call returns 1 on a hit. That is mapped to index 0 and a miss to -1, so ToMatch
    /// can return null.
    /// </summary>
    public Match? FindColor(Region area, string color, double similarity)
    {
        CheckRecognition(color, similarity);
        lock (gate)
        {
            CheckRegion(area);
            var found = OpNative.OpFindColor(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity, 0, out var x, out var y) == 1 ? 0 : -1;
            return ToMatch(found, x, y, area);
        }
    }

    /// <summary>
    /// The template is registered under a fresh random name and freed in finally, whether or not
    /// the search succeeds. A template wider or taller than the area returns null without
    /// searching.
    /// </summary>
    public Match? FindImage(Region area, string templatePath, double similarity, string deltaColor)
    {
        ArgumentNullException.ThrowIfNull(deltaColor);
        if (!Rgb.IsMatch(deltaColor)) throw new ArgumentException("图片色差须为六位十六进制 RGB。", nameof(deltaColor));
        CheckSimilarity(similarity);
        lock (gate)
        {
            CheckRegion(area);
            var templateBits = File.ReadAllBytes(templatePath);
            var template = Guid.NewGuid().ToString("N");
            if (OpNative.OpLoadMemPic(handle, template, templateBits, templateBits.Length) != 1)
                throw new AutomationException("template_invalid", "找图模板无法解码，请使用有效的 BMP、PNG 或 JPG 文件。");
            try
            {
                if (OpNative.OpGetPicSize(handle, template, out var width, out var height) != 1 || width <= 0 || height <= 0)
                    throw new AutomationException("template_invalid", "无法取得找图模板的尺寸。");
                if (width > area.Width || height > area.Height) return null;
                // 单图查找的历史 API 会把旁路方向固定视为 0。
                var found = OpNative.OpFindPic(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, template, deltaColor, similarity, 0, out var x, out var y);
                return ToMatch(found, x, y, area);
            }
            finally
            {
                OpNative.OpFreePic(handle, template);
            }
        }
    }

    /// <summary>
    /// Taking the lock makes disposal wait for a running operation. Afterwards CheckDisposed sees
    /// the closed handle and throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (gate) handle.Dispose();
    }

    /// <summary>
    /// An invalid handle is still disposed before the exception is thrown.
    /// </summary>
    private static OpHandle CreateHandle()
    {
        var handle = OpNative.OpCreate();
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        throw new AutomationException("init_failed", "无法创建离线识别会话。");
    }

    /// <summary>
    /// Accepts only uncompressed 24- or 32-bit BMPs whose header width and absolute height equal
    /// the stated size, and whose pixel data fits in the buffer; top-down files with a negative
    /// height pass. Example: width 5 at 24 bits has rows of ((120 + 31) / 32) × 4 = 16 bytes, so 3
    /// rows need offset + 48 bytes.
    /// </summary>
    private static void ValidateBmp(ReadOnlySpan<byte> bmp, int width, int height)
    {
        if (width <= 0 || height <= 0 || width > 67108863 || (long)width * height > 536870911)
            throw new ArgumentOutOfRangeException(nameof(width), "图像尺寸超出 OP 支持范围。");
        if (bmp.Length < 54 || bmp[0] != 'B' || bmp[1] != 'M') throw new ArgumentException("输入必须是完整的 BMP 图像。", nameof(bmp));
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(bmp[10..]);
        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(bmp[14..]);
        var bitmapWidth = BinaryPrimitives.ReadInt32LittleEndian(bmp[18..]);
        // The absolute value is taken in long so that Int32.MinValue does not overflow.
        var bitmapHeight = Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(bmp[22..]));
        var planes = BinaryPrimitives.ReadUInt16LittleEndian(bmp[26..]);
        var bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(bmp[28..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(bmp[30..]);
        if (headerSize < 40 || offset < 14 + headerSize || bitmapWidth != width || bitmapHeight != height || planes != 1 || (bitsPerPixel != 24 && bitsPerPixel != 32) || compression != 0)
            throw new ArgumentException("BMP 须为尺寸一致的 24 位或 32 位未压缩图像。", nameof(bmp));
        var stride = ((long)width * bitsPerPixel + 31) / 32 * 4;
        if (offset + stride * height > bmp.Length) throw new ArgumentException("BMP 的像素数据不完整。", nameof(bmp));
    }

    /// <summary>
    /// Decodes by BOM: UTF-16 little- or big-endian, otherwise strict UTF-8 with an optional BOM,
    /// and code page 54936 when the bytes are not valid UTF-8. Each non-empty trimmed line is
    /// normalized by the engine, so one bad line throws and nothing is loaded. It is an instance
    /// method because normalization needs this session's handle.
    /// </summary>
    private GlyphEntry[] ReadTextDictionary(byte[] data)
    {
        string text;
        if (data.AsSpan().StartsWith(Encoding.Unicode.GetPreamble()))
            text = Encoding.Unicode.GetString(data.AsSpan(2));
        else if (data.AsSpan().StartsWith(Encoding.BigEndianUnicode.GetPreamble()))
            text = Encoding.BigEndianUnicode.GetString(data.AsSpan(2));
        else
        {
            try
            {
                text = StrictUtf8.GetString(data).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                // OP 的旧文本字库在简体中文 Windows 的 ACP 936 上保存。
                text = CodePagesEncodingProvider.Instance.GetEncoding(54936)!.GetString(data);
            }
        }
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Select(NormalizeGlyph).ToArray();
    }

    /// <summary>
    /// Format 1 is parsed in managed code. Format 0 is loaded into a fresh scratch handle and read
    /// back through the engine. The static ImportGate lets only one such import run at a time
    /// across all sessions.
    /// </summary>
    private static GlyphEntry[] ReadBinaryDictionary(byte[] data)
    {
        if (data[0] == 1) return ReadOrderedDictionary(data);
        lock (ImportGate)
        {
            using var scratch = CreateHandle();
            // The engine parses the format-0 bytes into slot 99 of the scratch handle; a return
            // other than 1 means the data was rejected.
            if (Native.OpSetMemDict(scratch, ImportSlot, data, data.Length) != 1) throw new AutomationException("dictionary_invalid", "OP 二进制字库损坏或版本无效。");
            try { return ReadGlyphs(scratch, ImportSlot); }
            finally { OpNative.OpSetDict(scratch, ImportSlot, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "empty.dict")); }
        }
    }

    /// <summary>
    /// Format-1 layout, read in managed code so glyph order is kept. The header has a format byte,
    /// an Int16 count at offset 2, and an Int32 at offset 4 that must equal count ^ 1. Each record
    /// holds width, height, a UInt16 point count, a 16-byte UTF-16 label, and then ceil(width *
    /// height / 8) bytes of bits.
    /// </summary>
    private static GlyphEntry[] ReadOrderedDictionary(ReadOnlySpan<byte> data)
    {
        var count = BinaryPrimitives.ReadInt16LittleEndian(data[2..]);
        var complement = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        // Each record takes at least 21 bytes (a 20-byte header plus at least one bit byte), so a
        // count above (length - 8) / 21 cannot fit. Example: a 50-byte file allows at most 2
        // glyphs.
        if (count < 0 || complement != (count ^ 1) || count > (data.Length - 8) / 21)
            throw new AutomationException("dictionary_invalid", "OP 二进制字库头部无效。");
        var glyphs = new GlyphEntry[count];
        var offset = 8;
        for (var index = 0; index < count; index++)
        {
            if (data.Length - offset < 20) throw new AutomationException("dictionary_invalid", "OP 二进制字库不完整。");
            // Width and height are single bytes, so glyphs in this format are at most 255 × 255.
            var width = data[offset];
            var height = data[offset + 1];
            var points = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 2)..]);
            var pointCount = width * height;
            // The point count must be at least 1 and at most the cell count width × height.
            if (points <= 0 || points > pointCount) throw new AutomationException("dictionary_invalid", "OP 二进制字库包含无效点阵尺寸或点数。");
            // The 16-byte label holds 8 UTF-16 units and must contain a NUL after at least one
            // character, so labels have 1 to 7 units, the same limit ValidateGlyphText enforces.
            var label = Encoding.Unicode.GetString(data.Slice(offset + 4, 16));
            var length = label.IndexOf('\0');
            if (length <= 0) throw new AutomationException("dictionary_invalid", "OP 二进制字库包含空或未结束的字形标签。");
            label = label[..length];
            ValidateGlyphText(label);
            offset += 20;
            // Example: 10 columns of 12 points is 120 points, stored in 15 bytes.
            var byteCount = (pointCount + 7) / 8;
            if (data.Length - offset < byteCount) throw new AutomationException("dictionary_invalid", "OP 二进制字库不完整。");
            // Rebuilt in the text form "label$height,width,points$HEX", which ParseGlyph and
            // GlyphShape expect.
            var text = FormattableString.Invariant($"{label}${height},{width},{points}${Convert.ToHexString(data.Slice(offset, byteCount))}");
            glyphs[index] = new GlyphEntry(label, text);
            offset += byteCount;
        }
        // Bytes left over after the last record are rejected.
        if (offset != data.Length) throw new AutomationException("dictionary_invalid", "OP 二进制字库末尾包含额外数据。");
        return glyphs;
    }

    /// <summary>
    /// Reads each glyph of a slot by index, in slot order; an entry without a label before '$'
    /// throws.
    /// </summary>
    private static GlyphEntry[] ReadGlyphs(OpHandle source, int slot)
    {
        var items = new GlyphEntry[OpNative.OpGetDictCount(source, slot)];
        for (var index = 0; index < items.Length; index++)
            items[index] = ParseGlyph(ReadString(Native.OpGetDict(source, slot, index)));
        return items;
    }

    /// <summary>
    /// Double-buffers the dictionary: all entries go into the idle slot (1 or 2), that slot is
    /// switched in, and only then is the old slot cleared. If a glyph is rejected or the switch
    /// fails, the active slot and dictionarySlot stay unchanged. Example: with slot 1 active,
    /// entries are built in slot 2, slot 2 becomes active and slot 1 is emptied.
    /// </summary>
    private void ReplaceDictionary(IReadOnlyList<GlyphEntry> entries)
    {
        // Checked before the idle slot is cleared.
        if (entries.Count > MaxGlyphs) throw new AutomationException("dictionary_full", "字库超过 OP 支持的字形数量上限。");
        var next = dictionarySlot == FirstPrivateSlot ? SecondPrivateSlot : FirstPrivateSlot;
        if (Native.OpClearDict(handle, next) != 1) throw new AutomationException("dictionary_clear_failed", "无法重置点阵字库。");
        foreach (var entry in entries)
            if (Native.OpAddDict(handle, next, entry.Data) != 1) throw new AutomationException("glyph_invalid", "字库包含无法加载的点阵字形。");
        if (OpNative.OpUseDict(handle, next) != 1) throw new AutomationException("dictionary_load_failed", "无法启用点阵字库。");
        // The result of clearing the old slot is ignored, because the new slot is already active.
        Native.OpClearDict(handle, dictionarySlot);
        dictionarySlot = next;
        recognitionDictionaryReady = false;
    }

    /// <summary>
    /// Rejects multi-line input, then lets the engine rewrite the glyph into its canonical text
    /// form; the label is read from the engine's output.
    /// </summary>
    private GlyphEntry NormalizeGlyph(string data)
    {
        if (data.IndexOfAny(['\r', '\n', '\0']) >= 0) throw new AutomationException("glyph_invalid", "点阵数据必须为一行有效的 OP 或大漠字形。");
        var normalized = ReadString(Native.OpNormalizeWordDict(handle, data, out var status));
        if (status != 1) throw new AutomationException("glyph_invalid", "无法读取有效的 OP 或大漠字形。");
        return ParseGlyph(normalized);
    }

    /// <summary>
    /// The label must be valid and must survive normalization unchanged, so data whose embedded
    /// label differs from entry.Text is rejected.
    /// </summary>
    private GlyphEntry NormalizeGlyph(GlyphEntry entry)
    {
        ValidateGlyphText(entry.Text);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Data);
        var normalized = NormalizeGlyph(entry.Data);
        if (normalized.Text != entry.Text) throw new ArgumentException("点阵数据的标签与字形文字不一致。", nameof(entry));
        return normalized;
    }

    /// <summary>
    /// Returns everything after the first '$', the size and bit part, so glyphs with different
    /// labels but identical pixels compare equal. With no '$' the whole string is returned.
    /// </summary>
    private static string GlyphShape(string data)
    {
        var start = data.IndexOf('$') + 1;
        return data[start..];
    }

    /// <summary>
    /// The label is the text before the first '$' and must not be empty; the full string is kept as
    /// the glyph data.
    /// </summary>
    private static GlyphEntry ParseGlyph(string data)
    {
        var end = data.IndexOf('$');
        if (end <= 0) throw new AutomationException("glyph_invalid", "字库包含缺少标签的字形。");
        return new GlyphEntry(data[..end], data);
    }

    /// <summary>
    /// Expects a comma-separated header line, then one line per row with '#' marking ink. Binary
    /// previews take width and height from the first two header fields; glyph previews take them
    /// from the third- and second-to-last fields. The row count must equal height exactly, and each
    /// row must be width characters. Example: header "3,2" then "#.." and "..#" gives pixels
    /// 1,0,0,0,0,1.
    /// </summary>
    private static BinaryPreview ParsePreview(string result, bool glyph)
    {
        var lines = result.Split('\n');
        var header = lines[0].Split(',');
        var offset = glyph ? header.Length - 3 : 0;
        if (offset < 0 || header.Length < offset + 2 || !int.TryParse(header[offset], NumberStyles.None, CultureInfo.InvariantCulture, out var width) || !int.TryParse(header[offset + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var height) || width <= 0 || height <= 0 || height != lines.Length - 1 || (long)width * height > Array.MaxLength)
            throw new AutomationException("preview_invalid", "OP 未返回有效的二值预览。");
        var pixels = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var row = lines[y + 1];
            if (row.Length != width) throw new AutomationException("preview_invalid", "OP 二值预览的行宽不一致。");
            for (var x = 0; x < width; x++) pixels[y * width + x] = row[x] == '#' ? (byte)1 : (byte)0;
        }
        return new BinaryPreview(width, height, pixels);
    }

    /// <summary>
    /// Checks the active slot, so an empty dictionary fails before any recognition starts.
    /// </summary>
    private void RequireDictionary()
    {
        if (OpNative.OpGetDictCount(handle, dictionarySlot) <= 0) throw new AutomationException("dictionary_empty", "请先加载字库或添加至少一个点阵字形。");
    }

    /// <summary>
    /// A disposed session is detected through handle.IsClosed.
    /// </summary>
    private void CheckDisposed() => ObjectDisposedException.ThrowIf(handle.IsClosed, this);

    /// <summary>
    /// Requires the whole rectangle to lie inside the image. The width test subtracts instead of
    /// adding, so area.X + area.Width cannot overflow. For example, in a 100-wide image X = 90
    /// allows a width of at most 10.
    /// </summary>
    private void CheckRegion(Region area)
    {
        CheckDisposed();
        if (imageWidth == 0) throw new AutomationException("image_missing", "请先载入图像。");
        if (area.X < 0 || area.Y < 0 || area.Width <= 0 || area.Height <= 0 || area.Width > imageWidth - area.X || area.Height > imageHeight - area.Y)
            throw new ArgumentOutOfRangeException(nameof(area), "区域必须完整位于图像内。");
    }

    /// <summary>
    /// Returns null for a negative index or for any point outside the area, which also covers the
    /// native -1 miss result.
    /// </summary>
    private static Match? ToMatch(int index, int x, int y, Region area) =>
        index < 0 || x < area.X || y < area.Y || x >= area.X + area.Width || y >= area.Y + area.Height
            ? null
            : new Match(x, y, index);

    /// <summary>
    /// Labels are at most 7 UTF-16 units, matching the 16-byte label field of the binary format.
    /// They may not contain '$', which separates label from data, nor line breaks or NUL, which
    /// would split text dictionary lines.
    /// </summary>
    private static void ValidateGlyphText(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (text.Length > 7 || text.IndexOfAny(['$', '\r', '\n', '\0']) >= 0)
            throw new ArgumentException("单个字形标签最多占 7 个 UTF-16 码元，且不能包含 $、换行或空字符。", nameof(text));
    }

    /// <summary>
    /// Each character stands for one glyph, so whitespace, '$' and NUL are refused as well.
    /// </summary>
    private static void ValidateBatchLabel(string text)
    {
        // 不允许代理项；OP 不能可靠处理代理对拆分出的单个孤立代理项。
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (text.Any(character => char.IsWhiteSpace(character) || char.IsSurrogate(character) || character is '\0' or '$'))
            throw new ArgumentException("批量标注应使用连续文字，每个字形对应一个非代理字符。", nameof(text));
    }

    /// <summary>
    /// Native calls get only plain RGB rules; other syntaxes must go through the recognition
    /// methods.
    /// </summary>
    private static void CheckRecognition(string color, double similarity)
    {
        ArgumentNullException.ThrowIfNull(color);
        if (!Colors.IsMatch(color)) throw new ArgumentException("颜色须使用 RRGGBB、RRGGBB-RRGGBB 或以 | 分隔的颜色组合。", nameof(color));
        CheckSimilarity(similarity);
    }

    /// <summary>
    /// The allowed range is (0, 1]; NaN and infinities are rejected.
    /// </summary>
    private static void CheckSimilarity(double similarity)
    {
        if (!double.IsFinite(similarity) || similarity <= 0 || similarity > 1)
            throw new ArgumentOutOfRangeException(nameof(similarity), "相似度须大于 0 且不大于 1。");
    }

    /// <summary>
    /// Reads a NUL-terminated UTF-16 string from a native result pointer; a null pointer gives an
    /// empty string.
    /// </summary>
    private static string ReadString(IntPtr pointer) => Marshal.PtrToStringUni(pointer) ?? string.Empty;
    /// <summary>
    /// Replaces the whole dictionary with normalized copies of entries, in the given order. The
    /// count is checked before any normalization work.
    /// </summary>
    public void ReplaceGlyphs(IReadOnlyList<GlyphEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        lock (gate)
        {
            CheckDisposed();
            if (entries.Count > MaxGlyphs) throw new AutomationException("dictionary_full", "字库超过 OP 支持的字形数量上限。");
            // All entries are normalized before ReplaceDictionary runs, so an invalid entry throws
            // while the dictionary is unchanged.
            ReplaceDictionary(entries.Select(NormalizeGlyph).ToArray());
        }
    }

    /// <summary>
    /// Uses the same format detection and loading as LoadDictionary, but from memory.
    /// </summary>
    public void LoadDictionaryBytes(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        lock (gate)
        {
            CheckDisposed();
            var binary = data.Length >= 8 && data[1] == 0 && data[0] <= 1;
            var glyphs = binary ? ReadBinaryDictionary(data) : ReadTextDictionary(data);
            if (!binary && glyphs.Length == 0) throw new AutomationException("dictionary_invalid", "字库没有可读取的字形。");
            ReplaceDictionary(glyphs);
        }
    }

    /// <summary>
    /// 将手动编辑后的 OP/大漠词块固化到当前字库。
    /// 仅当当前记录仍等于 <paramref name="expected"/> 且结果与其他记录不重复时写入。
    /// </summary>
    public bool ReplaceGlyphPixels(int index, GlyphEntry expected, BinaryPreview edited)
    {
        lock (gate)
        {
            CheckDisposed();
            var current = ReadGlyphs(handle, dictionarySlot);
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, current.Length);
            var original = current[index];
            // Optimistic check: the entry at index must still equal the one the editor started
            // from, or the edit is refused.
            if (original != expected) throw new AutomationException("glyph_changed", "当前字库记录已变化，请重新打开点阵编辑。");
            // The current rendering gives the required grid size. When the edited pixels equal it,
            // the method returns false and changes nothing.
            var preview = PreviewGlyph(original);
            ArgumentNullException.ThrowIfNull(edited.Pixels);
            if (edited.Width != preview.Width || edited.Height != preview.Height ||
                edited.Pixels.Length != preview.Pixels.Length)
                throw new ArgumentException("编辑后的点阵尺寸须与原字形一致。", nameof(edited));
            var pixels = (byte[])edited.Pixels.Clone();
            if (pixels.AsSpan().SequenceEqual(preview.Pixels)) return false;
            var ink = 0;
            // Packs pixels column by column, each column top to bottom, one bit per cell, lowest
            // bit first. Example: with height 12, column 2 row 3 is bit 27, so byte 3 gets the
            // value 8.
            var bits = new byte[(pixels.Length + 7) / 8];
            for (var column = 0; column < edited.Width; column++)
            for (var row = 0; row < edited.Height; row++)
            {
                var value = pixels[row * edited.Width + column];
                // Only 0 and 1 are allowed. A wrong value is found during packing, before anything
                // has changed.
                if (value > 1) throw new ArgumentException("点阵像素只能是 0 或 1。", nameof(edited));
                if (value == 0) continue;
                ink++;
                var offset = column * edited.Height + row;
                bits[offset >> 3] |= (byte)(1 << (offset & 7));
            }
            // Erasing every ink cell is refused; the glyph must keep at least one set point.
            if (ink == 0) throw new AutomationException("glyph_empty", "字形须保留至少一个前景像素。");
            // Size is written height first, then width, then ink count, the order ReadGlyphSize
            // reads.
            var size = FormattableString.Invariant($"{edited.Height},{edited.Width},{ink}");
            var candidate = original.Text + "$" + size + "$" + Convert.ToHexString(bits);
            // The engine normalizes the rebuilt text before the duplicate check, so shapes are
            // compared in canonical form.
            var normalized = NormalizeGlyph(candidate);

            var shape = GlyphShape(normalized.Data);
            // Compares against every other glyph's shape; the edited glyph's own old entry is
            // skipped.
            if (current.Where((_, position) => position != index)
                       .Any(existing => string.Equals(GlyphShape(existing.Data), shape, StringComparison.Ordinal)))
                throw new AutomationException("glyph_duplicate", "修改后的点阵与其他字形重复，请调整像素或改用另一个字形。");
            current[index] = normalized;
            ReplaceDictionary(current);
            return true;
        }
    }

    /// <summary>
    /// 在图像框选范围内离线识别文字。
    /// OP API 本身没有词间距参数，这里先用词/行分割再调用 OP，保持离线且赋予词宽现有语义。
    /// </summary>
    public string Ocr(Region area, string color, double similarity, RecognitionOptions options)
    {
        // Recognizes each text line of the recognition mask separately in a child session, or each
        // segmented block when options.Exact is set, then rejoins the glyphs into lines. Lines are
        // joined with the text after the first comma of color, or with nothing when there is no
        // comma. Example: color "#80-20,|" with lines "ab" and "cd" gives "ab|cd". A mask with no
        // ink returns an empty string without recognition.
        lock (gate)
        {
            CheckRecognitionOptions(area, options);
            // Rejects an empty dictionary, and areas whose pixels times glyph count exceed
            // 536,870,912, before any mask is built.
            CheckDictionaryWork(area);
            var mask = GetRecognitionPreview(area, color, similarity);
            if (!mask.Pixels.Contains((byte)1)) return string.Empty;
            // Non-exact options cap similarity at 0.99999, so only exact mode can switch to the
            // ordered dictionary copy.
            var threshold = RecognitionSimilarity(options, similarity);
            var groups = InRecognitionMask(mask, true, (source, localArea) =>
                source.RecognizeGlyphsByLine(localArea, mask, threshold, options));
            var separator = color.IndexOf(',') is var index and >= 0 ? color[(index + 1)..] : string.Empty;
            return ReadGroupText(groups).Replace("\n", separator, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Exact mode searches the recognized text line by line through FindInGlyphs. Otherwise each
    /// text line of the mask is searched with the native text finder in the child session, and the
    /// first line with a hit wins. Child coordinates are shifted back by the area offset.
    /// </summary>
    public Match? FindText(Region area, string color, double similarity, string text, RecognitionOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (text.Contains('\0')) throw new ArgumentException("查找文字不能包含空字符。", nameof(text));
        lock (gate)
        {
            CheckRecognitionOptions(area, options);
            CheckDictionaryWork(area);
            var mask = GetRecognitionPreview(area, color, similarity);
            if (!mask.Pixels.Contains((byte)1)) return null;
            var threshold = RecognitionSimilarity(options, similarity);
            return InRecognitionMask(mask, true, (source, local) =>
            {
                if (options.Exact) return FindInGlyphs(source.RecognizeGlyphsByLine(local, mask, threshold, options), text, area);
                foreach (var line in RecognitionLines(mask, local, options))
                {
                    // Calls the plain FindText on the child, which applies
                    // WithRecognitionDictionary there. threshold is at most 0.99999 on this path,
                    // so the child uses its active copy of the glyphs.
                    var hit = source.FindText(line, BinaryInk, threshold, text);
                    if (hit is not { } found) continue;
                    return found with { X = found.X + area.X, Y = found.Y + area.Y };
                }
                return null;
            });
        }
    }

    /// <summary>
    /// In each line the earliest occurrence of any '|'-separated term wins, and empty terms are
    /// skipped. The character offset is then walked through the glyph labels to find the glyph that
    /// holds it. Example: labels "ab", "c", "de" and term "d" give offset 3; it passes "ab" (3 → 1)
    /// and "c" (1 → 0) and lands in "de". The Match index is the term's position in the list.
    /// </summary>
    private static Match? FindInGlyphs(List<WordGroup> glyphs, string text, Region area)
    {
        var searches = text.Split('|');
        foreach (var line in ReadGroupLines(glyphs))
        {
            var ocr = string.Concat(line.Select(item => item.Text));
            var matchedIndex = int.MaxValue;
            var matchedSearch = -1;
            for (var searchIndex = 0; searchIndex < searches.Length; searchIndex++)
            {
                if (searches[searchIndex].Length == 0) continue;
                var ordinal = ocr.IndexOf(searches[searchIndex], StringComparison.Ordinal);
                // ordinal >= matchedIndex keeps the earlier-listed term when two terms start at
                // the same offset.
                if (ordinal < 0 || ordinal >= matchedIndex) continue;
                matchedIndex = ordinal;
                matchedSearch = searchIndex;
            }
            if (matchedSearch < 0) continue;
            foreach (var glyph in line)
            {
                if (matchedIndex < glyph.Text.Length)
                    return new Match(area.X + glyph.Area.X, area.Y + glyph.Area.Y, matchedSearch);
                matchedIndex -= glyph.Text.Length;
            }
        }
        return null;
    }

    /// <summary>
    /// 在与 <see cref="GetRecognitionPreview"/> 相同的二值帧中提取字形，不先加载字库。
    /// </summary>
    public GlyphEntry ExtractRecognitionGlyph(Region area, string color, double similarity, string text)
    {
        // Plain RGB rules extract straight from the image. Other rules extract from the
        // black-on-white mask using BinaryInk at similarity 1.
        if (Colors.IsMatch(color)) return ExtractGlyph(area, color, similarity, text);
        return InRecognitionFrame(area, color, similarity, false, (source, local) => source.ExtractGlyph(local, BinaryInk, 1, text));
    }

    /// <summary>
    /// Without options the engine does the splitting. With options the mask is split by Segment
    /// using row gap, column gap and line height, and OpFetchWordsByRects extracts one glyph per
    /// block.
    /// </summary>
    public IReadOnlyList<GlyphEntry> ExtractRecognitionGlyphs(Region area, string color, double similarity, string text, RecognitionOptions? options = null)
    {
        if (options is null)
        {
            if (Colors.IsMatch(color)) return ExtractGlyphs(area, color, similarity, text);
            return InRecognitionFrame(area, color, similarity, false, (source, local) => source.ExtractGlyphs(local, BinaryInk, 1, text));
        }
        lock (gate)
        {
            CheckRecognitionOptions(area, options);
            return InRecognitionFrame(area, color, similarity, false, (source, local) => source.ExtractGlyphsCore(local, BinaryInk, 1, text, options.RowGap, options.ColumnGap, options.LineHeight));
        }
    }

    /// <summary>
    /// Exact mode keeps the caller's similarity; otherwise similarity is capped at 0.99999 so the
    /// active slot is used.
    /// </summary>
    private static double RecognitionSimilarity(RecognitionOptions options, double similarity) =>
        options.Exact ? similarity : Math.Min(similarity, ExactSimilarityThreshold);

    /// <summary>
    /// Runs recognize with the active dictionary when similarity is at most 0.99999. Above that,
    /// slot 3 is rebuilt from the active glyphs only when recognitionDictionaryReady is false, the
    /// handle switches to slot 3, and finally switches back to the active slot even if recognize
    /// throws.
    /// </summary>
    private T WithRecognitionDictionary<T>(double similarity, Func<T> recognize)
    {
        RequireDictionary();
        if (similarity <= ExactSimilarityThreshold) return recognize();

        if (!recognitionDictionaryReady)
        {
            // Order of the copy: height descending, then width descending, then point count
            // ascending.
            var ordered = ReadGlyphs(handle, dictionarySlot)
                .Select(glyph => (glyph, size: ReadGlyphSize(glyph.Data)))
                .OrderByDescending(item => item.size.Height)
                .ThenByDescending(item => item.size.Width)
                .ThenBy(item => item.size.Points);
            if (Native.OpClearDict(handle, RecognitionDictionarySlot) != 1) throw RecognitionDictionaryError();
            foreach (var item in ordered)
                if (Native.OpAddDict(handle, RecognitionDictionarySlot, item.glyph.Data) != 1) throw RecognitionDictionaryError();
            // Set only after every glyph was copied. A failure part way leaves the flag false, so
            // the next call rebuilds slot 3.
            recognitionDictionaryReady = true;
        }
        if (OpNative.OpUseDict(handle, RecognitionDictionarySlot) != 1) throw RecognitionDictionaryError();
        try { return recognize(); }
        finally { OpNative.OpUseDict(handle, dictionarySlot); }
    }

    /// <summary>
    /// Parses the middle field of "label$height,width,points$bits"; for example "a$12,10,40$…"
    /// gives (12, 10, 40).
    /// </summary>
    private static (int Height, int Width, int Points) ReadGlyphSize(string data)
    {
        var start = data.IndexOf('$') + 1;
        var end = data.IndexOf('$', start);
        // OP 点阵元数据为“高,宽,点阵数”。
        var metadata = data[start..end].Split(',');
        return (int.Parse(metadata[0], CultureInfo.InvariantCulture), int.Parse(metadata[1], CultureInfo.InvariantCulture), int.Parse(metadata[2], CultureInfo.InvariantCulture));
    }

    private static AutomationException RecognitionDictionaryError() => new("dictionary_prepare_failed", "无法为 OP 精确识别准备点阵字库。");

    /// <summary>返回指定矩形内所有与颜色匹配的点。</summary>
    public IReadOnlyList<Match> FindAllColors(Region area, string color, double similarity, SearchDirection direction = SearchDirection.TopLeft)
    {
        // Advanced rules list every inked mask pixel, throwing on the 1,801st, and then sort them
        // by direction. Plain rules use the native multi-hit search, whose "x,y" results are
        // parsed, bounds-checked and returned in the engine's order for the direction passed. All
        // matches carry index 0.
        ArgumentException.ThrowIfNullOrWhiteSpace(color);
        CheckSimilarity(similarity);
        CheckSearchDirection(direction);
        if (!Colors.IsMatch(color))
        {
            var preview = GetRecognitionPreview(area, color, similarity);
            var matches = new List<Match>();
            for (var index = 0; index < preview.Pixels.Length; index++)
            {
                if (preview.Pixels[index] == 0) continue;
                if (matches.Count == MaximumSearchResults) throw SearchResultLimit();
                matches.Add(new Match(area.X + index % preview.Width, area.Y + index / preview.Width, 0));
            }
            return OrderSearchResults(matches, area, direction).ToArray();
        }
        lock (gate)
        {
            CheckRegion(area);
            return ReadSearchResults(ReadString(Native.OpFindColorEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity, (int)direction)), area, indexed: false, indexCount: 1);
        }
    }

    /// <summary>用一个首点及逗号分隔的 x|y|RGB 点位查找多点颜色。</summary>
    public IReadOnlyList<Match> FindMultiColors(Region area, string firstColor, string offsetColors, double similarity, SearchDirection direction = SearchDirection.TopLeft)
    {
        // Offsets are normalized to "x|y|color" groups before the native call, and the results are
        // parsed the same way as in FindAllColors.
        CheckRecognition(firstColor, similarity);
        CheckSearchDirection(direction);
        var normalizedOffsets = NormalizeOffsets(offsetColors);
        lock (gate)
        {
            CheckRegion(area);
            return ReadSearchResults(ReadString(Native.OpFindMultiColorEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, firstColor, normalizedOffsets, similarity, (int)direction)), area, indexed: false, indexCount: 1);
        }
    }

    /// <summary>
    /// Terms are split on '|': at most 256, each non-blank, with the whole text at most 4096
    /// characters and free of line breaks and NUL. Advanced color rules rerun this method inside a
    /// child session with BinaryInk and shift the hits back. Plain rules use the native multi-term
    /// search, whose "index,x,y" results are checked against the term count and then ordered by
    /// direction.
    /// </summary>
    public IReadOnlyList<Match> FindAllText(Region area, string color, double similarity, string text, SearchDirection direction = SearchDirection.TopLeft)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (text.Length > 4096 || text.IndexOfAny(['\0', '\r', '\n']) >= 0) throw new ArgumentException("查找文字最多 4096 个字符，不能包含换行或空字符。", nameof(text));
        var searches = text.Split('|');
        if (searches.Length > 256 || searches.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("请输入 1 至 256 个非空查找词，用 | 分隔。", nameof(text));
        ArgumentException.ThrowIfNullOrWhiteSpace(color);
        CheckSimilarity(similarity);
        CheckSearchDirection(direction);
        if (!Colors.IsMatch(color))
        {
            return InRecognitionFrame(area, color, similarity, true, (frame, region) =>
                frame.FindAllText(region, BinaryInk, similarity, text, direction)
                     .Select(hit => hit with { X = hit.X + area.X, Y = hit.Y + area.Y }).ToArray());
        }
        lock (gate)
        {
            CheckRegion(area);
            var result = WithRecognitionDictionary(similarity, () => ReadString(Native.OpFindStrEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, text, color, similarity)));
            return OrderSearchResults(ReadSearchResults(result, area, indexed: true, indexCount: searches.Length), area, direction).ToArray();
        }
    }

    /// <summary>
    /// Loads each template under a random name, enforcing limits on file size, total pixels and
    /// candidate positions, and skips templates larger than the area. Every loaded name is freed in
    /// finally. When the native search returns fewer than 1,800 hits, or there are no more
    /// candidate positions than that, its result is complete; otherwise VerifySaturatedImageSearch
    /// repeats the search in smaller pieces.
    /// </summary>
    public IReadOnlyList<ImageMatch> FindAllImages(Region area, IReadOnlyList<string> templatePaths, double similarity, string deltaColor, SearchDirection direction = SearchDirection.TopLeft)
    {
        ArgumentNullException.ThrowIfNull(templatePaths);
        ArgumentNullException.ThrowIfNull(deltaColor);
        if (!Rgb.IsMatch(deltaColor)) throw new ArgumentException("图片色差须为六位十六进制 RGB。", nameof(deltaColor));
        CheckSimilarity(similarity);
        CheckSearchDirection(direction);
        if (templatePaths.Count is < 1 or > MaximumSearchTemplates) throw new ArgumentException($"请选择 1 至 {MaximumSearchTemplates} 张模板。", nameof(templatePaths));
        var paths = templatePaths.ToArray();
        lock (gate)
        {
            CheckRegion(area);
            var names = new List<string>(paths.Length);
            var templates = new List<SearchTemplate>(paths.Length);
            long totalBytes = 0;
            long loadedPixels = 0;
            long candidatePositions = 0;
            try
            {
                for (var index = 0; index < paths.Length; index++)
                {
                    using var file = File.OpenRead(paths[index]);
                    var length = file.Length;
                    totalBytes += length;
                    if (length <= 0 || length > MaximumTemplateFileBytes || totalBytes > MaximumTemplateLoadBytes) throw new AutomationException("template_size", "单张模板文件须为 1 字节至 16 MiB，总大小不能超过 64 MiB。");
                    var bytes = new byte[(int)length];
                    file.ReadExactly(bytes);
                    var name = Guid.NewGuid().ToString("N");
                    if (OpNative.OpLoadMemPic(handle, name, bytes, bytes.Length) != 1) throw new AutomationException("template_invalid", $"无法读取模板 {index + 1}，请选择有效的 BMP、PNG 或 JPG。");
                    names.Add(name);
                    if (OpNative.OpGetPicSize(handle, name, out var width, out var height) != 1 || width <= 0 || height <= 0) throw new AutomationException("template_invalid", $"无法取得模板 {index + 1} 的尺寸。");
                    // Pixels are counted for every loaded template, including ones skipped below
                    // as too large.
                    loadedPixels += (long)width * height;
                    if (loadedPixels > MaxWordPixelChecks) throw new AutomationException("template_size", "模板的总像素数超过 16,777,216，请减小模板尺寸或数量。");
                    if (width > area.Width || height > area.Height) continue;
                    // Candidate top-left positions of one template. For example, a 10 × 10
                    // template in a 100 × 50 area has 91 × 41 = 3,731.
                    candidatePositions += (long)(area.Width - width + 1) * (area.Height - height + 1);
                    if (candidatePositions > MaximumSearchImagePositions) throw new AutomationException("search_area_limit", "模板搜索的候选位置超过 16,777,216，请缩小选区或减少模板。");
                    // The index in the native name list equals the position in templates, while
                    // Index keeps the position in templatePaths, so skipped templates do not shift
                    // the reported indices.
                    templates.Add(new SearchTemplate(name, index, width, height));
                }
                if (templates.Count == 0) return Array.Empty<ImageMatch>();
                var result = FindImagesNative(area, string.Join('|', templates.Select(template => template.Name)), similarity, deltaColor, direction);
                var exactHits = ReadSearchResults(result, area, indexed: true, indexCount: templates.Count);
                // Complete results are ordered by template, and OrderBy is stable, so hits for one
                // template keep the engine's order.
                if (exactHits.Count < MaximumSearchResults || candidatePositions <= MaximumSearchResults)
                    return exactHits.OrderBy(hit => hit.Index).Select(hit => ToImageMatch(hit, templates[hit.Index], area)).ToArray();
                return VerifySaturatedImageSearch(area, templates, similarity, deltaColor, direction);
            }
            finally
            {
                foreach (var name in names) OpNative.OpFreePic(handle, name);
            }
        }
    }

    /// <summary>
    /// Searches each template separately over its allowed top-left positions, collecting hits in
    /// one list capped at 1,800. The hits are then sorted by direction and, stably, by template.
    /// </summary>
    private IReadOnlyList<ImageMatch> VerifySaturatedImageSearch(Region area, List<SearchTemplate> templates, double similarity, string deltaColor, SearchDirection direction)
    {
        var hits = new List<Match>(MaximumSearchResults);
        for (var index = 0; index < templates.Count; index++)
        {
            var template = templates[index];
            // Top-left positions where the template fits fully inside the area: width minus
            // template width plus 1 columns, and likewise for rows.
            var positions = new Region(area.X, area.Y, area.Width - template.Width + 1, area.Height - template.Height + 1);
            SearchImagePositions(template, index, positions, similarity, deltaColor, hits);
        }
        return OrderSearchResults(hits, area, direction)
            .OrderBy(hit => hit.Index)
            .Select(hit => ToImageMatch(hit, templates[hit.Index], area)).ToArray();
    }

    /// <summary>
    /// positions holds the allowed top-left corners; candidateArea widens it by the template size
    /// minus one, so the engine sees every pixel those corners need. If the engine returns exactly
    /// 1,800 hits and there are more positions than that, the result may be cut off. The positions
    /// are then halved along the longer side and each half is searched again. Example: 100 × 40
    /// positions split into two 50 × 40 halves.
    /// </summary>
    private void SearchImagePositions(SearchTemplate template, int index, Region positions, double similarity, string deltaColor, List<Match> hits)
    {
        var candidateArea = positions with { Width = positions.Width + template.Width - 1, Height = positions.Height + template.Height - 1 };
        var result = ReadSearchResults(FindImagesNative(candidateArea, template.Name, similarity, deltaColor, SearchDirection.TopLeft), positions, indexed: true, indexCount: 1);
        if (result.Count == MaximumSearchResults && (long)positions.Width * positions.Height > result.Count)
        {
            // OP 的命中数上限足以辨认候选饱和。原始像素数不超过 16,777,216，
            // 因而除以二的次数有界（约不超过 24）。
            if (positions.Width >= positions.Height)
            {
                var first = positions.Width / 2;
                SearchImagePositions(template, index, positions with { Width = first }, similarity, deltaColor, hits);
                SearchImagePositions(template, index, positions with { X = positions.X + first, Width = positions.Width - first }, similarity, deltaColor, hits);
            }
            else
            {
                var first = positions.Height / 2;
                SearchImagePositions(template, index, positions with { Height = first }, similarity, deltaColor, hits);
                SearchImagePositions(template, index, positions with { Y = positions.Y + first, Height = positions.Height - first }, similarity, deltaColor, hits);
            }
            return;
        }
        // Accepted hits across all templates are capped at 1,800 in total. Each hit's index is
        // rewritten to the template's position in the list.
        if (result.Count > MaximumSearchResults - hits.Count) throw SearchResultLimit();
        hits.AddRange(result.Select(hit => hit with { Index = index }));
    }

    /// <summary>
    /// Passes the area as left, top, right, bottom edges and the template names joined by '|', and
    /// returns the engine's raw text result.
    /// </summary>
    private string FindImagesNative(Region area, string names, double similarity, string deltaColor, SearchDirection direction) =>
        ReadString(Native.OpFindPicEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, names, deltaColor, similarity, (int)direction));


    /// <summary>
    /// Name is the random registration name; Index is the position in the caller's templatePaths.
    /// </summary>
    private readonly record struct SearchTemplate(string Name, int Index, int Width, int Height);

    /// <summary>
    /// Rejects a hit whose template rectangle would extend past the area. The reported Index is the
    /// position in templatePaths.
    /// </summary>
    private static ImageMatch ToImageMatch(Match hit, SearchTemplate template, Region area)
    {
        if (template.Width > area.X + area.Width - hit.X || template.Height > area.Y + area.Height - hit.Y) throw InvalidSearchResult();
        return new ImageMatch(new Region(hit.X, hit.Y, template.Width, template.Height), template.Index);
    }

    /// <summary>
    /// Splits on ',' into at most 128 "x|y|color" points, each coordinate within ±1,000,000 and
    /// each color in the plain syntax, then rebuilds the string. Example: " 3 | -2 |ff0000" becomes
    /// "3|-2|ff0000".
    /// </summary>
    private static string NormalizeOffsets(string offsetColors)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(offsetColors);
        if (offsetColors.Length > 16_384) throw new ArgumentException("多点找色的偏移描述最多 16,384 个字符。", nameof(offsetColors));
        var groups = offsetColors.Split(',', StringSplitOptions.TrimEntries);
        if (groups.Length > MaximumSearchColorPoints) throw new ArgumentException($"多点找色最多可指定 {MaximumSearchColorPoints} 个相对点。", nameof(offsetColors));
        for (var index = 0; index < groups.Length; index++)
        {
            var parts = groups[index].Split('|', 3, StringSplitOptions.TrimEntries);
            if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) || !int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y) || x is < -1_000_000 or > 1_000_000 || y is < -1_000_000 or > 1_000_000 || !Colors.IsMatch(parts[2]))
                throw new ArgumentException("点位须为 x|y|RGB，坐标为绝对值不超过 1,000,000 的整数，点位之间用英文逗号。", nameof(offsetColors));
            // 规范化数字，避免制表符等额外空白绕过 OP 的文本格式。
            groups[index] = FormattableString.Invariant($"{x}|{y}|{parts[2]}");
        }
        return string.Join(',', groups);
    }

    /// <summary>
    /// Parses '|'-separated hits, each "x,y", or "index,x,y" when indexed. Numbers must be plain
    /// unsigned digits, an index must be below indexCount and the point inside area, or the whole
    /// result is rejected. Example: "0,10,20|1,30,40" with indexCount 2 yields two matches. An
    /// empty string means no hits; more than 1,800 hits throws.
    /// </summary>
    private static List<Match> ReadSearchResults(string result, Region area, bool indexed, int indexCount)
    {
        if (result.Length == 0) return [];
        var hits = result.Split('|');
        if (hits.Length > MaximumSearchResults) throw SearchResultLimit();
        var matches = new List<Match>(hits.Length);
        foreach (var hit in hits)
        {
            var fields = hit.Split(',');
            var fieldOffset = indexed ? 1 : 0;
            var matchIndex = 0;
            if (fields.Length != fieldOffset + 2 || (indexed && (!TryReadSearchNumber(fields[0], out matchIndex) || matchIndex >= indexCount)) || !TryReadSearchNumber(fields[fieldOffset], out var x) || !TryReadSearchNumber(fields[fieldOffset + 1], out var y))
                throw InvalidSearchResult();
            matches.Add(ToMatch(matchIndex, x, y, area) ?? throw InvalidSearchResult());
        }
        return matches;
    }

    /// <summary>
    /// Sorts by the requested direction; the default, TopLeft, goes row by row and left to right.
    /// Center orders by distance from the area's center. Remaining ties fall back to the match
    /// index.
    /// </summary>
    private static IEnumerable<Match> OrderSearchResults(List<Match> matches, Region area, SearchDirection direction) => (direction switch
    {
        SearchDirection.BottomLeft => matches.OrderByDescending(hit => hit.Y).ThenBy(hit => hit.X),
        SearchDirection.TopRight => matches.OrderBy(hit => hit.Y).ThenByDescending(hit => hit.X),
        SearchDirection.BottomRight => matches.OrderByDescending(hit => hit.Y).ThenByDescending(hit => hit.X),
        SearchDirection.Center => matches.OrderBy(hit => DistanceFromCenter(hit, area)).ThenBy(hit => hit.Y).ThenBy(hit => hit.X),
        SearchDirection.TopLeftColumn => matches.OrderBy(hit => hit.X).ThenBy(hit => hit.Y),
        SearchDirection.TopRightColumn => matches.OrderByDescending(hit => hit.X).ThenBy(hit => hit.Y),
        SearchDirection.BottomLeftColumn => matches.OrderBy(hit => hit.X).ThenByDescending(hit => hit.Y),
        SearchDirection.BottomRightColumn => matches.OrderByDescending(hit => hit.X).ThenByDescending(hit => hit.Y),
        _ => matches.OrderBy(hit => hit.Y).ThenBy(hit => hit.X),
    }).ThenBy(hit => hit.Index);

    /// <summary>
    /// Squared distance in doubled coordinates, which keeps the center an integer. For width 5,
    /// column offset 2 gives 2·2 − 5 + 1 = 0, the exact middle; for width 4, offsets 1 and 2 give
    /// −1 and 1, so both are equally close.
    /// </summary>
    private static long DistanceFromCenter(Match hit, Region area)
    {
        var x = 2L * (hit.X - area.X) - area.Width + 1;
        var y = 2L * (hit.Y - area.Y) - area.Height + 1;
        return x * x + y * y;
    }

    /// <summary>
    /// Rejects values outside the TopLeft to BottomRightColumn range before any native call.
    /// </summary>
    private static void CheckSearchDirection(SearchDirection direction)
    {
        if (direction is < SearchDirection.TopLeft or > SearchDirection.BottomRightColumn)
            throw new ArgumentOutOfRangeException(nameof(direction), "查找方向必须是 0 至 8。");
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: no sign, spaces or separators.
    /// </summary>
    private static bool TryReadSearchNumber(string value, out int number) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    private static AutomationException InvalidSearchResult() => new("search_result_invalid", "OP 返回了超出区域或格式无效的搜索结果。");

    private static AutomationException SearchResultLimit() => new("search_result_limit", $"搜索结果超过 {MaximumSearchResults} 个，请缩小选区或提高匹配要求。");


    /// <summary>
    /// Without the dictionary, groups are the ink blocks of the native preview, with empty text.
    /// With it, the region is OCR'd once and each recognized glyph's ink box is located; those
    /// boxes are painted into a fresh mask, which is then segmented. Each group's text is made from
    /// the glyphs fully inside it, arranged in lines, so ink the dictionary did not recognize forms
    /// no group.
    /// </summary>
    public IReadOnlyList<WordGroup> GetWordGroups(Region area, string color, double similarity, bool useDictionary, int rowGap, int columnGap)
    {
        lock (gate)
        {
            CheckWordArea(area, rowGap, columnGap);
            if (useDictionary) RequireDictionary();
            var preview = GetBinaryPreview(area, color, similarity);
            if (!useDictionary)
                return Segment(preview, area, rowGap, columnGap).Select(region => new WordGroup(region, string.Empty)).ToArray();
            if (!preview.Pixels.Contains((byte)1))
                return [];
            // Example: a 1000 × 500 area (500,000 pixels) allows at most 1,073 glyphs.
            if ((long)preview.Pixels.Length * OpNative.OpGetDictCount(handle, dictionarySlot) > MaxNativeWordWork)
                throw new AutomationException("word_dictionary_work_limit", "选区面积与字库条目数的乘积过大，请缩小识别选区。");
            var ocr = WithRecognitionDictionary(similarity, () => ReadString(Native.OpOcrEx(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity)));
            if (ocr.Length == 0) return [];

            // Must name the slot WithRecognitionDictionary used, so labels returned by the engine
            // are looked up in the same glyph set.
            var dictionary = similarity > ExactSimilarityThreshold ? RecognitionDictionarySlot : dictionarySlot;
            var matches = ReadRecognizedGlyphs(ocr, preview, area, dictionary);
            var recognizedPixels = new byte[preview.Pixels.Length];
            // Filling each recognized glyph's box with 1 lets Segment group recognized glyphs
            // rather than raw ink.
            foreach (var match in matches)
            {
                var region = match.Area;
                var left = region.X - area.X;
                var top = region.Y - area.Y;
                for (var y = top; y < top + region.Height; y++)
                    recognizedPixels.AsSpan(y * area.Width + left, region.Width).Fill(1);
            }

            return Segment(new BinaryPreview(area.Width, area.Height, recognizedPixels), area, rowGap, columnGap).Select(bounds => new WordGroup(bounds,
                ReadGroupText(matches.Where(match => Contains(bounds, match.Area))))).ToArray();
        }
    }
    /// <summary>
    /// Uses the same approach on the recognition mask through a child session. WordGap, when set,
    /// replaces ColumnGap only for the final grouping; recognition itself uses ColumnGap.
    /// </summary>
    public IReadOnlyList<WordGroup> GetWordGroups(Region area, string color, double similarity, bool useDictionary, RecognitionOptions options)
    {
        lock (gate)
        {
            CheckRecognitionOptions(area, options);
            if (useDictionary) CheckDictionaryWork(area);
            var mask = GetRecognitionPreview(area, color, similarity);
            var columnGap = options.WordGap ?? options.ColumnGap;
            if (!useDictionary)
                return Segment(mask, area, options.RowGap, columnGap, options.LineHeight).Select(bounds => new WordGroup(bounds, string.Empty)).ToArray();
            if (!mask.Pixels.Contains((byte)1)) return [];
            var threshold = RecognitionSimilarity(options, similarity);
            var matches = InRecognitionMask(mask, true, (source, localArea) =>
                source.RecognizeGlyphsByLine(localArea, mask, threshold, options));
            // Child results are relative to the mask, so they are shifted by the area's origin
            // into image coordinates.
            var recognized = matches.Select(result => result with
            {
                Area = result.Area with { X = result.Area.X + area.X, Y = result.Area.Y + area.Y },
            }).ToArray();
            var recognizedPixels = new byte[mask.Pixels.Length];
            foreach (var match in recognized)
            {
                var region = match.Area;
                var top = region.Y - area.Y;
                for (var y = top; y < top + region.Height; y++)
                    recognizedPixels.AsSpan(y * area.Width + region.X - area.X, region.Width).Fill(1);
            }
            return Segment(new BinaryPreview(area.Width, area.Height, recognizedPixels), area, options.RowGap, columnGap, options.LineHeight)
                .Select(bounds => new WordGroup(bounds, ReadGroupText(recognized.Where(match => Contains(bounds, match.Area))))).ToArray();
        }
    }

    /// <summary>
    /// Runs on the child session. Each band is OCR'd separately with BinaryInk (segmented blocks in
    /// exact mode, full-width text lines otherwise), and every returned label is resolved to a
    /// glyph position. The label lookup, decoded patterns and pixel-check budget are shared by all
    /// bands, so each label's patterns are decoded once. More than 1,800 recognized glyphs throws.
    /// </summary>
    private List<WordGroup> RecognizeGlyphsByLine(Region area, BinaryPreview mask, double threshold, RecognitionOptions options) =>
        WithRecognitionDictionary(threshold, () =>
        {
            var dictionary = threshold > ExactSimilarityThreshold ? RecognitionDictionarySlot : dictionarySlot;
            var recognized = new List<WordGroup>();
            var entries = ReadGlyphs(handle, dictionary).ToLookup(glyph => glyph.Text, StringComparer.Ordinal);
            var patterns = new Dictionary<string, GlyphPattern[]>(StringComparer.Ordinal);
            var remainingPixelChecks = MaxWordPixelChecks;
            var bands = options.Exact ? Segment(mask, area, options.RowGap, options.ColumnGap, options.LineHeight) : RecognitionLines(mask, area, options);
            foreach (var band in bands)
            {
                var ocr = ReadString(Native.OpOcrEx(handle, band.X, band.Y, band.X + band.Width, band.Y + band.Height, BinaryInk, threshold));
                if (ocr.Length == 0) continue;
                if (recognized.Count >= MaxWordResults) throw WordLimit();
                recognized.AddRange(ReadRecognizedGlyphs(ocr, mask, area, entries, patterns, ref remainingPixelChecks));
                if (recognized.Count > MaxWordResults) throw WordLimit();
            }
            return recognized;
        });

    /// <summary>
    /// Turns row bands into full-width regions. For example, band (5, 17) in a 200-wide area at (0,
    /// 0) becomes (0, 5, 200, 12).
    /// </summary>
    private static IEnumerable<Region> RecognitionLines(BinaryPreview mask, Region area, RecognitionOptions options)
    {
        foreach (var band in RowBands(mask, options.RowGap, options.LineHeight)) yield return new Region(area.X, area.Y + band.Start, area.Width, band.End - band.Start);
    }

    /// <summary>
    /// A null WordGap passes the range check, and a LineHeight of 0 means no line-height merging.
    /// </summary>
    private void CheckRecognitionOptions(Region area, RecognitionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        CheckWordArea(area, options.RowGap, options.ColumnGap);
        if (options.WordGap is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(options), "词间距须为 0 到 255 像素。");
        if (options.LineHeight is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(options), "平均行高须为 0 到 255 像素。");
    }

    /// <summary>
    /// Same pixels-times-glyphs limit as GetWordGroups, applied to the whole area before the mask
    /// is built.
    /// </summary>
    private void CheckDictionaryWork(Region area)
    {
        RequireDictionary();
        if ((long)area.Width * area.Height * OpNative.OpGetDictCount(handle, dictionarySlot) > MaxNativeWordWork) throw new AutomationException("word_dictionary_work_limit", "选区面积与字库条目数的乘积过大，请缩小识别选区。");
    }

    /// <summary>
    /// Line height 0 keeps the plain gap-based row bands.
    /// </summary>
    public IReadOnlyList<GlyphEntry> ExtractGlyphs(Region area, string color, double similarity, string text, int rowGap, int columnGap) => ExtractGlyphsCore(area, color, similarity, text, rowGap, columnGap, 0);

    /// <summary>
    /// Splits the preview into blocks with Segment and requires one block per character of text.
    /// Each block must be at most 255 × 255, the largest size the binary format's one-byte width
    /// and height can hold. Block rectangles go to the engine as "left,top,right,bottom" in image
    /// coordinates joined by '|', and one glyph must come back per block.
    /// </summary>
    private IReadOnlyList<GlyphEntry> ExtractGlyphsCore(Region area, string color, double similarity, string text, int rowGap, int columnGap, int lineHeight)
    {
        ValidateBatchLabel(text);
        lock (gate)
        {
            CheckWordArea(area, rowGap, columnGap);
            var preview = GetBinaryPreview(area, color, similarity);
            var regions = Segment(preview, area, rowGap, columnGap, lineHeight);
            if (regions.Count != text.Length)
                throw new AutomationException("glyph_count_mismatch", $"当前行列间距划分出 {regions.Count} 个词块，标注文字为 {text.Length} 个字符。");
            if (regions.Any(region => region.Width > 255 || region.Height > 255))
                throw new AutomationException("glyph_too_large", "单个点阵词块不能超过 255 × 255 像素，请缩小选区或降低间距。");
            var rectangles = string.Join('|', regions.Select(region => FormattableString.Invariant($"{region.X},{region.Y},{region.X + region.Width},{region.Y + region.Height}")));
            var result = ReadString(Native.OpFetchWordsByRects(handle, area.X, area.Y, area.X + area.Width, area.Y + area.Height, color, similarity, text, rectangles));
            var entries = result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (entries.Length != regions.Count) throw new AutomationException("glyph_extraction_failed", "OP 未能按分割出的词块提取完整点阵。");
            return Array.AsReadOnly(Array.ConvertAll(entries, ParseGlyph));
        }
    }

    /// <summary>
    /// Gaps must be 0–255, and the area at most 8,192 pixels per side and 4,194,304 pixels in
    /// total. For example, 2048 × 2048 passes while 4096 × 2048 is refused.
    /// </summary>
    private void CheckWordArea(Region area, int rowGap, int columnGap)
    {
        if (rowGap is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(rowGap), "行距须为 0 到 255 像素。");
        if (columnGap is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(columnGap), "列距须为 0 到 255 像素。");
        CheckRegion(area);
        if (area.Width > MaxWordDimension || area.Height > MaxWordDimension || (long)area.Width * area.Height > MaxWordPixels)
            throw new AutomationException("word_area_too_large", "词组测试和按词块提字最多处理 4,194,304 像素，每边最多 8,192 像素。请缩小选区。");
    }

    /// <summary>
    /// Splits the mask into row bands, then splits each band into column blocks where any row of
    /// the band has ink. Each block's top and bottom are then shrunk to rows that have ink within
    /// the block's columns. Blocks are returned band by band, left to right, in image coordinates;
    /// more than 1,800 throws.
    /// </summary>
    private static List<Region> Segment(BinaryPreview mask, Region area, int rowGap, int columnGap, int lineHeight = 0)
    {
        var occupied = new bool[mask.Width];
        var regions = new List<Region>();
        foreach (var band in RowBands(mask, rowGap, lineHeight))
        {
            // The column occupancy array is reused, so it is cleared for each band.
            Array.Clear(occupied);
            for (var y = band.Start; y < band.End; y++)
            {
                var row = mask.Pixels.AsSpan(y * mask.Width, mask.Width);
                for (var x = 0; x < row.Length; x++) occupied[x] |= row[x] != 0;
            }
            foreach (var block in Bands(occupied, columnGap))
            {
                // The shrinking loops terminate because every block has ink in at least one row of
                // its band.
                var top = band.Start;
                var bottom = band.End;
                while (!mask.Pixels.AsSpan(top * mask.Width + block.Start, block.End - block.Start).Contains((byte)1)) top++;
                while (!mask.Pixels.AsSpan((bottom - 1) * mask.Width + block.Start, block.End - block.Start).Contains((byte)1)) bottom--;
                if (regions.Count >= MaxWordResults) throw WordLimit();
                regions.Add(new Region(area.X + block.Start, area.Y + top, block.End - block.Start, bottom - top));
            }
        }
        return regions;
    }

    /// <summary>
    /// With lineHeight 0, the result is the gap-merged bands of inked rows. Otherwise tight ink
    /// bands are merged while the blank gap between them is at most gap and the merged height stays
    /// within lineHeight. Example: bands (0, 5) and (7, 12) with gap 3 and lineHeight 10 stay
    /// separate, because 12 − 0 exceeds 10.
    /// </summary>
    private static IEnumerable<(int Start, int End)> RowBands(BinaryPreview mask, int gap, int lineHeight)
    {
        var occupied = new bool[mask.Height];
        for (var y = 0; y < mask.Height; y++) occupied[y] = mask.Pixels.AsSpan(y * mask.Width, mask.Width).Contains((byte)1);
        if (lineHeight == 0)
        {
            foreach (var band in Bands(occupied, gap)) yield return band;
            yield break;
        }

        int start = -1, last = -1;
        foreach (var band in Bands(occupied, 0))
        {
            // A new line starts when the blank rows exceed gap or when the merged band would be
            // taller than lineHeight.
            if (start >= 0 && (band.Start - last > gap || band.End - start > lineHeight))
            {
                yield return (start, last);
                start = -1;
            }
            if (start < 0) start = band.Start;
            last = band.End;
        }
        if (start >= 0) yield return (start, last);
    }

    /// <summary>
    /// Groups set entries into half-open runs, joining runs separated by at most gap unset entries.
    /// Example: T,T,F,F,T with gap 1 gives (0, 2) and (4, 5); with gap 2 it gives (0, 5).
    /// </summary>
    private static IEnumerable<(int Start, int End)> Bands(bool[] occupied, int gap)
    {
        int start = -1, last = -1;
        for (int i = 0; i < occupied.Length; i++)
        {
            if (!occupied[i]) continue;
            if (start < 0) start = i;
            else if (i - last - 1 > gap)
            {
                yield return (start, last + 1);
                start = i;
            }
            last = i;
        }
        if (start >= 0) yield return (start, last + 1);
    }

    /// <summary>
    /// Single-call form with its own label lookup, pattern cache and pixel budget, for the result
    /// of one OCR over the whole area.
    /// </summary>
    private List<WordGroup> ReadRecognizedGlyphs(string result, BinaryPreview mask, Region area, int recognitionSlot)
    {
        var remainingPixelChecks = MaxWordPixelChecks;
        var entries = ReadGlyphs(handle, recognitionSlot).ToLookup(glyph => glyph.Text, StringComparer.Ordinal);
        var patterns = new Dictionary<string, GlyphPattern[]>(StringComparer.Ordinal);
        return ReadRecognizedGlyphs(result, mask, area, entries, patterns, ref remainingPixelChecks);
    }

    /// <summary>
    /// Parses OP's recognition string as "x,y,label" entries joined by '|'. Coordinates are
    /// absolute image positions. For each entry, every dictionary glyph with that label is tried at
    /// that spot and the one with the fewest mismatched pixels wins.
    /// </summary>
    private static List<WordGroup> ReadRecognizedGlyphs(string result, BinaryPreview mask, Region area,
        ILookup<string, GlyphEntry> entries, Dictionary<string, GlyphPattern[]> patterns, ref long remainingPixelChecks)
    {
        var recognized = new List<WordGroup>();
        for (var position = 0; position < result.Length;)
        {
            if (recognized.Count >= MaxWordResults) throw WordLimit();

            var comma = result.IndexOf(',', position);
            var secondComma = comma < 0 ? -1 : result.IndexOf(',', comma + 1);
            // Both coordinates must be unsigned decimal numbers ending at the first two commas;
            // anything else fails the whole result.
            if (secondComma < 0 ||
                !int.TryParse(result.AsSpan(position, comma - position), NumberStyles.None, CultureInfo.InvariantCulture, out var left) ||
                !int.TryParse(result.AsSpan(comma + 1, secondComma - comma - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var top))
                throw WordResultError();
            position = secondComma + 1;
            // Afterwards, position sits after the label and its '|' separator, or at the end of
            // the string.
            var glyphText = ReadNativeLabel(result, ref position, entries);

            // Patterns are decoded once per label and cached; decoding charges the shared budget.
            if (!patterns.TryGetValue(glyphText, out var same))
            {
                var loaded = new List<GlyphPattern>();
                foreach (var existing in entries[glyphText])
                    loaded.Add(GlyphPattern.Read(existing.Data, ref remainingPixelChecks));
                same = loaded.ToArray();
                patterns.Add(glyphText, same);
            }
            // Engine coordinates are absolute; subtracting the area origin gives the position in
            // the mask.
            var sourceX = left - area.X;
            var sourceY = top - area.Y;
            GlyphPattern? matched = null;
            var bestErrors = int.MaxValue;
            // Each glyph with this label is compared at the reported spot, skipping ones that
            // would run past the mask. The one with the fewest differing pixels wins, the first
            // one on ties, and a perfect match ends the scan.
            foreach (var pattern in same)
            {
                if (sourceX < 0 || sourceY < 0 || pattern.Width > mask.Width - sourceX || pattern.Height > mask.Height - sourceY) continue;
                // The full pattern area is charged even when CountErrors stops early.
                remainingPixelChecks -= pattern.Width * pattern.Height;
                if (remainingPixelChecks < 0) throw WordLimit();
                // bestErrors is the cutoff, so a candidate stops counting once it can no longer
                // beat the best so far.
                var errors = pattern.CountErrors(mask, sourceX, sourceY, bestErrors);
                if (errors >= bestErrors) continue;
                matched = pattern;
                bestErrors = errors;
                if (errors == 0) break;
            }
            // When no glyph fits at the reported spot, the result cannot be placed and the whole
            // call fails.
            if (matched is not { } source) throw WordResultError();

            // The group's box is the glyph's ink bounds, not its full cell, shifted to the
            // reported position.
            var ink = source.Ink;
            var glyphArea = new Region(left + ink.X, top + ink.Y, ink.Width, ink.Height);
            recognized.Add(new WordGroup(glyphArea, glyphText));
        }
        return recognized;
    }

    /// <summary>
    /// Labels may themselves contain ',' or '|', so the longest candidate of up to 7 characters
    /// that ends at a '|' or at the end of the string and is a known label is taken. Example: with
    /// labels "a" and "a|b", the text "a|b|1,2,c" reads "a|b" and moves start to the "1".
    /// </summary>
    private static string ReadNativeLabel(string result, ref int start, ILookup<string, GlyphEntry> entries)
    {
        // OP 先返回识别框，再返回文字；支持混合标签时不能依赖字符数等于字节数。
        for (var length = Math.Min(result.Length, start + 7); length > start; length--)
        {
            if (length != result.Length && result[length] != '|') continue;
            var label = result[start..length];
            if (!entries.Contains(label)) continue;
            start = length == result.Length ? length : length + 1;
            return label;
        }
        throw WordResultError();
    }

    /// <summary>
    /// Sorts glyphs by top edge and starts a new line when a glyph's top is at or below the lowest
    /// bottom seen in the current line; each line is then ordered left to right. Example: boxes at
    /// y 0 (height 10), y 3 (height 8) and y 12 form two lines.
    /// </summary>
    private static IReadOnlyList<WordGroup[]> ReadGroupLines(IEnumerable<WordGroup> source)
    {
        var lines = new List<List<WordGroup>>();
        var currentBottom = -1;
        foreach (var match in source.OrderBy(match => match.Area.Y))
        {
            if (lines.Count == 0 || match.Area.Y >= currentBottom) { lines.Add([]); currentBottom = -1; }
            lines[^1].Add(match);
            currentBottom = Math.Max(currentBottom, match.Area.Y + match.Area.Height);
        }
        return lines.Select(line => line.OrderBy(glyph => glyph.Area.X).ToArray()).ToArray();
    }

    /// <summary>
    /// Lines are joined with '\n', which the options overload of Ocr replaces with its separator.
    /// </summary>
    private static string ReadGroupText(IEnumerable<WordGroup> source) =>
        string.Join('\n', ReadGroupLines(source).Select(line => string.Concat(line.Select(glyph => glyph.Text))));

    /// <summary>
    /// Inclusive containment: inner may touch outer's edges.
    /// </summary>
    private static bool Contains(Region outer, Region inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y && inner.X + inner.Width <= outer.X + outer.Width && inner.Y + inner.Height <= outer.Y + outer.Height;

    private static AutomationException WordLimit() => new("word_result_limit", "词组过多或点阵比对量过大。请缩小选区，单次最多处理 1,800 个结果。");

    private static AutomationException WordResultError() => new("word_result_invalid", "OP 未返回可定位到当前字库的词组识别结果。");

    /// <summary>
    /// Decoded glyph bits plus the bounding box of the set bits, used to place and compare a glyph
    /// against a mask.
    /// </summary>
    private readonly record struct GlyphPattern(int Width, int Height, byte[] Bits, Region Ink)
    {
        public static GlyphPattern Read(string data, ref long remainingPixelChecks)
        {
            // The whole bit count is charged to the shared pixel-check budget before any decoding.
            var (height, width, _) = ReadGlyphSize(data);
            remainingPixelChecks -= (long)height * width;
            if (remainingPixelChecks < 0) throw WordLimit();

            // OP 词典数据为：左列连续存放，高在前，宽在后。
            var start = data.LastIndexOf('$') + 1;
            // The bits are the hex text after the last '$'.
            var bits = Convert.FromHexString(data[start..]);
            var left = width;
            var top = height;
            var right = 0;
            var bottom = 0;
            // The outer loop walks the glyph's columns and the inner one walks points down a
            // column. Example: with a height of 12, bit 27 is column 2, row 3.
            for (var column = 0; column < width; column++)
                for (var row = 0; row < height; row++)
                    if (Pixel(bits, column * height + row) == 0) continue;
                    else
                    {
                        left = Math.Min(left, column);
                        top = Math.Min(top, row);
                        right = Math.Max(right, column + 1);
                        bottom = Math.Max(bottom, row + 1);
                    }
            // A glyph with no set bit has no ink box and is rejected.
            if (right <= left || bottom <= top) throw WordResultError();
            return new GlyphPattern(width, height, bits, new Region(left, top, right - left, bottom - top));
        }

        /// <summary>
        /// Counts cells where glyph and mask differ, both ink and background. It returns as soon as
        /// the count reaches cutoff, because such a count can no longer win.
        /// </summary>
        public int CountErrors(BinaryPreview source, int x, int y, int cutoff)
        {
            var errors = 0;
            for (var column = 0; column < Width; column++)
                for (var row = 0; row < Height; row++)
                    if (Pixel(Bits, column * Height + row) != source.Pixels[(y + row) * source.Width + x + column] &&
                        ++errors >= cutoff)
                        return errors;
            return errors;
        }

        /// <summary>
        /// Bits are numbered from the lowest bit of each byte; for example, index 27 is bit 3 of
        /// byte 3.
        /// </summary>
        private static int Pixel(byte[] bits, int index) => (bits[index >> 3] >> (index & 7)) & 1;
    }

    /// <summary>
    /// Three numbers compared per rule: hue, saturation and value for color rules, or the gray
    /// level in First with the other two at 0.
    /// </summary>
    private readonly record struct ColorComponents(double First, double Second, double Third)
    {
        /// <summary>
        /// Converts to rounded HSV. Example: r 255, g 128, b 0 has delta 255, so hue is 60 × 128 /
        /// 255 ≈ 30.1, rounded to 30, with saturation 100 and value 100.
        /// </summary>
        public static ColorComponents FromRgb(int r, int g, int b)
        {
            var high = Math.Max(r, Math.Max(g, b));
            var low = Math.Min(r, Math.Min(g, b));
            var delta = high - low;
            var hue = delta == 0 ? 0 : high == r ? 60 * (g - b) / (double)delta : high == g ? 120 + 60 * (b - r) / (double)delta : 240 + 60 * (r - g) / (double)delta;
            // Negative hues from the red branch are moved into 0–360 before rounding.
            var hueValue = (int)Math.Round(hue < 0 ? hue + 360 : hue, MidpointRounding.AwayFromZero);
            var saturation = high == 0 ? 0 : (int)Math.Round(100.0 * delta / high, MidpointRounding.AwayFromZero);
            return new ColorComponents(hueValue, saturation, Math.Round(100.0 * high / 255, MidpointRounding.AwayFromZero));
        }
    }

    /// <summary>
    /// A pixel matches when every component lies within Spread of Center. When no spread is given
    /// the spread is zero, and only exact values match.
    /// </summary>
    private readonly record struct ColorCriterion(ColorComponents Center, ColorComponents Spread)
    {
        public bool Contains(ColorComponents color) =>
            Math.Abs(color.First - Center.First) <= Spread.First && Math.Abs(color.Second - Center.Second) <= Spread.Second && Math.Abs(color.Third - Center.Third) <= Spread.Third;

        /// <summary>
        /// Formats are "H.S.V" or "H.S.V-dH.dS.dV", with hue up to 360 and the others up to 100, or
        /// "#G" / "#G-dG" with gray up to 255. Example: "20.30.40-2.5.5" matches hue 18–22,
        /// saturation 25–35 and value 35–45.
        /// </summary>
        public static ColorCriterion Parse(string value, bool gray)
        {
            var parts = value.Split('-', StringSplitOptions.TrimEntries);
            if (parts.Length is < 1 or > 2) throw InvalidColor();
            if (gray)
            {
                // In grayscale mode every rule must start with '#', while the spread after '-' has
                // no '#'.
                if (!parts[0].StartsWith('#')) throw InvalidColor();
                return new ColorCriterion(new ColorComponents(ParsePart(parts[0][1..], 255), 0, 0), new ColorComponents(parts.Length == 2 ? ParsePart(parts[1], 255) : 0, 0, 0));
            }
            var center = ParseHsv(parts[0]);
            var spread = parts.Length == 2 ? ParseHsv(parts[1]) : default;
            return new ColorCriterion(center, spread);
        }

        private static ColorComponents ParseHsv(string value)
        {
            var parts = value.Split('.', StringSplitOptions.TrimEntries);
            if (parts.Length != 3) throw InvalidColor();
            return new ColorComponents(ParsePart(parts[0], 360), ParsePart(parts[1], 100), ParsePart(parts[2], 100));
        }

        /// <summary>
        /// Digits only, with no sign or spaces, and the value may not exceed limit.
        /// </summary>
        private static int ParsePart(string value, int limit)
        {
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number > limit) throw InvalidColor();
            return number;
        }

        private static ArgumentException InvalidColor() => new("颜色格式示例：RGB 9F2E3F-030303，HSV 20.30.40-2.5.5，灰度 #40-0 或 #70-10。以 | 分隔同类颜色，b@ 表示背景色。");
    }

    /// <summary>
    /// P/Invoke declarations using stdcall. Strings are passed as UTF-16, and functions returning
    /// IntPtr give UTF-16 text that callers read through ReadString. Callers treat an int return of
    /// 1 as success.
    /// </summary>
    private static class Native
    {
        private const string Dll = "op_c_api_x64.dll";
        private const CallingConvention Convention = CallingConvention.StdCall;
        private const CharSet Unicode = CharSet.Unicode;

        [DllImport(Dll, EntryPoint = "OpSetMemDict", ExactSpelling = true, CallingConvention = Convention)]
        internal static extern int OpSetMemDict(OpHandle handle, int slot, byte[] data, int length);

        [DllImport(Dll, EntryPoint = "OpGetDict", ExactSpelling = true, CallingConvention = Convention)]
        internal static extern IntPtr OpGetDict(OpHandle handle, int slot, int index);

        [DllImport(Dll, EntryPoint = "OpAddDict", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern int OpAddDict(OpHandle handle, int slot, string data);

        [DllImport(Dll, EntryPoint = "OpClearDict", ExactSpelling = true, CallingConvention = Convention)]
        internal static extern int OpClearDict(OpHandle handle, int slot);

        [DllImport(Dll, EntryPoint = "OpSaveDict", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern int OpSaveDict(OpHandle handle, int slot, string path);

        [DllImport(Dll, EntryPoint = "OpFetchWordEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFetchWordEx(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity, string text);

        [DllImport(Dll, EntryPoint = "OpFetchWordsEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFetchWordsEx(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity, string text, int minWidth, int minHeight, int padding);

        [DllImport(Dll, EntryPoint = "OpGetBinaryPreview", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpGetBinaryPreview(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity, out int pointCount);

        [DllImport(Dll, EntryPoint = "OpGetWordPreview", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpGetWordPreview(OpHandle handle, string data, out int result);

        [DllImport(Dll, EntryPoint = "OpNormalizeWordDict", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpNormalizeWordDict(OpHandle handle, string data, out int count);

        [DllImport(Dll, EntryPoint = "OpFindColorEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFindColorEx(OpHandle handle, int x1, int y1, int x2, int y2, string color, double similarity, int direction);

        [DllImport(Dll, EntryPoint = "OpFindMultiColorEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFindMultiColorEx(OpHandle handle, int x1, int y1, int x2, int y2, string firstColor, string offsets, double similarity, int direction);

        [DllImport(Dll, EntryPoint = "OpFindPicEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFindPicEx(OpHandle handle, int x1, int y1, int x2, int y2, string files, string deltaColor, double similarity, int direction);

        [DllImport(Dll, EntryPoint = "OpFindStrEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFindStrEx(OpHandle handle, int x1, int y1, int x2, int y2, string text, string color, double similarity);

        [DllImport(Dll, EntryPoint = "OpOcrEx", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpOcrEx(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity);

        [DllImport(Dll, EntryPoint = "OpFetchWordsByRects", ExactSpelling = true, CharSet = Unicode, CallingConvention = Convention)]
        internal static extern IntPtr OpFetchWordsByRects(OpHandle handle, int left, int top, int right, int bottom, string color, double similarity, string text, string rectangles);
    }

    /// <summary>
    /// Static, so it is shared by every session; ReadBinaryDictionary holds it for the whole life
    /// of its scratch handle.
    /// </summary>
    private static readonly object ImportGate = new();
}

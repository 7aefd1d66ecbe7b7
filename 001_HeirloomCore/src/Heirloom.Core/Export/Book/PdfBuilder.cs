/*
 * Builds a PDF 1.7 file in memory and writes it in one pass. PdfBuilder keeps object bodies in a
 * list indexed by object number, reserving numbers as fonts, images and pages are added and
 * filling some bodies later. Callers draw into a PdfPage with text, rule, rectangle, polygon,
 * shadow and image operators, then Finish it, which compresses its operators and writes a page
 * dictionary. Text goes out as two-byte glyph ids, and each PdfFont records the glyphs it emitted.
 * Save must follow all drawing, since it subsets each font from those glyphs before writing the
 * body and cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Heirloom.Core.Export.Book;

/// <summary>An RGB colour in PDF's native 0–1 range.</summary>
public readonly record struct Rgb(double R, double G, double B)
{
    /// <summary>
    /// rg sets the fill colour used for text and filled shapes; RG on Stroke sets the line colour.
    /// </summary>
    public string Fill => F(R) + " " + F(G) + " " + F(B) + " rg";
    public string Stroke => F(R) + " " + F(G) + " " + F(B) + " RG";
    /// <summary>
    /// Formats with at most three decimals in the invariant culture, so 0.12345 becomes 0.123 and
    /// 2.0 becomes 2, never with a comma separator.
    /// </summary>
    internal static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>A TrueType font embedded as Identity-H CIDFontType2, so any text shapes correctly.</summary>
public sealed class PdfFont
{
    public TrueTypeFont Font { get; }
    /// <summary>
    /// Resource name such as F1, under which pages refer to the font.
    /// </summary>
    internal string Resource { get; }
    /// <summary>
    /// Reserved by PdfBuilder.AddFont; the dictionary at this number is written only during Save.
    /// </summary>
    internal int ObjectId { get; set; }
    /// <summary>
    /// Maps each glyph id emitted by Encode to the first code point that produced it; Save builds
    /// the subset and ToUnicode from this.
    /// </summary>
    internal readonly Dictionary<ushort, int> Used = new();

    internal PdfFont(TrueTypeFont font, string resource) { Font = font; Resource = resource; }

    /// <summary>Width of <paramref name="s"/> in points at <paramref name="size"/>.</summary>
    public double Measure(string s, double size)
    {
        // Sums advance widths in thousandths of an em: glyphs totalling 1000 units at size 12
        // measure 12 points.
        double units = 0;
        foreach (int cp in Codepoints(s)) units += Font.Width1000(Font.Glyph(cp));
        return units * size / 1000;
    }

    /// <summary>
    /// Yields code points, joining a valid surrogate pair into one value such as 0x1F600; a lone
    /// surrogate is yielded as its own char value.
    /// </summary>
    internal static IEnumerable<int> Codepoints(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                { yield return char.ConvertToUtf32(s[i], s[i + 1]); i++; }
            else yield return s[i];
        }
    }

    /// <summary>
    /// Returns a hex string of four digits per glyph id, matching the two-byte codes of Identity-H,
    /// and records each new glyph in Used as a side effect.
    /// </summary>
    internal string Encode(string s)
    {
        var sb = new StringBuilder("<");
        foreach (int cp in Codepoints(s))
        {
            ushort g = Font.Glyph(cp);
            // When two code points share a glyph, the first one seen is kept for ToUnicode.
            if (!Used.ContainsKey(g)) Used[g] = cp;
            sb.Append(g.ToString("X4"));
        }
        return sb.Append('>').ToString();
    }
}

/// <summary>A JPEG embedded as-is with DCTDecode — no re-encoding, so the photo keeps its quality.</summary>
public sealed class PdfImage
{
    public int Width { get; }
    public int Height { get; }
    internal byte[] Jpeg { get; }
    internal int Components { get; }
    internal int ObjectId { get; set; }
    internal string Resource { get; set; } = "";

    public PdfImage(byte[] jpeg)
    {
        Jpeg = jpeg;
        // Throws for bytes JpegInfo cannot read, so an image object only exists with known
        // dimensions.
        var info = JpegInfo.Read(jpeg) ?? throw new InvalidDataException("Not a JPEG image.");
        (Width, Height, Components) = info;
    }
}

/// <summary>Reads width/height/components from a baseline, progressive or extended JPEG's SOF marker.</summary>
public static class JpegInfo
{
    public static (int Width, int Height, int Components)? Read(byte[] b)
    {
        // Requires the SOI marker FF D8 at the start.
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        int i = 2;
        // The bound keeps b[i + 9], the component count, inside the array.
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            byte marker = b[i + 1];
            // Consecutive 0xFF bytes are fill; advance one and re-read.
            if (marker == 0xFF) { i++; continue; }

            // Standalone markers carry no length.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01 or 0xD8) { i += 2; continue; }

            // Segment length is big-endian and counts its own two bytes but not the marker, hence
            // the skip of 2 + len.
            int len = (b[i + 2] << 8) | b[i + 3];
            // 0xC4/0xC8/0xCC are not frames.
            bool frame = marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
            // In a frame header, i+4 is precision, i+5 height, i+7 width and i+9 component count:
            // bytes FF C0 00 11 08 01 E0 02 80 03 give 640×480 with 3 components.
            if (frame) return (ReadU16(b, i + 7), ReadU16(b, i + 5), b[i + 9]);
            i += 2 + len;
        }
        return null;
    }

    private static int ReadU16(byte[] b, int i) => (b[i] << 8) | b[i + 1];
}

/// <summary>Writes a PDF 1.7 by hand.</summary>
public sealed class PdfBuilder
{
    /// <summary>
    /// Index is the PDF object number; slot 0 stays null for the free entry of the cross-reference
    /// table.
    /// </summary>
    private readonly List<byte[]?> _objects;
    private readonly List<int> _pageIds;
    private readonly List<PdfFont> _fonts;
    private readonly List<PdfImage> _images;
    private readonly int _pagesId;

    public double Width { get; }
    public double Height { get; }

    public PdfBuilder(double width, double height)
    {
        _objects = [null];
        _pageIds = [];
        _fonts = [];
        _images = [];
        Width = width;
        Height = height;
        Reserve();                    // 1: catalogue
        _pagesId = Reserve();         // 2: page tree
    }

    /// <summary>
    /// Hands out the next object number with an empty body, so objects can be referenced before
    /// their content exists.
    /// </summary>
    private int Reserve() { _objects.Add(null); return _objects.Count - 1; }
    /// <summary>
    /// Latin-1 turns each char below 256 into one byte, so the offsets Save measures match the
    /// text.
    /// </summary>
    private void Set(int id, string body) => _objects[id] = Encoding.Latin1.GetBytes(body);

    private void SetStream(int id, string dict, byte[] data)
    {
        using var ms = new MemoryStream();
        // /Length is the byte count of data as passed, so for deflated streams it is the
        // compressed size.
        byte[] head = Encoding.Latin1.GetBytes($"<< {dict} /Length {data.Length} >>\nstream\n");
        ms.Write(head);
        ms.Write(data);
        ms.Write("\nendstream"u8);
        _objects[id] = ms.ToArray();
    }

    /// <summary>Embeds a font once; later pages reuse the same dictionary.</summary>
    public PdfFont AddFont(TrueTypeFont font)
    {
        // Deduplicates by font file path, ignoring case, so one file yields one PdfFont and one
        // resource name.
        var existing = _fonts.FirstOrDefault(f => string.Equals(f.Font.Path, font.Path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;

        // The number is reserved now so pages can refer to it; WriteFont fills in the body during
        // Save.
        var pf = new PdfFont(font, "F" + (_fonts.Count + 1)) { ObjectId = Reserve() };
        _fonts.Add(pf);
        return pf;
    }

    public PdfImage AddImage(byte[] jpeg)
    {
        var img = new PdfImage(jpeg) { Resource = "Im" + (_images.Count + 1), ObjectId = Reserve() };
        // One component maps to gray, four to CMYK with each channel's decode range inverted, and
        // any other count is treated as RGB.
        string space = img.Components switch
        {
            1 => "/DeviceGray",
            4 => "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]",
            _ => "/DeviceRGB",
        };
        // Unlike fonts, the image object is complete at once, since it needs nothing from later
        // pages.
        SetStream(img.ObjectId,
            $"/Type /XObject /Subtype /Image /Width {img.Width} /Height {img.Height} " +
            $"/ColorSpace {space} /BitsPerComponent 8 /Filter /DCTDecode", jpeg);
        _images.Add(img);
        return img;
    }

    /// <summary>A page the caller draws into before <see cref="PdfPage.Finish"/>.</summary>
    public PdfPage NewPage() => new(this);

    internal void Finish(PdfPage page)
    {
        // The content stream is reserved just before the page dictionary, so each page takes two
        // consecutive object numbers.
        int content = Reserve();
        SetStream(content, "/Filter /FlateDecode", Deflate(Encoding.Latin1.GetBytes(page.Ops.ToString())));

        // Lists every font added so far, whether or not this page uses it; fonts added after this
        // call are absent from this page's resources.
        string fonts = string.Join(" ", _fonts.Select(f => $"/{f.Resource} {f.ObjectId} 0 R"));
        // Distinct collapses repeated draws of one image into a single resource entry.
        string xobjs = string.Join(" ", page.Images.Distinct().Select(i => $"/{i.Resource} {i.ObjectId} 0 R"));
        // Shade is the graphics state that Shadow selects; /ca 0.07 sets its fill alpha.
        string res = "/Font << " + fonts + " >> /ExtGState << /Shade << /Type /ExtGState /ca 0.07 >> >>" +
                     (xobjs.Length > 0 ? " /XObject << " + xobjs + " >>" : "");

        int pageId = Reserve();
        Set(pageId,
            $"<< /Type /Page /Parent {_pagesId} 0 R /MediaBox [0 0 {Rgb.F(Width)} {Rgb.F(Height)}] " +
            $"/Resources << {res} >> /Contents {content} 0 R >>");
        _pageIds.Add(pageId);
    }

    public int PageCount => _pageIds.Count;

    /// <summary>Writes the file: fonts first (subsetting needs every page's glyphs), then the catalogue.</summary>
    public void Save(string path, string title, string creator)
    {
        // WriteFont reserves four more objects per font and reads Used, which is complete only
        // once all drawing is done.
        foreach (var f in _fonts)
            WriteFont(f);

        Set(1, $"<< /Type /Catalog /Pages {_pagesId} 0 R >>");
        Set(_pagesId, $"<< /Type /Pages /Kids [{string.Join(" ", _pageIds.Select(p => p + " 0 R"))}] /Count {_pageIds.Count} >>");

        // Info is reserved last, so its number follows every page and font object.
        int info = Reserve();
        Set(info, $"<< /Title {TextString(title)} /Creator {TextString(creator)} /Producer {TextString(creator)} " +
                  $"/CreationDate (D:{DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}Z) >>");

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        var offsets = new long[_objects.Count];
        // The second line carries bytes above 127 so tools treat the file as binary.
        fs.Write(Encoding.Latin1.GetBytes("%PDF-1.7\n%âãÏÓ\n"));

        for (int i = 1; i < _objects.Count; i++)
        {
            // Byte offset of each object header, later listed in the cross-reference table.
            offsets[i] = fs.Position;
            fs.Write(Encoding.Latin1.GetBytes($"{i} 0 obj\n"));
            // A reserved slot never given a body is written as the null object.
            fs.Write(_objects[i] ?? Encoding.Latin1.GetBytes("null"));
            fs.Write("\nendobj\n"u8);
        }

        long xref = fs.Position;
        var tail = new StringBuilder();
        // Entry 0 heads the free list with generation 65535; each entry is exactly 20 bytes,
        // including the space before the newline.
        tail.Append($"xref\n0 {_objects.Count}\n0000000000 65535 f \n");
        // An object starting at byte 15, for example, is recorded as 0000000015 00000 n.
        for (int i = 1; i < _objects.Count; i++) tail.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
        // startxref gives the byte offset of the xref keyword, taken before the table was built.
        tail.Append($"trailer\n<< /Size {_objects.Count} /Root 1 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        fs.Write(Encoding.Latin1.GetBytes(tail.ToString()));
    }

    private void WriteFont(PdfFont f)
    {
        var tt = f.Font;
        // The name is KI, the resource name, a plus sign and the file name's letters and digits:
        // F1 with Noto-Serif.ttf gives KIF1+NotoSerif.
        string sub = "KI" + f.Resource + "+" + new string(Path.GetFileNameWithoutExtension(tt.Path)
            .Where(char.IsLetterOrDigit).ToArray());

        // Sorted glyph ids drive both the subset and the width array.
        var glyphs = f.Used.Keys.OrderBy(g => g).ToList();

        // Font program.
        int fileId = Reserve();
        byte[] subset = tt.Subset(glyphs);
        // /Length1 is the uncompressed size of the font program, while SetStream records the
        // compressed size.
        SetStream(fileId, $"/Filter /FlateDecode /Length1 {subset.Length}", Deflate(subset));

        int flags = 32 | (tt.ItalicAngle != 0 ? 64 : 0) | 2;   // nonsymbolic | italic | serif

        // Metrics are scaled to 1000-unit glyph space through Scale1000.
        int desc = Reserve();
        Set(desc,
            $"<< /Type /FontDescriptor /FontName /{sub} /Flags {flags} " +
            $"/FontBBox [{Rgb.F(tt.Scale1000(tt.XMin))} {Rgb.F(tt.Scale1000(tt.YMin))} {Rgb.F(tt.Scale1000(tt.XMax))} {Rgb.F(tt.Scale1000(tt.YMax))}] " +
            $"/ItalicAngle {Rgb.F(tt.ItalicAngle)} /Ascent {Rgb.F(tt.Scale1000(tt.Ascent))} /Descent {Rgb.F(tt.Scale1000(tt.Descent))} " +
            $"/CapHeight {Rgb.F(tt.Scale1000(tt.CapHeight))} /StemV 80 /FontFile2 {fileId} 0 R >>");

        // Glyph widths, as /W runs.
        var w = new StringBuilder();
        // Each used glyph gets its own entry, such as 36 [611]; glyphs not listed fall back to /DW
        // 500.
        foreach (ushort g in glyphs) w.Append(g).Append(" [").Append(Rgb.F(tt.Width1000(g))).Append("] ");

        int cid = Reserve();
        // CIDToGIDMap Identity makes each two-byte code from Encode the glyph id itself.
        Set(cid,
            $"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{sub} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
            $"/FontDescriptor {desc} 0 R /CIDToGIDMap /Identity /DW 500 /W [{w}] >>");

        // ToUnicode keeps copy/paste and search working.
        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n" +
                    "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n" +
                    "/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

        // A bfchar block holds at most 100 entries, so mappings go out in chunks of 100, sorted by
        // glyph id.
        foreach (var chunk in f.Used.OrderBy(kv => kv.Key).Chunk(100))
        {
            cmap.Append(chunk.Length).Append(" beginbfchar\n");
            foreach (var (glyph, cp) in chunk)
            {
                // A code point above 0xFFFF becomes a surrogate pair, so its target has eight hex
                // digits instead of four.
                byte[] u = Encoding.BigEndianUnicode.GetBytes(char.ConvertFromUtf32(cp));
                cmap.Append('<').Append(glyph.ToString("X4")).Append("> <").Append(Convert.ToHexString(u)).Append(">\n");
            }
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");

        int toUni = Reserve();
        SetStream(toUni, "/Filter /FlateDecode", Deflate(Encoding.ASCII.GetBytes(cmap.ToString())));

        // Fills the Type0 dictionary at the number reserved in AddFont, which pages already
        // reference.
        Set(f.ObjectId,
            $"<< /Type /Font /Subtype /Type0 /BaseFont /{sub} /Encoding /Identity-H " +
            $"/DescendantFonts [{cid} 0 R] /ToUnicode {toUni} 0 R >>");
    }

    /// <summary>
    /// The output has the zlib header and checksum that FlateDecode expects; the ZLibStream is
    /// disposed before ToArray to flush the final block, which leaveOpen allows.
    /// </summary>
    private static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data);
        return ms.ToArray();
    }

    /// <summary>Titles and names can be any script, so they go out as UTF-16BE with a BOM.</summary>
    private static string TextString(string s)
    {
        // Printable ASCII goes out as a literal string with backslashes and parentheses escaped;
        // anything else, such as Café, becomes hex UTF-16BE after FEFF.
        if (s.All(c => c >= ' ' && c < 127))
            return "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
        return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
    }
}

/// <summary>One page's content, with the handful of operators the book needs.</summary>
public sealed class PdfPage
{
    private readonly PdfBuilder _doc;
    private bool _done;

    /// <summary>
    /// Accumulated operators; PdfBuilder.Finish deflates them into the page's content stream.
    /// </summary>
    internal readonly StringBuilder Ops = new();
    /// <summary>
    /// Every image drawn, so the page's resource dictionary can name them.
    /// </summary>
    internal readonly List<PdfImage> Images = [];

    internal PdfPage(PdfBuilder doc) => _doc = doc;

    private static string F(double v) => Rgb.F(v);

    public void Text(PdfFont font, double size, Rgb color, double x, double y, string s)
    {
        if (s.Length == 0) return;
        // Each BT resets the text matrix, so Td places the baseline at absolute x, y.
        Ops.Append("BT ").Append(color.Fill).Append(" /").Append(font.Resource).Append(' ').Append(F(size))
           .Append(" Tf ").Append(F(x)).Append(' ').Append(F(y)).Append(" Td ").Append(font.Encode(s)).Append(" Tj ET\n");
    }

    public void Line(double x1, double y1, double x2, double y2, Rgb color, double weight)
    {
        // Sets stroke colour and width, then strokes one path from (x1, y1) to (x2, y2).
        Ops.Append(color.Stroke).Append(' ').Append(F(weight)).Append(" w ")
           .Append(F(x1)).Append(' ').Append(F(y1)).Append(" m ").Append(F(x2)).Append(' ').Append(F(y2)).Append(" l S\n");
    }

    public void StrokeRect(double x, double y, double w, double h, Rgb color, double weight)
    {
        Ops.Append(color.Stroke).Append(' ').Append(F(weight)).Append(" w ")
           .Append(F(x)).Append(' ').Append(F(y)).Append(' ').Append(F(w)).Append(' ').Append(F(h)).Append(" re S\n");
    }

    public void FillRect(double x, double y, double w, double h, Rgb color)
    {
        // re takes the lower-left corner and size in PDF's bottom-up coordinates.
        Ops.Append(color.Fill).Append(' ').Append(F(x)).Append(' ').Append(F(y)).Append(' ')
           .Append(F(w)).Append(' ').Append(F(h)).Append(" re f\n");
    }

    /// <summary>A closed polygon in <see cref="Rgb"/>.</summary>
    public void FillPolygon(Rgb color, params (double x, double y)[] pts)
    {
        Ops.Append(color.Fill).Append(' ');
        // The first point starts the path with m, the rest extend it with l, and h closes it back
        // to the first.
        for (int i = 0; i < pts.Length; i++) Ops.Append(F(pts[i].x)).Append(' ').Append(F(pts[i].y))
            .Append(i == 0 ? " m " : " l ");
        Ops.Append("h f\n");
    }

    /// <summary>A low, soft shadow drawn as offset translucent rectangles.</summary>
    public void Shadow(double x, double y, double w, double h)
    {
        // q and Q confine the translucent state and black fill to the shadow.
        Ops.Append("q /Shade gs 0 0 0 rg\n");
        for (int i = 1; i <= 4; i++)
        {
            // Layers grow by 1.1 points per step: d is 1.1, 2.2, 3.3, 4.4, each rectangle 2d wider
            // and taller, shifted 0.6 right and 1.6 down; overlapping alpha darkens the centre
            // most.
            double d = i * 1.1;
            Ops.Append(F(x - d + 0.6)).Append(' ').Append(F(y - d - 1.6)).Append(' ')
               .Append(F(w + 2 * d)).Append(' ').Append(F(h + 2 * d)).Append(" re f\n");
        }
        Ops.Append("Q\n");
    }

    public void Image(PdfImage img, double x, double y, double w, double h)
    {
        Images.Add(img);
        // cm maps the image's unit square onto a w by h box at x, y; q and Q restore the matrix
        // afterwards.
        Ops.Append("q ").Append(F(w)).Append(" 0 0 ").Append(F(h)).Append(' ')
           .Append(F(x)).Append(' ').Append(F(y)).Append(" cm /").Append(img.Resource).Append(" Do Q\n");
    }

    public void Finish()
    {
        // The guard makes repeat calls harmless, so a page is added to the document once.
        if (_done) return;
        _done = true;
        _doc.Finish(this);
    }
}

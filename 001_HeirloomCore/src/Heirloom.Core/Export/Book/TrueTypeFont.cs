/*
 * Parses a TrueType font from its raw bytes: the table directory, the metrics used to lay out
 * text, and a Unicode character map chosen from whichever subtable ranks best. TryLoad is the
 * public way in and returns null rather than throwing. Glyph, Has and Width1000 let a layout step
 * map characters to glyph ids and scale widths into 1000-unit glyph space. Subset then takes the
 * glyph ids that were used and builds a new font file that keeps only their outlines, leaving
 * every glyph id where it was. All reads go through big-endian helpers that index into Data.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Heirloom.Core.Export.Book;

/// <summary>
/// A TrueType outline font read straight from its file: the metrics a page
/// needs, the character map, and a subset holding only the glyphs used, for
/// embedding.
/// </summary>
public sealed class TrueTypeFont
{
    /// <summary>
    /// Maps each table tag to the offset and length given in the file's table directory.
    /// </summary>
    private readonly Dictionary<string, (int Offset, int Length)> _tables = new();
    /// <summary>
    /// Codepoint to glyph id; only nonzero glyphs are stored, so an absent key means the font has
    /// no glyph for that codepoint.
    /// </summary>
    private readonly Dictionary<int, ushort> _cmap = new();
    private readonly ushort[] _advance;
    /// <summary>
    /// True when head says loca holds 32-bit offsets; otherwise loca holds 16-bit values that are
    /// half the real offset.
    /// </summary>
    private readonly bool _longLoca;

    public string Path { get; }
    public byte[] Data { get; }
    public int UnitsPerEm { get; }
    public short XMin { get; }
    public short YMin { get; }
    public short XMax { get; }
    public short YMax { get; }
    public short Ascent { get; }
    public short Descent { get; }
    public short CapHeight { get; }
    public double ItalicAngle { get; }
    public int NumGlyphs { get; }
    public bool Embeddable { get; }

    private TrueTypeFont(string path, byte[] data)
    {
        Path = path;
        Data = data;

        // Only the two TrueType version values are accepted; fonts of any other outline type are
        // rejected here.
        var version = U32(0);
        if (version != 0x00010000 && version != 0x74727565)
        {
            throw new NotSupportedException("Not a TrueType outline font.");
        }

        int numTables = U16(4);
        for (int t = 0; t < numTables; t++)
        {
            // The directory starts with a 12-byte header followed by one 16-byte record per table:
            // tag, checksum, offset, length.
            int record = 12 + 16 * t;
            var tag = Encoding.ASCII.GetString(data, record, 4);
            _tables[tag] = ((int)U32(record + 8), (int)U32(record + 12));
        }
        foreach (var required in new[] { "head", "hhea", "hmtx", "maxp", "cmap", "loca", "glyf" })
        {
            if (!_tables.ContainsKey(required))
            {
                throw new NotSupportedException("Font has no " + required + " table.");
            }
        }

        // head fields by offset: unitsPerEm at 18, the bounding box at 36 to 42, and
        // indexToLocFormat at 50.
        int head = _tables["head"].Offset;
        UnitsPerEm = U16(head + 18);
        XMin = S16(head + 36);
        YMin = S16(head + 38);
        XMax = S16(head + 40);
        YMax = S16(head + 42);
        _longLoca = S16(head + 50) == 1;

        int hhea = _tables["hhea"].Offset;
        Ascent = S16(hhea + 4);
        Descent = S16(hhea + 6);
        // hmtx holds only this many full (advance, side bearing) records.
        int numberOfHMetrics = U16(hhea + 34);

        NumGlyphs = U16(_tables["maxp"].Offset + 4);

        // Glyphs past the last long metric share its advance.
        _advance = new ushort[NumGlyphs];
        int hmtx = _tables["hmtx"].Offset;
        ushort advance = 0;
        for (int g = 0; g < NumGlyphs; g++)
        {
            if (g < numberOfHMetrics)
            {
                // Each full hmtx record is 4 bytes with the advance first; later glyphs keep the
                // last value read.
                advance = (ushort)U16(hmtx + 4 * g);
            }
            _advance[g] = advance;
        }

        // Used when OS/2 gives no cap height: with an ascent of 2048 it comes to 1433.
        CapHeight = (short)(Ascent * 0.7);
        Embeddable = true;
        if (_tables.TryGetValue("OS/2", out var os2) && os2.Length >= 10)
        {
            int fsType = U16(os2.Offset + 8);
            // When the low four bits of fsType equal 2, embedding is restricted, so the font is
            // marked not embeddable.
            Embeddable = (fsType & 0xF) != 2;
            if (os2.Length >= 90 && U16(os2.Offset) >= 2)
            {
                // sCapHeight sits at offset 88 and only OS/2 version 2 and later tables have it.
                CapHeight = S16(os2.Offset + 88);
            }
        }

        if (_tables.TryGetValue("post", out var post) && post.Length >= 8)
        {
            // italicAngle is 16.16 fixed point: an integer part of -12 with a fraction of 0x8000
            // gives -11.5.
            ItalicAngle = S16(post.Offset + 4) + U16(post.Offset + 6) / 65536.0;
        }

        ReadCmap();
    }

    /// <summary>The font at <paramref name="path"/>, or null if it is missing or unusable.</summary>
    public static TrueTypeFont? TryLoad(string path)
    {
        try
        {
            return File.Exists(path) ? new TrueTypeFont(path, File.ReadAllBytes(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public ushort Glyph(int codepoint) => _cmap.TryGetValue(codepoint, out var glyph) ? glyph : (ushort)0;

    public bool Has(int codepoint) => _cmap.ContainsKey(codepoint);

    /// <summary>
    /// Turns font units into 1000-unit glyph space: an advance of 1229 at 2048 units per em gives
    /// about 600.1; an out-of-range id gives 0.
    /// </summary>
    public double Width1000(ushort glyph) =>
        glyph >= _advance.Length ? 0 : _advance[glyph] * 1000.0 / UnitsPerEm;

    public double Scale1000(double v) => v * 1000.0 / UnitsPerEm;

    private int U16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(offset));

    private short S16(int offset) => BinaryPrimitives.ReadInt16BigEndian(Data.AsSpan(offset));

    private uint U32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(Data.AsSpan(offset));

    private void ReadCmap()
    {
        int cmap = _tables["cmap"].Offset;
        int numSubtables = U16(cmap + 2);
        int best = -1;
        int bestRank = 99;
        for (int s = 0; s < numSubtables; s++)
        {
            int platform = U16(cmap + 4 + 8 * s);
            int encoding = U16(cmap + 6 + 8 * s);
            // Each encoding record is 8 bytes of platform, encoding and offset, and the offset
            // counts from the start of the cmap table.
            int subtable = cmap + (int)U32(cmap + 8 + 8 * s);
            int format = U16(subtable);

            // Full Unicode before the basic plane, Windows before Unicode platform.
            int rank = (platform, encoding, format) switch
            {
                (3, 10, 12) => 0,
                (0, _, 12) => 1,
                (3, 1, 4) => 2,
                (0, _, 4) => 3,
                _ => 99,
            };
            if (rank < bestRank)
            {
                bestRank = rank;
                best = subtable;
            }
        }
        if (best < 0)
        {
            throw new NotSupportedException("Font has no Unicode character map.");
        }

        // Format 12 is a list of 12-byte groups, each mapping a run of codepoints to consecutive
        // glyph ids from a starting glyph.
        if (U16(best) == 12)
        {
            int numGroups = (int)U32(best + 12);
            for (int grp = 0; grp < numGroups; grp++)
            {
                int at = best + 16 + 12 * grp;
                uint startChar = U32(at);
                uint endChar = U32(at + 4);
                uint startGlyph = U32(at + 8);
                // Groups that span more than 0x30000 codepoints are skipped instead of being
                // expanded one codepoint at a time.
                if (endChar - startChar > 0x30000) continue;
                for (uint c = startChar; c <= endChar; c++)
                {
                    _cmap[(int)c] = (ushort)(startGlyph + (c - startChar));
                }
            }
            return;
        }

        // Format 4 stores four parallel arrays of segCount 16-bit entries; a 2-byte pad sits
        // between endCodes and startCodes.
        int segCountX2 = U16(best + 6);
        int segCount = segCountX2 / 2;
        int endCodes = best + 14;
        int startCodes = endCodes + segCountX2 + 2;
        int idDeltas = startCodes + segCountX2;
        int idRangeOffsets = idDeltas + segCountX2;
        for (int seg = 0; seg < segCount; seg++)
        {
            int endCode = U16(endCodes + 2 * seg);
            int startCode = U16(startCodes + 2 * seg);
            int idDelta = S16(idDeltas + 2 * seg);
            int rangeOffsetAt = idRangeOffsets + 2 * seg;
            int rangeOffset = U16(rangeOffsetAt);
            // A segment that starts at 0xFFFF is the end marker and maps nothing.
            if (startCode == 0xFFFF) continue;
            for (int c = startCode; c <= endCode; c++)
            {
                int glyph;
                if (rangeOffset == 0)
                {
                    // With no range offset the glyph is the codepoint plus the delta, modulo
                    // 65536: for example 65 with a delta of -29 gives glyph 36.
                    glyph = (c + idDelta) & 0xFFFF;
                }
                else
                {
                    // A nonzero idRangeOffset counts in bytes from its own slot in the array,
                    // which is why the address starts from rangeOffsetAt.
                    int glyphAt = rangeOffsetAt + rangeOffset + 2 * (c - startCode);
                    // A glyph address past the end of the data leaves that codepoint unmapped.
                    if (glyphAt + 1 >= Data.Length) continue;
                    glyph = U16(glyphAt);
                    if (glyph != 0)
                    {
                        glyph = (glyph + idDelta) & 0xFFFF;
                    }
                }
                if (glyph != 0)
                {
                    _cmap[c] = (ushort)glyph;
                }
            }
        }
    }

    private (int Start, int End) GlyphRange(int glyph)
    {
        int loca = _tables["loca"].Offset;
        // Start and end come from two consecutive loca entries and are offsets into glyf; equal
        // values mean an empty glyph.
        return _longLoca
            ? ((int)U32(loca + 4 * glyph), (int)U32(loca + 4 * glyph + 4))
            : (U16(loca + 2 * glyph) * 2, U16(loca + 2 * glyph + 2) * 2);
    }

    /// <summary>
    /// A font file holding the given glyphs, the components of any composite
    /// among them, and glyph 0. Other glyphs keep their ids with empty outlines.
    /// </summary>
    public byte[] Subset(IEnumerable<ushort> used)
    {
        // Glyph 0 is always kept. The id != 0 check below lets glyph 0 still be walked when it
        // comes off the stack, even though it is already in the set.
        var keep = new HashSet<int> { 0 };
        var pending = new Stack<int>(used.Select(u => (int)u));
        int glyf = _tables["glyf"].Offset;

        while (pending.Count > 0)
        {
            int id = pending.Pop();
            if (id >= NumGlyphs) continue;
            if (!keep.Add(id) && id != 0) continue;
            var (start, end) = GlyphRange(id);
            if (end <= start) continue;
            int at = glyf + start;
            // A nonnegative contour count marks a simple glyph, which needs nothing else; a
            // negative count marks a composite.
            if (S16(at) >= 0) continue;

            // Composite: walk its components.
            at += 10;
            int flags;
            do
            {
                flags = U16(at);
                pending.Push(U16(at + 2));
                // Each record is flags, then glyph index, then two arguments that are 16-bit when
                // flag 0x01 is set and 8-bit otherwise. The record then ends with a transform: one
                // scale for 0x08, separate x and y scales for 0x40, or a 2x2 matrix for 0x80.
                at += 4 + ((flags & 0x01) != 0 ? 4 : 2);
                if ((flags & 0x08) != 0) at += 2;
                else if ((flags & 0x40) != 0) at += 4;
                else if ((flags & 0x80) != 0) at += 8;
            } while ((flags & 0x20) != 0);
        }

        using var outlines = new MemoryStream();
        // The new loca is always the long form, with NumGlyphs + 1 entries, so no offset has to
        // fit in 16 bits.
        var loca = new byte[4 * (NumGlyphs + 1)];
        for (int id = 0; id < NumGlyphs; id++)
        {
            // A glyph that is dropped still gets an entry, equal to the next one, which gives it a
            // zero length. Glyph ids stay the same, so the copied cmap and hmtx still line up.
            BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(4 * id), (uint)outlines.Length);
            if (!keep.Contains(id)) continue;
            var (start, end) = GlyphRange(id);
            if (end <= start) continue;
            outlines.Write(Data, glyf + start, end - start);
            // Pads each outline to a 4-byte boundary.
            while (outlines.Length % 4 != 0)
            {
                outlines.WriteByte(0);
            }
        }
        BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(4 * NumGlyphs), (uint)outlines.Length);

        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // Only these tables are copied, when present; any other table in the source font is left
        // out of the subset.
        foreach (var tag in new[] { "head", "hhea", "maxp", "hmtx", "cvt ", "fpgm", "prep", "OS/2", "cmap" })
        {
            if (_tables.TryGetValue(tag, out var table))
            {
                tables[tag] = Data.AsSpan(table.Offset, table.Length).ToArray();
            }
        }
        tables["glyf"] = outlines.ToArray();
        tables["loca"] = loca;

        // Version 3 post: no glyph names to carry.
        if (_tables.TryGetValue("post", out var post) && post.Length >= 32)
        {
            // Keeps only post's 32-byte header and sets its version to 3, the form that carries no
            // glyph names.
            var shortPost = Data.AsSpan(post.Offset, 32).ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(shortPost, 0x00030000);
            tables["post"] = shortPost;
        }

        var headTable = tables["head"];
        // Clears checksumAdjustment so it doesn't count toward the checksums; Assemble fills it in
        // at the end. The next write sets indexToLocFormat to long to match the new loca.
        BinaryPrimitives.WriteUInt32BigEndian(headTable.AsSpan(8), 0);
        BinaryPrimitives.WriteInt16BigEndian(headTable.AsSpan(50), 1);

        return Assemble(tables);
    }

    private static byte[] Assemble(SortedDictionary<string, byte[]> tables)
    {
        int numTables = tables.Count;
        int power = 1;
        int entrySelector = 0;
        // Finds the largest power of two not above the table count: for 12 tables, power is 8 and
        // entrySelector is 3, giving searchRange 128 and rangeShift 64.
        while (power * 2 <= numTables)
        {
            power *= 2;
            entrySelector++;
        }

        using var output = new MemoryStream();
        var directory = new byte[12 + 16 * numTables];
        BinaryPrimitives.WriteUInt32BigEndian(directory, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(directory.AsSpan(4), (ushort)numTables);
        BinaryPrimitives.WriteUInt16BigEndian(directory.AsSpan(6), (ushort)(power * 16));
        BinaryPrimitives.WriteUInt16BigEndian(directory.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(directory.AsSpan(10), (ushort)(numTables * 16 - power * 16));
        // Reserves room for the directory now; it is filled in as tables are placed and copied
        // over the front of the output at the end.
        output.Write(directory);

        int index = 0;
        int headOffset = 0;
        // Tables are placed in ordinal tag order, as kept by the sorted dictionary, each starting
        // on a 4-byte boundary.
        foreach (var (tag, bytes) in tables)
        {
            int offset = (int)output.Length;
            if (tag == "head")
            {
                headOffset = offset;
            }
            output.Write(bytes);
            while (output.Length % 4 != 0)
            {
                output.WriteByte(0);
            }

            int record = 12 + 16 * index++;
            Encoding.ASCII.GetBytes(tag).CopyTo(directory, record);
            // Each table's checksum is taken over its unpadded bytes; Checksum pads the last word
            // with zeros, which gives the same value as the padded table.
            BinaryPrimitives.WriteUInt32BigEndian(directory.AsSpan(record + 4), Checksum(bytes));
            BinaryPrimitives.WriteUInt32BigEndian(directory.AsSpan(record + 8), (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(directory.AsSpan(record + 12), (uint)bytes.Length);
        }

        var font = output.ToArray();
        directory.CopyTo(font, 0);
        // The adjustment makes the whole file sum to 0xB1B0AFBA. That sum is taken while the head
        // field still holds zero.
        uint adjustment = 0xB1B0AFBA - Checksum(font);
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(headOffset + 8), adjustment);
        return font;
    }

    private static uint Checksum(byte[] bytes)
    {
        uint sum = 0;
        // Adds up big-endian 32-bit words, wrapping around on overflow. A short last word is
        // padded with zeros, so the bytes 01 02 count as 0x01020000.
        for (int i = 0; i < bytes.Length; i += 4)
        {
            uint word = 0;
            for (int j = 0; j < 4; j++)
            {
                word = (word << 8) | (i + j < bytes.Length ? bytes[i + j] : 0u);
            }
            sum += word;
        }
        return sum;
    }
}

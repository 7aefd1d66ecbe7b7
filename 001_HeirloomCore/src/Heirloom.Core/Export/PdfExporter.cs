/*
 * Writes a single-page searchable PDF by hand. The scan is embedded as JPEG bytes, read directly
 * or re-encoded through a temporary file. A content stream paints the image across the page and
 * overlays invisible transcription text. Objects 1 to 7 are written in order while their byte
 * offsets are recorded for the xref table. EscapePdfString reduces text to characters that both
 * the Latin-1 byte encoding and the WinAnsi-encoded Helvetica font can represent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Heirloom.Core.Import;
using Heirloom.Core.Models;

namespace Heirloom.Core.Export;

/// <summary>
/// Searchable PDF export: a scanned image page (DCTDecode / JPEG XObject) with an
/// invisible text layer containing the transcription.
/// Uses only the built-in PDF Type1 font Helvetica with text strings encoded as Latin-1.
/// </summary>
public static class PdfExporter
{
    /// <summary>Builds a one-page PDF from the item's scan image with transcription text overlay.</summary>
    public static void ExportSearchablePdf(
        ArchiveItem item,
        Transcription? transcription,
        string destPdfPath)
    {
        // Throws before any directory or output file is created, so a missing scan leaves nothing
        // behind.
        if (string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path))
            throw new FileNotFoundException("Scan file not found: " + item.Path);

        string? dir = Path.GetDirectoryName(destPdfPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Non-positive dimensions fall back to the item's stored size, then to 1200 x 1600. The
        // values become both the MediaBox in points and the image Width/Height, so one pixel maps
        // to one point.
        var (w, h) = ImageTools.Dimensions(item.Path);
        if (w <= 0 || h <= 0)
        {
            w = item.Width > 0 ? item.Width : 1200;
            h = item.Height > 0 ? item.Height : 1600;
        }

        byte[] imageBytes;
        string ext = Path.GetExtension(item.Path).ToLowerInvariant();
        // JPEG files are embedded unchanged because DCTDecode expects JPEG data. Other formats are
        // re-encoded at quality 94, and the finally block removes the temp file even if loading or
        // saving throws. Any delete failure is swallowed.
        if (ext is ".jpg" or ".jpeg")
        {
            imageBytes = File.ReadAllBytes(item.Path);
        }
        else
        {
            string tmp = Path.Combine(Path.GetTempPath(), "heirloom-pdf-img-" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                var bmp = ImageTools.Load(item.Path);
                ImageTools.SaveJpeg(bmp, tmp, 94);
                imageBytes = File.ReadAllBytes(tmp);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
            }
        }

        // Text is preferred and RawText is used only when Text is null. With no transcription the
        // source is empty and no text block is written.
        string src = transcription?.Text ?? transcription?.RawText ?? "";
        // Normalising CRLF, trimming and dropping blank lines means lines.Count counts only
        // non-empty lines, which drives the line spacing below.
        var lines = src.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        var content = new StringBuilder();
        // Draw image at full page
        content.AppendLine("q");
        // The cm matrix scales the image's unit square to w x h at the origin, filling the whole
        // page.
        content.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"{w} 0 0 {h} 0 0 cm");
        content.AppendLine("/Im0 Do");
        content.AppendLine("Q");

        if (lines.Count > 0)
        {
            content.AppendLine("BT");
            // Invisible text (Tr 3) — readable by PDF search/copy, not painted over the scan
            content.AppendLine("/F1 14 Tf");
            content.AppendLine("3 Tr");
            // Worked example for h = 1600: the margins are 128 each and usable space is 1344. With
            // 9 lines, lineH = 1344 / 10 = 134.4, clamped to 32, giving a font size of 22. With
            // 100 lines, lineH is 13.3, raised to 16, giving a font size of 12.
            double top = h * 0.08;
            double bottom = h * 0.08;
            double usable = Math.Max(100, h - top - bottom);
            double lineH = Math.Min(32, Math.Max(16, usable / (lines.Count + 1)));
            // Font size relative to line height (avoid overlap on large title blocks)
            double fontSize = Math.Min(22, Math.Max(11, lineH * 0.75));
            content.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"/F1 {fontSize:F1} Tf");
            double curY = h - top - lineH;
            double x = w * 0.08;
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines past the bottom margin are dropped. In the 100-line example curY starts at
                // 1456 and falls by 16 per line, so 84 lines fit and 16 are lost.
                if (curY < bottom) break;
                string esc = EscapePdfString(lines[i]);
                // Tm sets an absolute position for each line, so placement never depends on the
                // previous line's text width.
                content.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"1 0 0 1 {x:F1} {curY:F1} Tm");
                content.AppendLine($"({esc}) Tj");
                curY -= lineH;
            }
            content.AppendLine("ET");
        }

        // The stream Length must count bytes. EscapePdfString keeps every character at or below
        // U+00FF, so each character encodes to exactly one Latin-1 byte.
        byte[] contentBytes = Encoding.Latin1.GetBytes(content.ToString());

        using var fs = File.Create(destPdfPath);

        void Write(string text) => fs.Write(Encoding.Latin1.GetBytes(text));

        void WriteBytes(byte[] bytes) => fs.Write(bytes);

        // Each offset is taken just before its object is written. The list order must match object
        // numbers 1 through 7 because the xref entries are consecutive.
        var offsets = new List<long>();

        // Header
        Write("%PDF-1.4\n%âãÏÓ\n");
        offsets.Add(fs.Position);
        Write("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        offsets.Add(fs.Position);
        Write("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");

        offsets.Add(fs.Position);
        Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] " +
            "/Contents 4 0 R /Resources << /ProcSet [/PDF /Text /ImageC] /Font << /F1 5 0 R >> /XObject << /Im0 6 0 R >> >> >>\nendobj\n",
            w, h));

        offsets.Add(fs.Position);
        Write($"4 0 obj\n<< /Length {contentBytes.Length} >>\nstream\n");
        WriteBytes(contentBytes);
        Write("\nendstream\nendobj\n");

        offsets.Add(fs.Position);
        Write("5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");

        offsets.Add(fs.Position);
        // The color space follows the JPEG component count, and unreadable info falls back to RGB.
        // For four components, the Decode array inverts each channel.
        string space = Book.JpegInfo.Read(imageBytes)?.Components switch
        {
            1 => "/DeviceGray",
            4 => "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]",
            _ => "/DeviceRGB",
        };
        Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "6 0 obj\n<< /Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace {3} " +
            "/BitsPerComponent 8 /Filter /DCTDecode /Length {2} >>\nstream\n",
            w, h, imageBytes.Length, space));
        WriteBytes(imageBytes);
        Write("\nendstream\nendobj\n");

        // Info dictionary
        offsets.Add(fs.Position);
        // A blank title falls back to the file name and is escaped like the text layer.
        string title = EscapePdfString(string.IsNullOrWhiteSpace(item.Title) ? item.FileName : item.Title);
        string nowStr = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        Write($"7 0 obj\n<< /Title ({title}) /Producer (Kindred Ink Family Archive) /Creator (Kindred Ink) /CreationDate (D:{nowStr}Z) >>\nendobj\n");

        // Entry 0 is the free-list head, so Size is offsets.Count + 1 = 8. Each entry is exactly
        // 20 bytes: 10 digits, a space, 5 digits, a space, a flag, a space and a newline.
        long xrefPos = fs.Position;
        Write($"xref\n0 {offsets.Count + 1}\n");
        Write("0000000000 65535 f \n");
        foreach (long o in offsets)
            Write($"{o:D10} 00000 n \n");

        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R /Info 7 0 R >>\n");
        // startxref holds the byte offset of the xref keyword recorded above.
        Write($"startxref\n{xrefPos}\n%%EOF\n");
    }

    /// <summary>
    /// Parentheses and backslashes are backslash-escaped, and printable ASCII and U+00A0 to U+00FF
    /// pass through unchanged. En and em dashes and curly quotes map to ASCII equivalents, and
    /// anything else, including tabs and other control characters, becomes a space. For example,
    /// "Ma’s (1902)" becomes Ma's \(1902\).
    /// </summary>
    private static string EscapePdfString(string text)
    {
        var sb = new StringBuilder();
        foreach (char c in text)
        {
            // Only ASCII printable + WinAnsi Latin accented characters pass through; the rest is approximated
            switch (c)
            {
                case '(':
                    sb.Append("\\(");
                    break;
                case ')':
                    sb.Append("\\)");
                    break;
                case '\\':
                    sb.Append(@"\\");
                    break;
                default:
                    if (c >= 32 && c <= 126)
                    {
                        sb.Append(c);
                    }
                    else if (c is >= '\u00A0' and <= '\u00FF')
                    {
                        // Latin-1 and WinAnsi agree on U+00A0–00FF (bytes 0xA0–0xFF).
                        sb.Append(c);
                    }
                    else if (c == '\u2014' || c == '\u2013')
                    {
                        sb.Append('-');
                    }
                    else if (c is '\u201C' or '\u201D')
                    {
                        sb.Append('"');
                    }
                    else if (c is '\u2018' or '\u2019')
                    {
                        sb.Append('\'');
                    }
                    else
                    {
                        sb.Append(' ');
                    }

                    break;
            }
        }

        return sb.ToString();
    }
}

// Stands in for the ELBEVIO library, which can't be had here (see README.md): the plainest
// valid PDF, DOCX and RTF files of the stand-in's pages and lines.
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace RallaLix;

internal static class DocumentFiles
{
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>A PDF of the laid pages in Courier, whose width a character (0.6 em) matches the
    /// stand-in's character width; positions are HTML pixels, <paramref name="pxPerPt"/> to a point.</summary>
    public static void WritePdf(string path, PageSize size, float pxPerPt, List<List<(float X, float Y, string Text)>> pages, Dictionary<string, string?> info)
    {
        float fontSize = ELBEVIO.CharWidth / 0.6f / pxPerPt;
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (5 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
            "<< " + string.Concat(info.Where(e => e.Value != null).Select(e => "/" + e.Key + " " + PdfString(e.Value!) + " ")) + ">>",
        };
        foreach (var items in pages)
        {
            var content = new StringBuilder();
            foreach (var (x, y, text) in items)
            {
                float baseline = size.Height - (y + ELBEVIO.LineHeight * 0.75f) / pxPerPt;
                content.Append("BT /F1 ").Append(F(fontSize)).Append(" Tf ").Append(F(x / pxPerPt)).Append(' ').Append(F(baseline))
                    .Append(" Td ").Append(PdfString(new string(text.Select(c => c > 255 ? '?' : c).ToArray()))).Append(" Tj ET\n");
            }
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(size.Width) + " " + F(size.Height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int offset in offsets)
            pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 4 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        File.WriteAllBytes(path, Latin1.GetBytes(pdf.ToString()));
    }

    /// <summary>A literal string of Latin-1 text, else UTF-16 in hex.</summary>
    private static string PdfString(string s) => s.Any(c => c > 255)
        ? "<FEFF" + string.Concat(s.Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture))) + ">"
        : "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";

    /// <summary>A minimal WordprocessingML package, a paragraph a line.</summary>
    public static void WriteDocx(string path, List<string> lines)
    {
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        Part("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + string.Concat(lines.Select(line => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(line) + "</w:t></w:r></w:p>"))
            + "</w:body></w:document>");
    }

    /// <summary>An RTF document, a paragraph a line.</summary>
    public static void WriteRtf(string path, List<string> lines)
    {
        var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fmodern Courier New;}}\\f0\\fs20\n");
        foreach (string line in lines)
        {
            foreach (char c in line)
            {
                if (c is '\\' or '{' or '}')
                    rtf.Append('\\').Append(c);
                else if (c > 127)
                    rtf.Append("\\u").Append((short)c).Append('?');
                else
                    rtf.Append(c);
            }
            rtf.Append("\\par\n");
        }
        File.WriteAllText(path, rtf.Append('}').ToString(), Encoding.ASCII);
    }
}

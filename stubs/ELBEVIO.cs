// Stands in for the ELBEVIO library, which can't be had here (see README.md). It lays out no
// HTML: it keeps the document's text and <title>, wraps the text to the HTML width at a fixed
// character width, pages it by the page size and margins, and draws or writes those pages.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Text;

namespace RallaLix;

public sealed class ELBEVIO
{
    /// <summary>Width of a character and height of a line, in HTML pixels.</summary>
    internal const int CharWidth = 7, LineHeight = 14;

    private Action<int, int, string, long>? progress;
    private PageSize pageSize = PageSize.A4;
    private PageMargins margins = new(10, 10, 10, 10, Units.MM);
    private int htmlWidth = 800;
    private string? proxy;
    private string? header, headerPages, footer, footerPages;
    private int initialPageNumber = 1;
    private string? title, author, range;
    private int? lastTotalPages;
    private List<string> lines = [];
    private string? htmlTitle;
    private volatile bool terminated;
    private volatile WebRequest? request;

    public static string GetVersion() => "1.0 (stand-in)";

    /// <summary>No licence can be had for the stand-in.</summary>
    public bool IsDemoMode() => true;

    public bool IsPro() => false;

    public void MonitorProgressWith(Action<int, int, string, long> listener) => progress = listener;

    public void SetPageSize(PageSize size) => pageSize = size;

    public void SetPageMargins(PageMargins pageMargins) => margins = pageMargins;

    public void SetHtmlWidth(int width) => htmlWidth = width;

    public void SetHttpOptions(string proxyHostAndPort, string? credentials) => proxy = proxyHostAndPort;

    public void SetDocumentTitle(string documentTitle) => title = documentTitle;

    public void SetAuthorName(string name) => author = name;

    public void SetInitialPageNumber(int number) => initialPageNumber = number;

    /// <param name="height">Accepted; the stand-in draws the header inside the top margin.</param>
    /// <param name="pages">null: every page; "N+": page N and on; "N": page N only.</param>
    public void SetPageHeader(string html, int height, string? pages) => (header, headerPages) = (HtmlText.Line(html), pages);

    public void SetPageFooter(string html, int height, string? pages) => (footer, footerPages) = (HtmlText.Line(html), pages);

    /// <summary>The 1-based number of the one page that RenderAsImages renders.</summary>
    public void OutputRange(string pages) => range = pages;

    // Accepted; the stand-in renders none of these.
    public void SetLogLevel(int level) { }

    public void ApplyKerning(bool enable) { }

    public void EnableLigatures(bool enable) { }

    public void ProtectPhysicalUnitDimensions(bool enable) { }

    public void AsyncResourceLoader(int threads) { }

    public void AdjustHtmlWidth(bool enable) { }

    public void UseTTF(string fonts, bool embed) { }

    public void AddStyle(string css, bool overrideDefault) { }

    public void GenerateMulticolumn(int columns, int gap, bool gapInMm) { }

    public void GenerateBookmarksFromHeadings(bool enable) { }

    public void GenerateBookmarksFromAnchors(bool enable) { }

    public void EnableHyperlinks(bool enable) { }

    public void GenerateForms(bool enable, string? fontFace) { }

    public void SetPermissions(string? password, int mask, int encryption) { }

    public void SetWatermark(string html, float x, float y, float opacity, float angle, float scale, bool overContent, bool repeat, string? pages) { }

    /// <summary>Stops the reading, rendering or writing under way, or else the next one.</summary>
    public void Terminate()
    {
        terminated = true;
        request?.Abort();
    }

    public object? GetLastRenderInfo(int key) => key == Constants.ELBEVIO_TOTAL_PAGES ? lastTotalPages : null;

    /// <summary>Reads the document at a file: or http(s): address.</summary>
    public void ReadHTML(Uri uri, string? charset)
    {
        Step(ProgressListener.CONVERSION_BEGIN, 0, uri.ToString());
        string html = Download(uri, charset is null ? new UTF8Encoding(false) : Encoding.GetEncoding(charset));
        Step(ProgressListener.MAIN_DOC_READ, 10, "");
        (lines, htmlTitle) = HtmlText.Parse(html);
        Step(ProgressListener.HTML_PARSED, 20, "");
        Step(ProgressListener.RENDERER_TREE_BUILT, 30, lines.Count + " lines");
    }

    private string Download(Uri uri, Encoding encoding)
    {
        try
        {
            if (uri.IsFile)
                return File.ReadAllText(uri.LocalPath, encoding);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("only file:, http: and https: addresses can be read");
            var http = WebRequest.CreateHttp(uri);
            if (proxy != null)
                http.Proxy = new WebProxy(proxy);
            request = http;
            Check();
            using var response = http.GetResponse();
            using var reader = new StreamReader(response.GetResponseStream(), encoding);
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Check();
            throw new IOException("cannot read " + uri + ": " + e.Message, e);
        }
        finally
        {
            request = null;
        }
    }

    private void Check()
    {
        if (terminated)
        {
            terminated = false;
            throw new OperationCanceledException("the conversion was cancelled");
        }
    }

    private void Step(int id, int percent, string note)
    {
        Check();
        progress?.Invoke(id, percent, note, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
    }

    /// <summary>The document's text wrapped and paged, each page a list of lines.</summary>
    private List<List<string>> Paginate()
    {
        Step(ProgressListener.HTML_LAYOUT_IN_PROGRESS, 40, htmlWidth + "px");
        int columns = Math.Max(1, htmlWidth / CharWidth);
        int rows = Math.Max(1, (int)((pageSize.Height - margins.TopPt - margins.BottomPt) * PxPerPt / LineHeight));
        var wrapped = lines.SelectMany(line => Wrap(line, columns)).ToList();
        Step(ProgressListener.HTML_LAYOUT_DONE, 50, "");
        var pages = new List<List<string>>();
        for (int i = 0; i == 0 || i < wrapped.Count; i += rows)
            pages.Add(wrapped.Skip(i).Take(rows).ToList());
        lastTotalPages = pages.Count;
        Step(ProgressListener.PAGEBREAKS_ALIGNED, 60, pages.Count + " pages");
        return pages;
    }

    private static IEnumerable<string> Wrap(string line, int columns)
    {
        while (line.Length > columns)
        {
            int cut = line.LastIndexOf(' ', columns);
            if (cut <= 0)
                cut = columns;
            yield return line.Substring(0, cut);
            line = line.Substring(cut).TrimStart();
        }
        yield return line;
    }

    /// <summary>HTML pixels a point: the HTML width fills the width between the margins.</summary>
    private float PxPerPt => htmlWidth / Math.Max(1f, pageSize.Width - margins.LeftPt - margins.RightPt);

    /// <summary>What stands on page <paramref name="index"/>: its pieces of text, each at its left and top in HTML pixels.</summary>
    private List<(float X, float Y, string Text)> Lay(List<List<string>> pages, int index)
    {
        Step(ProgressListener.DOC_RENDER_IN_PROGRESS, 60 + 30 * (index + 1) / pages.Count, "page " + (index + 1));
        float k = PxPerPt, left = margins.LeftPt * k, top = margins.TopPt * k;
        float footerTop = (pageSize.Height - margins.BottomPt) * k + Math.Max(0, margins.BottomPt * k - LineHeight) / 2;
        var items = pages[index].Select((line, row) => (left, top + row * LineHeight, line)).ToList();
        if (header != null && OnPage(headerPages, index + 1))
            items.Add((left, Math.Max(0, top - LineHeight) / 2, header));
        if (footer != null && OnPage(footerPages, index + 1))
            items.Add((left, footerTop, footer));
        string number = (initialPageNumber + index).ToString(CultureInfo.InvariantCulture);
        items.Add(((pageSize.Width - margins.RightPt) * k - number.Length * CharWidth, footerTop, number));
        return items;
    }

    private static bool OnPage(string? spec, int page)
    {
        if (spec is null)
            return true;
        int first = int.Parse(spec.TrimEnd('+'), CultureInfo.InvariantCulture);
        return spec.EndsWith("+", StringComparison.Ordinal) ? page >= first : page == first;
    }

    /// <summary>A PNG of each page that OutputRange selects (every page when none is set).</summary>
    public byte[][] RenderAsImages(int format)
    {
        var pages = Paginate();
        var selected = range is null ? Enumerable.Range(0, pages.Count)
            : Enumerable.Repeat(int.Parse(range, CultureInfo.InvariantCulture) - 1, 1).Where(i => i >= 0 && i < pages.Count);
        var images = selected.Select(i => Draw(Lay(pages, i))).ToArray();
        Step(ProgressListener.CONVERSION_END, 100, "");
        return images;
    }

    private byte[] Draw(List<(float X, float Y, string Text)> items)
    {
        float k = PxPerPt;
        using var bitmap = new Bitmap((int)Math.Round(pageSize.Width * k), (int)Math.Round(pageSize.Height * k), PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericMonospace, CharWidth / 0.6f, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            foreach (var (x, y, text) in items)
                g.DrawString(text, font, Brushes.Black, x, y, StringFormat.GenericTypographic);
        }
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    public void WritePDF(string path, PdfSpec? spec)
    {
        var pages = Paginate();
        var laid = Enumerable.Range(0, pages.Count).Select(i => Lay(pages, i)).ToList();
        Step(ProgressListener.DOC_WRITE_BEGIN, 90, path);
        var info = new Dictionary<string, string?>
        {
            ["Title"] = title ?? htmlTitle,
            ["Author"] = author,
            ["Creator"] = Environment.GetEnvironmentVariable("elbevio.creator.application") ?? "ELBEVIO Converter",
            ["Producer"] = Environment.GetEnvironmentVariable("elbevio.producer.application") ?? "ELBEVIO " + GetVersion(),
        };
        DocumentFiles.WritePdf(path, pageSize, PxPerPt, laid, info);
        Step(ProgressListener.CONVERSION_END, 100, path);
    }

    public void WriteDOCX(string path)
    {
        Paginate();
        Step(ProgressListener.DOCX_PRE_RENDER_DONE, 80, "");
        Step(ProgressListener.DOC_WRITE_BEGIN, 90, path);
        DocumentFiles.WriteDocx(path, lines);
        Step(ProgressListener.CONVERSION_END, 100, path);
    }

    public void WriteRTF(string path, bool embedImages)
    {
        Paginate();
        Step(ProgressListener.RTF_PRE_RENDER_DONE, 80, "");
        Step(ProgressListener.DOC_WRITE_BEGIN, 90, path);
        DocumentFiles.WriteRtf(path, lines);
        Step(ProgressListener.CONVERSION_END, 100, path);
    }
}

/*
 * Turns the user's browser settings into a configured ELBEVIO converter and runs
 * HTML-to-PDF/DOCX/RTF exports with it. Each call re-reads the shared BrowserSettings, so page
 * size, margins and widths always reflect the current settings. Create applies the page, layout,
 * font, style and proxy options, and adds document, permission, header/footer and watermark
 * options only when export is requested. Export builds on Create, lets the caller inspect the
 * converter, reads the URL and writes the chosen format. Static helpers parse margin, multicolumn
 * and bounds strings, normalise typed addresses and build header/footer HTML tables.
 */
using System.Globalization;
using System.Net;
using System.Text;
using RallaLix;

namespace RallaLix.Browser;

/// <summary>
/// Конфигурирует и запускает конвертацию HTML в PDF/DOCX/RTF через ELBEVIO.
/// </summary>
public sealed class Converter
{
    /// <summary>
    /// Settings are read on every call rather than copied, so later edits to this object affect the
    /// next conversion.
    /// </summary>
    private readonly BrowserSettings s;
    /// <summary>
    /// Backing field for PresetLabel; setting it also writes two process-wide environment
    /// variables, and a null value leaves any earlier variables in place.
    /// </summary>
    private string? presetLabel;

    public Converter(BrowserSettings settings)
    {
        s = settings;
    }

    /// <summary>Папка шрифтов (перекрывает настройку FontsDir).</summary>
    public string? FontsOverride { get; set; }

    /// <summary>elbevio.creator/producer.application.</summary>
    public string? PresetLabel { get => presetLabel; set { presetLabel = value; if (value != null) { Environment.SetEnvironmentVariable("elbevio.creator.application", value); Environment.SetEnvironmentVariable("elbevio.producer.application", value); } } }

    /// <summary>
    /// The override wins even when it is an empty string; Create then skips UseTTF because the
    /// result is empty.
    /// </summary>
    public string? FontsDir => FontsOverride ?? s.FontsDir;

    public PageSize PageSize()
    {
        PageSize size;
        // An unknown format name (null lookup) or any exception during lookup falls back to A4;
        // orientation is applied afterwards, so landscape works for the fallback too.
        try { size = RallaLix.PageSize.GetInstance(s.PageFormat.Trim()) ?? RallaLix.PageSize.A4; }
        catch (Exception) { size = RallaLix.PageSize.A4; }
        return s.Landscape ? size.Rotate() : size;
    }

    private const float MmToPt = 2.8346457f;

    /// <summary>
    /// Разбор полей "left,top,right,bottom[,unit]": 1-4 числа, единица mm|pt (по умолчанию mm).
    /// </summary>
    public static (float Left, float Top, float Right, float Bottom, bool InMm) ParseMargins(string ltrb)
    {
        string[] p = ltrb.Split(',', StringSplitOptions.TrimEntries);
        // Missing or unparsable entries become 10, so "5,5" gives (5, 5, 10, 10) in mm.
        float F(int i) => i >= p.Length || !float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? 10f : v;
        // The unit is read only from a fifth entry: "10,10,10,10,pt" gives points, and any other
        // fifth token still means millimetres.
        bool inMm = p.Length < 5 || !p[4].Equals("pt", StringComparison.OrdinalIgnoreCase);
        return (F(0), F(1), F(2), F(3), inMm);
    }

    public PageMargins Margins()
    {
        var (left, top, right, bottom, inMm) = ParseMargins(s.MarginsLtrb);
        return new PageMargins(left, top, right, bottom, inMm ? Units.MM : Units.PT);
    }

    /// <summary>Поля страницы в пунктах.</summary>
    public (float Left, float Top, float Right, float Bottom) MarginsPt()
    {
        var (left, top, right, bottom, inMm) = ParseMargins(s.MarginsLtrb);
        // Millimetres are scaled to points, so a 10 mm margin becomes about 28.35 pt.
        float k = inMm ? MmToPt : 1f;
        return (left * k, top * k, right * k, bottom * k);
    }

    /// <summary>Ширина предпросмотра (px) → ширина HTML-окна (px).</summary>
    public int HtmlWidthFor(int previewWidth)
    {
        float pageWidth = PageSize().Width;
        var (left, _, right, _) = MarginsPt();
        // Preview pixels per page point; the margins are scaled by it and removed from the preview
        // width. Example: preview 600 px, page 600 pt, 10 mm margins (56.69 pt total) gives 600 -
        // 56 = 544 px.
        float scale = previewWidth / pageWidth;
        // The floor of 50 px keeps the HTML window usable when the margins take up most of the
        // page.
        return Math.Max(50, previewWidth - (int)((left + right) * scale));
    }

    /// <summary>Обратное отображение: ширина HTML-окна (px) → ширина предпросмотра (px).</summary>
    public int PreviewWidthFor(int htmlWidth)
    {
        float pageWidth = PageSize().Width;
        var (left, _, right, _) = MarginsPt();
        // Rescales the printable width back to the full page width. Because HtmlWidthFor
        // truncates, this is only approximate: 544 gives 601, not 600.
        return (int)Math.Round(htmlWidth * pageWidth / (pageWidth - left - right));
    }

    /// <summary>
    /// Нормализация введённого адреса: локальные пути D:\... → file:/D:/...,
    /// URL и file: передаются как есть, прочее считается сетевым адресом.
    /// </summary>
    public static string NormalizeAddress(string address)
    {
        // Surrounding whitespace and quotes are stripped, as happens when a path is pasted from a
        // file manager.
        string a = address.Trim().Trim('"');
        if (a.Length == 0) { return a; }
        if (a.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { return a.Replace('\\', '/'); }
        if (a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { return a; }
        bool localPath = (a.Length > 1 && a[1] == ':') || a.StartsWith('/') || a.StartsWith("\\\\") || File.Exists(a);
        if (localPath)
        {
            string abs = Path.GetFullPath(a);
            // Ровно file:/D:/... (одна косая после двоеточия); a path without a drive stays file:///tmp/...
            string uri = new Uri(abs).AbsoluteUri;
            return uri.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) && uri.Length > 9 && uri[9] == ':' ? "file:/" + uri[8..] : uri;
        }
        return "http://" + a;
    }

    public ELBEVIO Create(int htmlWidth, bool export, Action<int, int, string, long>? progress = null)
    {
        var pd = new ELBEVIO();
        // Progress callbacks are registered first so they cover all later work on this instance.
        if (progress != null) { pd.MonitorProgressWith(progress); }
        if (s.LogLevel != 0) { pd.SetLogLevel(s.LogLevel); }

        pd.SetPageSize(PageSize());
        pd.SetPageMargins(Margins());
        pd.SetHtmlWidth(htmlWidth);
        pd.ApplyKerning(s.Kerning);
        pd.EnableLigatures(s.Ligatures);
        pd.ProtectPhysicalUnitDimensions(s.ProtectPhysicalUnits);
        if (s.ThreadPool > 0) { pd.AsyncResourceLoader(s.ThreadPool); }
        if (s.AdjustToContent) { pd.AdjustHtmlWidth(true); }

        string? fonts = FontsDir;
        if (!string.IsNullOrEmpty(fonts)) { pd.UseTTF(fonts, true); }
        if (s.StyleAdd != null) { pd.AddStyle(s.StyleAdd, true); }
        // Keeps rows and tables from being split across pages.
        if (s.TableBreaks) { pd.AddStyle("tr, table { page-break-inside: avoid }", true); }

        // An invalid spec has already been reported on stderr and yields null, so the multicolumn
        // layout is simply not enabled.
        if (ParseMulticolumn(s.Multicolumn) is (int cols, int gap, bool gapInMm))
        {
            pd.GenerateMulticolumn(cols, gap, gapInMm);
        }

        string? proxy = s.ProxyHost;
        if (!string.IsNullOrEmpty(proxy) && s.ProxyPort > 0)
        {
            // The proxy is passed as "host:port" and is used only when both a host and a positive
            // port are set.
            pd.SetHttpOptions(proxy + ":" + s.ProxyPort.ToString(CultureInfo.InvariantCulture), null);
        }

        // Document metadata, permissions, headers, footers and watermarks are added only for
        // exports; other uses of Create just get the layout options.
        if (export) { ConfigureExport(pd, htmlWidth); }
        return pd;
    }

    /// <summary>
    /// Разбор Multicolumn: «cols,gap[mm|pt]». При невалидном значении пишет сообщение в stderr и возвращает null.
    /// </summary>
    public static (int Cols, int Gap, bool GapInMm)? ParseMulticolumn(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) { return null; }
        string t = spec.Trim();
        int comma = t.IndexOf(',');
        // The unit flag must be read before the suffix is cut off; without "mm" the gap counts as
        // points, so "2,25" and "2,25pt" both use pt.
        bool mm = t.EndsWith("mm", StringComparison.OrdinalIgnoreCase);
        if (t.EndsWith("mm", StringComparison.OrdinalIgnoreCase) || t.EndsWith("pt", StringComparison.OrdinalIgnoreCase)) { t = t[..^2]; }
        // The comma index is still valid after trimming, because only the end of the string is
        // removed. "3,10mm" gives cols 3, gap 10, mm true, while "3" alone has no comma and is
        // rejected.
        if (comma > 0 && int.TryParse(t[..comma].Trim(), out int cols) && int.TryParse(t[(comma + 1)..].Trim(), out int gap))
        {
            return (cols, gap, mm);
        }
        Console.Error.WriteLine("Invalid multicolumn definition: " + spec + "\nExample: '3,10mm' or '2,25pt'");
        return null;
    }

    private void ConfigureExport(ELBEVIO pd, int htmlWidth)
    {
        if (s.DocumentTitle != null) { pd.SetDocumentTitle(s.DocumentTitle); }
        if (s.DocumentAuthor != null) { pd.SetAuthorName(s.DocumentAuthor); }
        // Heading bookmarks take precedence; anchor bookmarks apply only when heading bookmarks
        // are off.
        if (s.BookmarksFromHeadings) { pd.GenerateBookmarksFromHeadings(true); }
        else if (s.BookmarksFromAnchors) { pd.GenerateBookmarksFromAnchors(true); }
        pd.EnableHyperlinks(s.Hyperlinks);
        if (s.Forms) { pd.GenerateForms(true, null); }
        if (!s.ImageSplit) { pd.AddStyle("IMG {page-break-inside: avoid}", true); }
        // A mask of -1 means no permissions or encryption are applied.
        if (s.PermissionsMask != -1)
        {
            pd.SetPermissions(s.PermissionsPassword, s.PermissionsMask, s.StrongEncryption ? Constants.AES_256BIT : Constants.AES_128BIT);
        }

        float printableWidth = PageSize().Width - MarginsPt().Left - MarginsPt().Right;
        // The max with 1 keeps the divisor positive even when the margins exceed the page width.
        float pxPerPt = htmlWidth / Math.Max(1f, printableWidth);

        ApplyMark(pd, s.Header, header: true, pxPerPt);
        ApplyMark(pd, s.Footer, header: false, pxPerPt);
    }

    private static void ApplyMark(ELBEVIO pd, PageMark mark, bool header, float pxPerPt)
    {
        if (!mark.IsSet) { return; }
        // Skipping 2 pages gives the target string "3+", which is shared by the header or footer
        // and the watermark; with no skip the target is null.
        string? targetSpec = mark.PagesToSkip > 0 ? (mark.PagesToSkip + 1).ToString(CultureInfo.InvariantCulture) + "+" : null;
        // This is called for both header and footer, so a footer number other than 1 is applied
        // after the header's.
        if (mark.InitialPageNumber != 1) { pd.SetInitialPageNumber(mark.InitialPageNumber); }

        string? html = MarkHtml(mark);
        if (html != null)
        {
            // Heights are given in points and converted to HTML pixels, rounding up; for example
            // 20 pt at 1.2 px/pt gives 24. A negative height is passed on as -1.
            int height = mark.Height < 0 ? -1 : (int)Math.Ceiling(mark.Height * pxPerPt);
            if (header) { pd.SetPageHeader(html, height, targetSpec); }
            else { pd.SetPageFooter(html, height, targetSpec); }
        }

        // The watermark needs both a URL and exactly four finite bounds; otherwise it is skipped.
        if (mark.WatermarkUrl is { } url && ParseBounds(mark.WatermarkBounds) is (float wx, float wy, float ww, float wh))
        {
            string content = $"<img src=\"{WebUtility.HtmlEncode(url)}\" style=\"width:{F(ww)}pt;height:{F(wh)}pt\">";
            // Opacity is clamped to 0–100 and scaled to a fraction between 0 and 1.
            pd.SetWatermark(content, wx, wy, Math.Clamp(mark.WatermarkOpacity, 0, 100) / 100f,
                0f, 1f, true, true, targetSpec);
        }
    }

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator in the CSS regardless of the
    /// current culture.
    /// </summary>
    private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

    private static (float X, float Y, float W, float H)? ParseBounds(string? bounds)
    {
        if (bounds is null) { return null; }
        float[] values = bounds.Split(',', StringSplitOptions.TrimEntries)
            .Select(t => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
        return values.Length == 4 && values.All(float.IsFinite) ? (values[0], values[1], values[2], values[3]) : null;
    }

    /// <summary>HTML колонтитула из полей: левая/центральная/правая колонки
    /// (колонтитулы — HTML-таблица).</summary>
    public static string? MarkHtml(PageMark m)
    {
        // Single quotes are removed so the font name cannot end the quoted font-family value; bit
        // 1 of FontStyle adds bold and bit 2 adds italic.
        string style = $"font-family:'{m.FontFace.Replace("'", "")}';font-size:{m.FontSize}pt;color:{m.Color}"
            + ((m.FontStyle & 1) != 0 ? ";font-weight:bold" : "")
            + ((m.FontStyle & 2) != 0 ? ";font-style:italic" : "");
        // A full template is returned exactly as written, without HTML encoding, while title and
        // page-number texts below are encoded.
        if (m.HtmlTemplate != null) { return m.HtmlTemplate; }
        if (m.TitleTemplate == null && m.PageNumTemplate == null) { return null; }
        var cells = new Dictionary<string, StringBuilder>
        {
            ["left"] = new(), ["center"] = new(), ["right"] = new(),
        };
        void Add(string? text, string align)
        {
            if (text is null) { return; }
            // An unknown alignment goes to the centre column; two texts in the same column are
            // separated by two non-breaking spaces.
            string col = cells.ContainsKey(align) ? align : "center";
            if (cells[col].Length > 0) { cells[col].Append("&#160;&#160;"); }
            cells[col].Append(WebUtility.HtmlEncode(text));
        }
        Add(m.TitleTemplate, m.TitleAlign.ToLowerInvariant());
        Add(m.PageNumTemplate, m.PageNumAlign.ToLowerInvariant());
        var sb = new StringBuilder("<table style=\"width:100%;border-collapse:collapse;" + style + "\"><tr>");
        foreach (string col in new[] { "left", "center", "right" })
        {
            sb.Append($"<td style=\"width:33%;text-align:{col};padding:0\">").Append(cells[col]).Append("</td>");
        }
        return sb.Append("</tr></table>").ToString();
    }

    /// <param name="started">Вызывается с уже сконфигурированным ELBEVIO перед чтением HTML.</param>
    public void Export(string url, int htmlWidth, OutputFormat format, string target,
        Action<int, int, string, long>? progress = null, Action<ELBEVIO>? started = null)
    {
        ELBEVIO pd = Create(htmlWidth, true, progress);
        // The callback runs after configuration but before the HTML is read, so the caller can
        // still adjust or cancel the converter.
        started?.Invoke(pd);
        pd.ReadHTML(new Uri(url), null);
        switch (format)
        {
            case OutputFormat.Docx: pd.WriteDOCX(target); break;
            case OutputFormat.Rtf: pd.WriteRTF(target, false); break;
            default:
                // Any format other than DOCX or RTF is written as PDF, using PDF/A-1b when that
                // setting is on.
                if (s.PdfA) { pd.WritePDF(target, PdfSpec.PDFA_1B); }
                else { pd.WritePDF(target, null); }
                break;
        }
    }

    /// <summary>
    /// The mapping matches the fallback in Export, so any other format gets ".pdf".
    /// </summary>
    public static string Extension(OutputFormat f) => f switch
    {
        OutputFormat.Docx => ".docx",
        OutputFormat.Rtf => ".rtf",
        _ => ".pdf",
    };
}

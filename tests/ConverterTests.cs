/*
 * Checks that Converter's static parsers read settings text with defaults and reject bad input,
 * and that a Converter's page geometry follows its settings. Each test builds a disposable
 * Scratch, which turns property text into settings, creates files and collects the errors the
 * parsers report.
 */
namespace RallaLix.Browser.Tests;

public class ConverterTests
{
    /// <summary>
    /// Margins are left, top, right, bottom, unit; a missing or unreadable number becomes 10, and
    /// only the fifth item sets the unit. In "1,2,pt", "pt" is the third item, so right is 10 and
    /// the unit stays mm.
    /// </summary>
    [Theory]
    [InlineData("5", 5, 10, 10, 10, true)]
    [InlineData(" 1 , 2.5 ,x, 4 , PT ", 1, 2.5, 10, 4, false)]
    [InlineData("1,2,pt", 1, 2, 10, 10, true)]
    public void MarginsAreParsedWithDefaults(string ltrb, float left, float top, float right, float bottom, bool inMm)
        => Assert.Equal((left, top, right, bottom, inMm), Converter.ParseMargins(ltrb));

    /// <summary>
    /// With A4 (595 pt) and 10 mm margins (about 28.35 pt each), the content is about 538.3 pt
    /// wide, so 800 × 538.3 / 595 ≈ 724. PreviewWidthFor reverses that ratio back to 800. The ratio
    /// would turn 40 into 36, but 50 is expected.
    /// </summary>
    [Fact]
    public void MarginsAndPageSizeGiveTheHtmlWidth()
    {
        using var scratch = new Scratch();
        var conv = new Converter(scratch.Settings("page.margins.ltrb=10,10,10,10,mm\n"));
        Assert.Equal(724, conv.HtmlWidthFor(800));
        Assert.Equal(800, conv.PreviewWidthFor(724));
        Assert.Equal(50, conv.HtmlWidthFor(40));

        // The format name is trimmed and read in any case, and landscape swaps Letter's sides so
        // its width is 792. An unknown name such as B17 falls back to A4's width of 595.
        var landscape = new Converter(scratch.Settings("page.format= letter \npage.landscape=true\npage.margins.ltrb=0,0,0,0,pt\n"));
        Assert.Equal(792, landscape.PageSize().Width);
        Assert.Equal(595, new Converter(scratch.Settings("page.format=B17\n")).PageSize().Width);
    }

    /// <summary>
    /// A blank definition gives null and records no error; a non-numeric count gives null and
    /// records this message. A gap without a unit is read as points.
    /// </summary>
    [Fact]
    public void MulticolumnIsParsedOrRejected()
    {
        using var scratch = new Scratch();
        Assert.Equal((3, 10, true), Converter.ParseMulticolumn(" 3,10mm "));
        Assert.Equal((2, 25, false), Converter.ParseMulticolumn("2, 25pt"));
        Assert.Equal((2, 25, false), Converter.ParseMulticolumn("2,25"));
        Assert.Null(Converter.ParseMulticolumn(" "));
        Assert.Empty(scratch.Errors);
        Assert.Null(Converter.ParseMulticolumn("3"));
        Assert.Null(Converter.ParseMulticolumn("a,10mm"));
        Assert.Contains("Invalid multicolumn definition: a,10mm", scratch.Errors);
    }

    [Fact]
    public void AddressesAreNormalised()
    {
        using var scratch = new Scratch();
        string page = scratch.File("a b.html", "");
        Assert.Equal("file:///tmp/x.html", Converter.NormalizeAddress(" \"/tmp/x.html\" "));
        Assert.Equal(new Uri(page).AbsoluteUri, Converter.NormalizeAddress(page));
        Assert.Equal("file:/D:/x/a.html", Converter.NormalizeAddress("file:/D:\\x\\a.html"));
        Assert.Equal("https://example.com/a", Converter.NormalizeAddress("https://example.com/a"));
        Assert.Equal("http://example.com", Converter.NormalizeAddress("example.com"));
        Assert.Equal("", Converter.NormalizeAddress("  "));
        Assert.NotNull(new Uri(Converter.NormalizeAddress("/tmp/x.html")));
    }

    /// <summary>
    /// Title and page number in the same cell are joined by two non-breaking spaces, and the
    /// title's &amp; is escaped. Alignment is read in any case, and a cell with nothing aligned to
    /// it stays empty. The quote is removed from the font face, and style 3 gives both bold and
    /// italic.
    /// </summary>
    [Fact]
    public void HeaderAndFooterHtmlIsBuiltFromTheFields()
    {
        using var scratch = new Scratch();
        var s = scratch.Settings("header.title.template=A & B\nheader.title.align=Left\nheader.page.num.template=page\nheader.page.num.align=LEFT\n"
            + "header.font.face=Ar'ial\nheader.font.style=3\nheader.color=#ff0000\n"
            + "footer.title.template=t\nfooter.title.align=middle\nfooter.page.num.template=n\nfooter.page.num.align=center\n");
        string header = Converter.MarkHtml(s.Header)!;
        Assert.Contains("font-family:'Arial';font-size:10pt;color:#ff0000;font-weight:bold;font-style:italic", header);
        Assert.Contains("text-align:left;padding:0\">A &amp; B&#160;&#160;page</td>", header);
        Assert.Contains("text-align:right;padding:0\"></td>", header);
        Assert.Contains("text-align:center;padding:0\">t&#160;&#160;n</td>", Converter.MarkHtml(s.Footer));

        // An HTML template replaces the field templates unchanged. A footer with no fields set
        // gives null and is not set, and a watermark URL alone does not make it set.
        var template = scratch.Settings("header.html.template=<b>mine</b>\nheader.title.template=ignored\n");
        Assert.Equal("<b>mine</b>", Converter.MarkHtml(template.Header));
        Assert.Null(Converter.MarkHtml(template.Footer));
        Assert.False(template.Footer.IsSet);
        Assert.False(scratch.Settings("footer.watermark.url=w.png\n").Footer.IsSet);
    }
}

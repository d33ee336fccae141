/*
 * Calls Program.Main directly with argument arrays and checks exit codes and the console text
 * Scratch captures. Help and successful runs exit with 0, wrong usage with 2, and failing runs
 * with 1. Headless conversion is checked by reading the written PDF with pdftotext and pdfinfo.
 * The fonts setup is checked by reading the mapping and the settings file it writes.
 */
namespace RallaLix.Browser.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData("-h")]
    [InlineData("--help")]
    [InlineData("/?")]
    public void HelpPrintsTheUsage(string flag)
    {
        using var scratch = new Scratch();
        // Help goes to standard output and exits with 0.
        Assert.Equal(0, Program.Main([flag]));
        Assert.StartsWith("Usage:", scratch.Out);
    }

    [Theory]
    [InlineData("unknown parameter: -x", "-x")]
    [InlineData("unexpected parameter: c", "a", "b", "c")]
    [InlineData("unknown parameter: -config", "a", "-config")]
    public void WrongUsageIsRefused(string message, params string[] args)
    {
        using var scratch = new Scratch();
        // Wrong usage exits with 2 and writes both the message and the usage to standard error.
        Assert.Equal(2, Program.Main(args));
        Assert.Contains(message, scratch.Errors);
        Assert.Contains("Usage:", scratch.Errors);
    }

    [Fact]
    public void HeadlessConversionWritesThePdfTheSettingsShape()
    {
        using var scratch = new Scratch();
        // The config gives A5 landscape, a document title, and a footer that skips the first page.
        string config = scratch.File("my.properties", "page.format=A5\npage.landscape=true\ndocument.title=Quarterly\n"
            + "footer.title.template=Footer Words\nfooter.pages.to.skip=1\n");
        string page = scratch.Page("page.html", 12);
        string pdf = Path.Combine(scratch.Dir, "out.pdf");

        // Arguments are -config with its file, then the input page, then the output PDF.
        Assert.Equal(0, Program.Main(["-config", config, page, pdf]));

        Assert.Contains("conversion begin", scratch.Out);
        Assert.Contains("writing doc...", scratch.Out);
        Assert.Matches(@"done in \d+ms\.", scratch.Out);
        string text = Scratch.Poppler("pdftotext", pdf);
        Assert.Contains("Section 12", text);
        Assert.Contains("The end & goodbye", text);
        // The style sheet must not come out as page text.
        Assert.DoesNotContain("color: red", text);
        // pdftotext separates pages with form feeds, so the footer must be missing from the first
        // page and present on the second.
        string[] pages = text.Split('\f');
        Assert.DoesNotContain("Footer Words", pages[0]);
        Assert.Contains("Footer Words", pages[1]);
        // A5 landscape is 595 by 420 points.
        Assert.Contains("Page size:       595 x 420", Scratch.Poppler("pdfinfo", pdf));
        Assert.Contains("Quarterly", Scratch.Poppler("pdfinfo", pdf));
    }

    [Fact]
    public void HeadlessConversionOfAMissingFileFails()
    {
        using var scratch = new Scratch();
        string missing = Path.Combine(scratch.Dir, "missing.html");
        // A missing input exits with 1, names the file in the error, and writes no PDF.
        Assert.Equal(1, Program.Main(["-config", scratch.File("a.properties", ""), missing, Path.Combine(scratch.Dir, "out.pdf")]));
        Assert.Contains("missing.html", scratch.Errors);
        Assert.False(File.Exists(Path.Combine(scratch.Dir, "out.pdf")));
    }

    [Fact]
    public void AMalformedSettingsNumberStopsTheStart()
    {
        using var scratch = new Scratch();
        string config = scratch.File("bad.properties", "window.width=wide\n");
        // A value that is not a number stops the start with 1, and the message names the key and
        // the value.
        Assert.Equal(1, Program.Main(["-config", config, "a.html", "out.pdf"]));
        Assert.Contains("'window.width' is not a number: wide", scratch.Errors);
    }

    [Fact]
    public void ConfigureFontsWritesTheMappingAndTheSettings()
    {
        using var scratch = new Scratch();
        string fonts = Fonts.Copy(scratch.Dir);
        string saved = Environment.CurrentDirectory;
        // The settings file is written to the current directory, so the test moves there. The
        // directory is process-wide, so it is restored in finally.
        Environment.CurrentDirectory = scratch.Dir;
        try
        {
            Assert.Equal(0, Program.Main(["-configure.fonts", fonts]));
        }
        finally
        {
            Environment.CurrentDirectory = saved;
        }

        Assert.Contains("done.", scratch.Out);
        // The mapping goes into the fonts folder itself. Unlike the temp mapping the fonts tool
        // writes, it has no font.dir.location entry.
        var mapping = JavaProperties.Load(Path.Combine(fonts, "pd4fonts.properties"));
        Assert.Equal("DejaVuSans-Bold.ttf", mapping["DejaVu Sans Bold"]);
        Assert.Equal("DejaVuSansMono.ttf", mapping["DejaVu Sans Mono"]);
        Assert.Null(mapping["font.dir.location"]);
        Assert.Equal(fonts, BrowserSettings.Load(Path.Combine(scratch.Dir, "pd4browser.properties")).FontsDir);
    }

    [Fact]
    public void ConfigureFontsOfAMissingFolderFails()
    {
        using var scratch = new Scratch();
        // A folder that does not exist exits with 1 and is named in the error.
        Assert.Equal(1, Program.Main(["-configure.fonts", Path.Combine(scratch.Dir, "nofonts"), scratch.Dir]));
        Assert.Contains("nofonts", scratch.Errors);
    }
}

public static class Fonts
{
    /// <summary>A folder with some of Debian's DejaVu fonts.</summary>
    public static string Copy(string dir)
    {
        // Needs the DejaVu fonts installed in the system folder. The non-font text file checks
        // that indexing skips files that are not fonts.
        string fonts = Path.Combine(dir, "fonts");
        Directory.CreateDirectory(fonts);
        foreach (string name in new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSansMono.ttf", "DejaVuSerif.ttf" })
            File.Copy(Path.Combine("/usr/share/fonts/truetype/dejavu", name), Path.Combine(fonts, name));
        File.WriteAllText(Path.Combine(fonts, "readme.txt"), "not a font");
        return fonts;
    }
}

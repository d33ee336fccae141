/*
 * Checks how BrowserSettings reads and migrates its keys and how JavaProperties parses and writes
 * its text, each test on a properties file written into a Scratch folder. The cases are typed
 * reads, the log level, migration of older insets and orientation keys, history, numbered presets,
 * and the escape, continuation and separator rules of the properties format.
 */
namespace RallaLix.Browser.Tests;

public class SettingsTests
{
    [Fact]
    public void FlagIntAndTextReadTheirValues()
    {
        using var scratch = new Scratch();
        var s = scratch.Settings("a= true \nb=yes\nc=1\nn= 42 \nblank=\nbad=4x2\nrender.format.selection=5\nt=null\n");
        // A value of "null" reads as null.
        Assert.Null(s.Text("t"));
        // A flag is true only for "true", trimmed. "yes" and "1" read false even with a default of
        // true, and only a missing key gives the default.
        Assert.True(s.Flag("a"));
        Assert.False(s.Flag("b", true));
        Assert.False(s.Flag("c"));
        Assert.True(s.Flag("missing", true));
        // Numbers are trimmed, and a blank or missing value gives the default.
        Assert.Equal(42, s.Int("n", 0));
        Assert.Equal(7, s.Int("blank", 7));
        Assert.Equal(7, s.Int("missing", 7));
        var error = Assert.Throws<FormatException>(() => s.Int("bad", 0));
        // The message names the file, the key and the value.
        Assert.Equal("pd4browser.properties: 'bad' is not a number: 4x2", error.Message);
        // The selection stays within 0 to 2: a stored 5 reads as 2, and -1 is stored as 0.
        Assert.Equal(2, s.FormatSelection);
        s.FormatSelection = -1;
        Assert.Equal(0, s.FormatSelection);
    }

    [Theory]
    [InlineData("true", 65535)]
    [InlineData(" 12 ", 12)]
    [InlineData("", 0)]
    public void LogLevelReadsTrueAsTheHighest(string value, int level)
    {
        using var scratch = new Scratch();
        // "true" gives 65535, " 12 " is trimmed to 12, and an empty value gives 0.
        Assert.Equal(level, scratch.Settings("debug.info.enable=" + value).LogLevel);
    }

    [Fact]
    public void V3InsetsAndOrientationAreMigrated()
    {
        using var scratch = new Scratch();
        var s = scratch.Settings("insets.top=15\ninsets.left=5\ninsets.units=PT\npage.orientation=Landscape\n");
        // The old keys become left, top, right, bottom and unit. Missing sides take 10, the unit
        // is lowercased, and "Landscape" sets the landscape flag.
        Assert.Equal("5,15,10,10,pt", s.MarginsLtrb);
        Assert.True(s.Landscape);
        // The old keys are removed once migrated.
        Assert.DoesNotContain(s.Props.Keys, k => k.StartsWith("insets.") || k == "page.orientation");

        // A cm unit becomes mm with the numbers unchanged.
        Assert.Equal("10,15,10,10,mm", scratch.Settings("insets.top=15\ninsets.units=cm\n").MarginsLtrb);
        Assert.True(scratch.Settings("page.orientation=1").Landscape);
        Assert.False(scratch.Settings("page.orientation=portrait").Landscape);

        // When the new keys are present, their values win, but the old keys are still removed.
        var kept = scratch.Settings("page.margins.ltrb=1,2,3,4\ninsets.top=15\npage.landscape=false\npage.orientation=landscape\n");
        Assert.Equal("1,2,3,4", kept.MarginsLtrb);
        Assert.False(kept.Landscape);
        Assert.False(kept.Props.Contains("insets.top"));
    }

    [Fact]
    public void HistoryKeepsTenDistinctEntries()
    {
        using var scratch = new Scratch();
        var s = scratch.Settings("history.0=a\nhistory.1=\nhistory.2=a\nhistory.3=b\nhistory.10=c\n");
        // Empty entries and repeats are dropped, and history.10 is beyond the indexes read.
        Assert.Equal(["a", "b"], s.History);
        s.History = Enumerable.Range(0, 12).Select(i => "u" + i).ToList();
        // Only the first ten of twelve are kept.
        Assert.Equal(10, s.History.Count);
        s.History = ["x"];
        Assert.Equal(["x"], s.History);
        // Writing a shorter list removes the keys left over from the longer one.
        Assert.Null(s.Props["history.3"]);
    }

    [Fact]
    public void PresetsAreNumberedWithoutGaps()
    {
        using var scratch = new Scratch();
        var presets = scratch.Settings("preset.1.dir=/one\npreset.1.width=640\npreset.1.landscape=true\npreset.1.label=One\n"
            + "preset.2.dir=/two\npreset.2.format=A5\npreset.4.dir=/four\n").Presets;
        // Preset 4 is dropped because preset 3 is missing.
        Assert.Equal([1, 2], presets.Select(p => p.Number));
        // Record equality compares every field, so unset fields must match too.
        Assert.Equal(new Preset(1, "/one", 640, "One", null!, null!, true), presets[0]);
        Assert.Null(presets[1].Width);
        // Keys a preset does not set read as null.
        Assert.Null(presets[1].Landscape);
        Assert.Equal("A5", presets[1].Format);
    }

    [Fact]
    public void PropertiesRoundTripWithEscapes()
    {
        using var scratch = new Scratch();
        var p = new JavaProperties();
        p["key with spaces"] = " leading space";
        p["a=b:c"] = "#!\\ tab\there\nnew line";
        p["unicode"] = "Grüße Ωμέγα";
        string path = Path.Combine(scratch.Dir, "p.properties");
        p.Save(path, "comment");

        string text = File.ReadAllText(path);
        // Spaces in keys are escaped, and so is a leading space in a value.
        Assert.Contains("key\\ with\\ spaces=\\ leading space", text);
        Assert.Contains("unicode=Gr\\u00FC\\u00DFe \\u03A9\\u03BC\\u03AD\\u03B3\\u03B1", text);
        var back = JavaProperties.Load(path);
        // Keys come back in the same order, which Assert.Equal checks.
        Assert.Equal(p.Keys, back.Keys);
        foreach (string key in p.Keys)
            Assert.Equal(p[key], back[key]);
    }

    [Fact]
    public void PropertiesParseContinuationsSeparatorsAndComments()
    {
        // Lines starting with # and ! are comments. A trailing backslash joins the next line and
        // drops its leading blanks, so "one " then "two" then "three" gives "one twothree". A pair
        // of backslashes does not join lines and stands for one backslash. "=", ":" and blanks all
        // separate key and value, and a bare key gets an empty value.
        var p = JavaProperties.Parse("# comment\n! also\n  joined = one \\\n     two\\\n three\r\n"
            + "even=a\\\\\nnext:value\nspaced   value here\nbare\nunicode=\\u0041\\z\\n\n");
        Assert.Equal("one twothree", p["joined"]);
        Assert.Equal("a\\", p["even"]);
        Assert.Equal("value", p["next"]);
        Assert.Equal("value here", p["spaced"]);
        Assert.Equal("", p["bare"]);
        Assert.Equal("Az\n", p["unicode"]);
        Assert.Equal(6, p.Keys.Count());
    }
}

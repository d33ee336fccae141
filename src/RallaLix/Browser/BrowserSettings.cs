/*
 * Wraps a Java-properties settings file in typed getters and setters, each reading or writing one
 * string in Props by key on every access, so nothing is cached. Load builds the object from the
 * file when it exists or from an empty set, and the constructor then rewrites old inset and
 * orientation keys into the current margin and landscape keys. All edits, including that
 * migration, stay in memory until Save writes the set back to Path. PageMark reads header and
 * footer values through the same accessors under a key prefix.
 */
namespace RallaLix.Browser;

/// <summary>A named, portable conversion preset stored as
/// preset.N.{label,format,dir,width,margins.ltrb,landscape}.</summary>
public sealed record Preset(
    int Number,
    string Dir,
    int? Width,
    string? Label,
    string? Format,
    string? MarginsLtrb,
    bool? Landscape);

/// <summary>pd4browser.properties — Java Properties text.</summary>
public sealed class BrowserSettings
{
    public const string DefaultFileName = "pd4browser.properties";

    public string Path { get; }

    public JavaProperties Props { get; }

    private BrowserSettings(string path, JavaProperties props)
    {
        Path = path;
        Props = props;
        MigrateV3Insets();
    }

    /// <summary>
    /// The path is made absolute first, so Save later writes to the same file even if the current
    /// directory changes.
    /// </summary>
    public static BrowserSettings Load(string path)
        => new(System.IO.Path.GetFullPath(path),
               System.IO.File.Exists(path)
                   ? JavaProperties.Load(path)
                   : new JavaProperties());

    public void Save() => Props.Save(Path, "ELBEVIO Converter settings");

    // --- typed accessors ---

    public string? Text(string key)
    {
        // The literal text null reads as missing, matching how SetText stores a null value, so
        // null round-trips through SetText and Text.
        string? v = Props[key];
        return v is null or "null" ? null : v;
    }

    public void SetText(string key, string? value)
        => Props[key] = value ?? "null";

    /// <summary>
    /// Only the exact trimmed text true counts as set; TRUE, yes or an empty value read as false,
    /// and the default applies only when the key is absent.
    /// </summary>
    public bool Flag(string key, bool dflt = false)
    {
        string? v = Props[key];
        return v is null ? dflt : v.Trim() == "true";
    }

    public void SetFlag(string key, bool value)
        => Props[key] = value ? "true" : "false";

    /// <summary>
    /// Missing or blank values give the default, but a present value that is not an
    /// invariant-culture integer throws FormatException naming the file and key.
    /// </summary>
    public int Int(string key, int dflt)
    {
        string? v = Props[key];
        if (string.IsNullOrWhiteSpace(v))
            return dflt;
        if (!int.TryParse(v.Trim(),
                          System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture,
                          out int value))
            throw new FormatException(
                $"{System.IO.Path.GetFileName(Path)}: '{key}' is not a number: {v}");
        return value;
    }

    public void SetInt(string key, int value)
        => Props[key] = value.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    public string? PageFormat
    {
        get => Text("page.format") ?? "A4";
        set => SetText("page.format", value);
    }

    public bool Landscape
    {
        get => Flag("page.landscape");
        set => SetFlag("page.landscape", value);
    }

    public string? MarginsLtrb
    {
        get => Text("page.margins.ltrb") ?? "10,10,10,10,mm";
        set => SetText("page.margins.ltrb", value);
    }

    public bool AdjustToContent => Flag("userSpace.adjustToContent");

    public int UserSpaceWidth
    {
        get => Int("userSpace.width", 780);
        set => SetInt("userSpace.width", value);
    }

    public string? Multicolumn => Text("pdf.multicolumn");

    public string? StyleAdd => Text("style.add");

    public bool TableBreaks => Flag("table.breaks.enable");

    public bool ImageSplit => Flag("rendering.split", true);

    public bool InterpolateImages => Flag("images.interpolate");

    public bool ProtectPhysicalUnits => Flag("pdf.protect.pud");

    public int ThreadPool => Int("thread.pool", 0);

    // '=true' means max (65535); else a numeric level.
    public int LogLevel
        => Props["debug.info.enable"]?.Trim() == "true"
            ? 65535
            : Int("debug.info.enable", 0);

    public string? FontsDir
    {
        get => Text("ttf.fonts.dir");
        set => SetText("ttf.fonts.dir", value);
    }

    public bool Kerning => Flag("font.kerning");

    public bool Ligatures => Flag("font.ligatures");

    // nulls when blank: title/author + bookmark option flags.
    public string? DocumentTitle
        => Text("document.title") is { Length: > 0 } t ? t : null;

    public string? DocumentAuthor
        => Text("document.author") is { Length: > 0 } a ? a : null;

    public bool BookmarksFromHeadings
        => Flag("page.bookmarks.headings");

    public bool BookmarksFromAnchors
        => Flag("page.bookmarks.destinations");

    public bool Hyperlinks => Flag("page.hyperlinks", true);

    public bool Forms => Flag("pdf.forms.enable");

    public bool PdfA => Flag("pdf.pdfa");

    // per-document restrictions
    public int PermissionsMask => Int("permissions.mask", -1);

    public string? PermissionsPassword => Text("permissions.password");

    public bool StrongEncryption => Flag("permissions.encryption.strong");

    public string? ProxyHost => Text("proxy.host");

    public int ProxyPort => Int("proxy.port", 0);

    // clamped to 0..2
    public int FormatSelection
    {
        // Reads are clamped but writes are not, so a stored 5 reads back as 2 and -1 as 0 while
        // the file keeps the raw value.
        get => Math.Clamp(Int("render.format.selection", 0), 0, 2);
        set => SetInt("render.format.selection", value);
    }

    public string? TempDir => Text("dir.tmp");

    public string? LastOpenDir
    {
        get => Text("dir.openlocalfile");
        set => SetText("dir.openlocalfile", value);
    }

    public string? LastFontsDir
    {
        get => Text("dir.last.fonts");
        set => SetText("dir.last.fonts", value);
    }

    // search filter persists (stored '' / missing)
    public string FontToolFilter
    {
        // Uses the raw property rather than Text, so a stored text null stays as the filter and a
        // missing key gives an empty string.
        get => Props["font.tool.filter"] ?? "";
        set => Props["font.tool.filter"] = value;
    }

    public List<string> History
    {
        // Walks slots history.0 to history.9 and skips blank entries and later duplicates; slots
        // a, empty, a, b give the list a, b.
        get
        {
            var list = new List<string>();
            for (int i = 0; i < 10; ++i)
            {
                string key = "history." + i;
                string? v = Text(key);
                if (v is { Length: > 0 } && !list.Contains(v))
                    list.Add(v);
            }

            return list;
        }
        set
        {
            // The first ten items go into the slots in order and null is assigned to slots beyond
            // the list, so items past the tenth are dropped; duplicates are only filtered on the
            // next read.
            for (int i = 0; i < 10; ++i)
            {
                string key = "history." + i;
                Props[key] = i < value.Count ? value[i] : null;
            }
        }
    }

    public (int X, int Y, int W, int H) Window
    {
        get => (Int("window.x", -1), Int("window.y", -1),
                Int("window.width", 900), Int("window.height", 760));
        set
        {
            SetInt("window.x", value.X);
            SetInt("window.y", value.Y);
            SetInt("window.width", value.W);
            SetInt("window.height", value.H);
        }
    }

    public List<Preset> Presets
    {
        get
        {
            var list = new List<Preset>();
            // Slots are read from 1 upward and reading stops at the first slot whose dir is
            // missing, empty or null, so a gap hides every later preset.
            for (int i = 1; i <= 9; ++i)
            {
                string pre = "preset." + i + ".";
                string? dir = Text(pre + "dir");
                if (dir is null || dir.Length == 0)
                    break;

                list.Add(new Preset(
                    i,
                    dir,
                    Props.Contains(pre + "width")
                        ? Int(pre + "width", 0) : null,
                    Text(pre + "label"),
                    Text(pre + "format"),
                    Text(pre + "margins.ltrb"),
                    Props.Contains(pre + "landscape")
                        ? Flag(pre + "landscape") : null));
            }

            return list;
        }
    }

    // --- header/footer (prefix 'header.' / 'footer.') ---

    public PageMark Header => new(this, "header");

    public PageMark Footer => new(this, "footer");

    // --- migration: v3 inset.* scheme -> margins.ltrb, drops stale keys ---

    private void MigrateV3Insets()
    {
        // Converts only when the new key is absent and the old top inset exists; insets.top 5,
        // insets.units PT and no other insets give 10,5,10,10,pt.
        if (!Props.Contains("page.margins.ltrb")
            && Props.Contains("insets.top"))
        {
            string units = (Text("insets.units") ?? "mm").Trim().ToLowerInvariant() == "pt" ? "pt" : "mm";
            MarginsLtrb = string.Join(
                ",",
                new[] { Text("insets.left") ?? "10",
                        Text("insets.top") ?? "10",
                        Text("insets.right") ?? "10",
                        Text("insets.bottom") ?? "10",
                        units });
        }

        // An old orientation of landscape in any case, or 1, becomes true and anything else false;
        // with no orientation key the landscape key stays absent.
        if (!Props.Contains("page.landscape"))
        {
            string? o = Text("page.orientation");
            if (o != null)
                Landscape = o.Trim().Equals("landscape", StringComparison.OrdinalIgnoreCase)
                    || o.Trim() == "1";
        }

        // The old keys are removed even when nothing was converted, and the removal reaches the
        // file only on the next Save.
        foreach (string k in new[] {
            "insets.top", "insets.left", "insets.right", "insets.bottom",
            "insets.units", "page.orientation" })
        {
            Props.Remove(k);
        }
    }
}

/// <summary>One header/footer band's settings (prefix.* keys).</summary>
public sealed class PageMark
{
    private readonly BrowserSettings s;
    private readonly string p;

    public PageMark(BrowserSettings settings, string prefix)
    {
        s = settings;
        // The trailing dot lets each accessor append its key, so header becomes header. and Height
        // reads header.height.
        p = prefix + ".";
    }

    public int Height => s.Int(p + "height", 12);

    public string? HtmlTemplate => s.Text(p + "html.template");

    public string? TitleTemplate => s.Text(p + "title.template");

    public string TitleAlign => s.Text(p + "title.align") ?? "center";

    public string? PageNumTemplate => s.Text(p + "page.num.template");

    public string PageNumAlign => s.Text(p + "page.num.align") ?? "right";

    public int InitialPageNumber => s.Int(p + "init.page.num", 1);

    public int PagesToSkip => s.Int(p + "pages.to.skip", 0);

    public string FontFace => s.Text(p + "font.face") ?? "Courier New";

    public int FontSize => s.Int(p + "font.size", 10);

    public int FontStyle => s.Int(p + "font.style", 0);

    public string Color => s.Text(p + "color") ?? "#000000";

    public string? WatermarkUrl => s.Text(p + "watermark.url");

    public string? WatermarkBounds => s.Text(p + "watermark.bounds");

    public int WatermarkOpacity => s.Int(p + "watermark.opacity", 100);

    /// <summary>
    /// A watermark counts only when both its URL and bounds are present, while any one of the three
    /// templates is enough on its own.
    /// </summary>
    public bool IsSet => HtmlTemplate != null || TitleTemplate != null
        || PageNumTemplate != null || (WatermarkUrl != null && WatermarkBounds != null);
}

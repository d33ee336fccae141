/*
 * Builds a font mapping from a chosen folder and lets the user edit and export it. The form
 * indexes the folder on a worker thread through FontCache and shows the generated properties text
 * in an editable box. The user can then save that text to a temp file for the caller (Use), save
 * it as a .properties file, or pack it with the listed font files into a JAR. JavaProperties
 * parses the edited text and writes it back in properties syntax, and all three exports go through
 * it. fontDir and busy.Visible are the shared state: while busy, the actions are disabled, and a
 * folder changed meanwhile is re-indexed when the running work ends.
 */
using System.IO.Compression;
using System.Text;
using RallaLix.Engine.Fonts;
using RallaLix.Java.Io;

namespace RallaLix.Browser;

/// <summary>
/// Font-properties generator: indexes a font folder, edits the resulting mapping
/// text, and saves it as a .properties file or bakes a font JAR.
/// </summary>
public sealed class FontsToolForm : Form
{
    /// <summary>
    /// SaveJar reads jar.folder back from the edited text, and both SaveJar and SaveMapping remove
    /// it before writing.
    /// </summary>
    private const string JarFolderKey = "jar.folder";
    private const string DefaultJarFolder = "pdffonts";

    private readonly BrowserSettings settings;
    private readonly TextBox filter;
    private readonly TextBox list;
    private readonly Label folderLabel;
    private readonly ProgressBar busy;
    private readonly List<Button> actions = [];
    /// <summary>
    /// Null until a folder is picked or an existing start folder is taken; Index, SaveJar and the
    /// enabled state of the action buttons all depend on it.
    /// </summary>
    private string? fontDir;
    private readonly string? startFolder;

    /// <summary>A mapping .properties file saved to the temp folder by "Use" - hand it to the Download settings.</summary>
    public string? UsedMappingFile { get; private set; }

    /// <param name="folder">Start with this folder already selected and indexed (the current setting).</param>
    public FontsToolForm(BrowserSettings settings, string? folder = null)
    {
        this.settings = settings;
        startFolder = folder;
        Text = "Fonts Tool";
        Font = new("Segoe UI", 9f);
        Size = new(860, 640);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowIcon = false;

        filter = new()
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "file name patterns, comma-separated: arial, cour, times",
        };
        busy = new()
        {
            Style = ProgressBarStyle.Marquee,
            Width = 120,
            Visible = false,
            Anchor = AnchorStyles.Left,
        };
        list = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            AcceptsReturn = true,
            AcceptsTab = true,
            Font = new("Consolas", 9.5f),
        };

        folderLabel = new()
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Padding = new(6, 0, 0, 0),
        };

        var folderButton = new Button { Text = "Font Folder…", AutoSize = true };
        folderButton.Click += (_, _) => ChooseFolder();
        var filterButton = new Button { Text = "Filter By Font File Name", AutoSize = true };
        filterButton.Click += (_, _) => _ = Index();
        // The last filter is restored from settings; Index writes it back on each run.
        filter.Text = settings.FontToolFilter;
        filter.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter runs the filter instead of being passed on as a key press.
                e.SuppressKeyPress = true;
                _ = Index();
            }
        };

        // Row 0 holds the folder button, filter box, filter button and progress bar; the folder
        // label spans all four columns in row 1, and the percent column gives the filter box the
        // spare width.
        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            Padding = new(6, 6, 6, 0),
        };
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.ColumnStyles.Add(new(SizeType.Percent, 100));
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.ColumnStyles.Add(new(SizeType.AutoSize));
        top.Controls.Add(folderButton, 0, 0);
        top.Controls.Add(filter, 1, 0);
        top.Controls.Add(filterButton, 2, 0);
        top.Controls.Add(busy, 3, 0);
        top.Controls.Add(folderLabel, 0, 1);
        top.SetColumnSpan(folderLabel, 4);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new(6),
        };
        // added right-to-left: laid out on the right, shown in this order
        actions.Add(AddButton(bottom, "Save As JAR", SaveJar));
        actions.Add(AddButton(bottom, "Save Mapping File", SaveMapping));
        actions.Add(AddButton(bottom, "Use", Use));
        // Close is not in actions, so it stays enabled while work runs; as CancelButton it also
        // answers Esc.
        CancelButton = AddButton(bottom, "Close", () => DialogResult = DialogResult.Cancel);

        var box = new Panel { Dock = DockStyle.Fill, Padding = new(6, 4, 6, 0) };
        box.Controls.Add(list);

        // Docked controls lay out in reverse add order, so top and bottom claim their height first
        // and the Fill box takes the rest.
        Controls.Add(box);
        Controls.Add(bottom);
        Controls.Add(top);
        // No folder exists yet, so the three action buttons start disabled.
        UpdateState();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Folder handling waits for OnShown so the folder dialog opens over a visible form; a
        // missing start folder falls back to asking.
        if (startFolder is not null && Directory.Exists(startFolder))
        {
            fontDir = startFolder;
            _ = Index();
        }
        else
        {
            ChooseFolder();
        }
    }

    private void UpdateState()
    {
        folderLabel.Text = fontDir is null ? "No font folder selected." : "Font files location: " + fontDir;
        foreach (var button in actions)
        {
            // Each action needs a folder, some mapping text and no running work; the "Indexing"
            // placeholder is non-empty, but busy is visible while it shows.
            button.Enabled = fontDir is not null && list.TextLength > 0 && !busy.Visible;
        }
    }

    private void ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select Font Directory",
            UseDescriptionForTitle = true,
            InitialDirectory = settings.LastFontsDir is { } last && Directory.Exists(last) ? last : "",
        };
        // On cancel the previous folder, if any, stays and is not re-indexed.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            fontDir = dialog.SelectedPath;
            settings.LastFontsDir = fontDir;
            _ = Index();
        }
        // Refreshes the label and buttons even when the dialog was cancelled.
        UpdateState();
    }

    private async Task Index()
    {
        // busy.Visible acts as the re-entry guard: a second Enter or click while indexing does
        // nothing; a folder picked meanwhile is indexed when the running work ends.
        if (fontDir is null || busy.Visible)
        {
            return;
        }
        // The folder is captured here; the finally block compares it with fontDir to spot a folder
        // chosen during the run.
        var dir = fontDir;
        // A blank filter becomes null, so FontCache gets no pattern rather than an empty string.
        var patterns = string.IsNullOrWhiteSpace(filter.Text) ? null : filter.Text.Trim();
        settings.FontToolFilter = filter.Text.Trim();
        busy.Visible = true;
        list.Text = "# Indexing " + dir + " ...";
        UpdateState();
        try
        {
            // Generation runs on a worker thread; the await resumes on the UI thread, so list and
            // busy are set from there.
            var text = await Task.Run(() =>
            {
                var bytes = new ByteArrayOutputStream();
                FontCache.GenerateFontPropertiesFile(
                    dir,
                    new BufferedOutputStream(bytes),
                    false,
                    patterns,
                    0,
                    true);
                // The generated bytes are decoded as Latin-1, one char per byte.
                return Encoding.Latin1.GetString((byte[])(object)bytes.ToByteArray());
            });
            // Line ends are normalized to CRLF for the multiline TextBox, then a commented
            // jar.folder line is appended; uncommenting it lets SaveJar pick up a custom JAR
            // folder.
            list.Text = text.TrimEnd().Replace("\r\n", "\n").Replace("\n", "\r\n")
                + "\r\n\r\n# Font files location: " + dir
                + "\r\n\r\n# SAVE AS JAR: uncomment below and specify JAR folder to store the font files.\r\n"
                + "# Fonts from \"" + DefaultJarFolder + "\" folder are available via " + "elbevio.useTTF(\"java:" + DefaultJarFolder + "\")\r\n"
                + "# " + JarFolderKey + "=" + DefaultJarFolder + "\r\n";
        }
        catch (Exception ex)
        {
            list.Text = "# Cannot index " + dir + ": " + ex.Message;
        }
        finally
        {
            busy.Visible = false;
            UpdateState();
            // A folder picked while this run was busy was ignored by the guard, so it is indexed
            // now.
            if (fontDir != dir)
                _ = Index();
        }
    }

    /// <summary>the edited text with font.dir.location filled in (unless the file is saved into the same folder).</summary>
    private JavaProperties Mapping(string? savedIn)
    {
        // The box text is parsed on every call, so manual edits count.
        var properties = JavaProperties.Parse(list.Text);
        var dir = fontDir;
        // font.dir.location is added only when the text lacks it and the save folder is not the
        // font folder; full paths are compared without trailing separators and ignoring case, so
        // C:\Fonts\ and c:\fonts match.
        if (dir is not null && properties["font.dir.location"] is null
            && !(savedIn is not null && string.Equals(
                Path.GetFullPath(savedIn).TrimEnd('\\', '/'),
                Path.GetFullPath(dir).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase)))
        {
            properties["font.dir.location"] = dir;
        }
        return properties;
    }

    private static IEnumerable<string> FontFiles(JavaProperties properties)
    {
        // Every key except coverage entries, the folder location and jar.folder is taken as naming
        // a font file; duplicate names are dropped ignoring case.
        return properties.Keys
            .Where(k => !k.StartsWith("font.coverage", StringComparison.Ordinal)
                && k != "font.dir.location" && k != JarFolderKey)
            .Select(k => properties[k]!)
            .Select(v =>
            {
                // a .ttc_ run does not end the file name: take up to and including ".ttc"
                var i = v.LastIndexOf(".ttc_", StringComparison.OrdinalIgnoreCase);
                // For "msgothic.ttc_0" the match is at 8, so the result is "msgothic.ttc"; i > 0
                // leaves a value that starts with ".ttc_" whole.
                return i > 0 ? v[..(i + 4)] : v;
            })
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private void Use()
    {
        // The name carries the process id, so repeated Use calls in one process overwrite the same
        // file.
        var file = Path.Combine(Path.GetTempPath(), "pd4fonts-" + Environment.ProcessId + ".properties");
        Mapping(null).Save(file, "this is an autogenerated file. please remove references to copyrighted fonts if any");
        UsedMappingFile = file;
        // OK tells the caller to read UsedMappingFile.
        DialogResult = DialogResult.OK;
    }

    private void SaveMapping()
    {
        using var dialog = new SaveFileDialog
        {
            FileName = "pd4fonts.properties",
            InitialDirectory = fontDir ?? "",
            Filter = "Font mapping files (*.properties)|*.properties|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // The target folder decides whether font.dir.location is written; a file saved beside
            // the fonts leaves it out.
            var properties = Mapping(Path.GetDirectoryName(dialog.FileName));
            properties.Remove(JarFolderKey);
            properties.Save(
                dialog.FileName,
                "this is an autogenerated file. please remove references to copyrighted fonts if any");
            // Backslashes become slashes in the shown path.
            MessageBox.Show(
                this,
                "Saved. Load it with elbevio.UseTTF(\"" + dialog.FileName.Replace('\\', '/') + "\").",
                Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void SaveJar()
    {
        using var dialog = new SaveFileDialog
        {
            FileName = "pdffonts.jar",
            InitialDirectory = fontDir ?? "",
            Filter = "JAR files (*.jar)|*.jar|All files (*.*)|*.*",
        };
        // fontDir is checked again after the modal dialog returns.
        if (dialog.ShowDialog(this) != DialogResult.OK || fontDir is null)
        {
            return;
        }
        var target = dialog.FileName;
        var dir = fontDir;
        // The raw edited text is used rather than Mapping, so the JAR mapping gets no
        // font.dir.location unless the text has one.
        var edited = JavaProperties.Parse(list.Text);
        // A missing or empty jar.folder falls back to the default; backslashes become slashes and
        // edge slashes are trimmed, so \my\fonts\ becomes my/fonts.
        var folder = (edited[JarFolderKey] is { Length: > 0 } f ? f : DefaultJarFolder)
            .Replace('\\', '/').Trim('/');
        // Removed so the mapping stored in the JAR does not carry it.
        edited.Remove(JarFolderKey);
        busy.Visible = true;
        UpdateState();
        try
        {
            // The count covers only font files that were found on disk.
            var copied = await Task.Run(() => WriteJar(target, folder, dir, edited));
            MessageBox.Show(
                this,
                copied + " font files saved to " + Path.GetFileName(target)
                    + ". Put it on the classpath and load the fonts with elbevio.useTTF(\"java:" + folder + "\").",
                Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            busy.Visible = false;
            UpdateState();
            // A folder picked while the JAR was being written is indexed now.
            if (fontDir != dir)
                _ = Index();
        }
    }

    /// <summary>
    /// Writes a font JAR: the .properties at <paramref name="folder"/> root names the font
    /// files stored at the same location.
    /// </summary>
    private static int WriteJar(string target, string folder, string fontDir, JavaProperties mapping)
    {
        // An empty folder puts the mapping and the fonts at the JAR root.
        var prefix = folder.Length == 0 ? "" : folder + "/";
        // Save writes only to a path, so the mapping goes to a temp file that is then copied into
        // the archive.
        var temp = Path.GetTempFileName();
        try
        {
            mapping.Save(temp, "this is an autogenerated file. please remove references to copyrighted fonts if any");
            // ZipArchiveMode.Create needs a new file, so any earlier target is removed first; the
            // save dialog has already prompted about overwriting.
            File.Delete(target);
            using var archive = ZipFile.Open(target, ZipArchiveMode.Create);
            // The manifest is UTF-8 without a byte order mark.
            using (var writer = new StreamWriter(archive.CreateEntry("META-INF/MANIFEST.MF").Open(), new UTF8Encoding(false)))
            {
                writer.Write("Manifest-Version: 1.0\r\nCreated-By: ELBEVIO Converter (RallaLix)\r\n\r\n");
            }
            archive.CreateEntryFromFile(temp, prefix + "pd4fonts.properties");
            var copied = 0;
            foreach (var name in FontFiles(mapping))
            {
                // Names resolve against the font folder, but entries keep only the file name, so
                // subfolder paths are flattened under prefix; missing files are skipped and not
                // counted.
                var source = Path.Combine(fontDir, name);
                if (File.Exists(source))
                {
                    archive.CreateEntryFromFile(source, prefix + Path.GetFileName(name));
                    copied++;
                }
            }
            return copied;
        }
        finally
        {
            // The temp file is removed even when writing fails.
            File.Delete(temp);
        }
    }

    private static Button AddButton(FlowLayoutPanel panel, string text, Action onClick)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new(90, 0),
        };
        b.Click += (_, _) => onClick();
        panel.Controls.Add(b);
        return b;
    }
}

/// <summary>
/// A java.util.Properties look-alike: ordered map, escape-aware load (\u, \n, \\, :, = separators)
/// and a Store-style save. Generated font properties hold arbitrary characters, so nothing
/// is assumed about the keys or values.
/// </summary>
public sealed class JavaProperties
{
    /// <summary>
    /// Ordinal sort fixes the key order, so Save writes keys sorted, with "Arial" before "arial".
    /// </summary>
    private readonly SortedDictionary<string, string> values
        = new(StringComparer.Ordinal); // Hashtable order in the JVM; here stable

    public string? this[string key]
    {
        get => values.TryGetValue(key, out var v) ? v : null;
        set
        {
            // Setting null removes the key, so a null from the getter always means absent.
            if (value is null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }
        }
    }

    public IEnumerable<string> Keys => values.Keys;

    public bool Contains(string key) => values.ContainsKey(key);

    public void Remove(string key) => values.Remove(key);

    public static JavaProperties Load(string path)
    {
        var result = new JavaProperties();
        result.LoadText(File.ReadAllText(path, Encoding.Latin1));
        // Latin1: a byte-per-char read, so \uXXXX escapes are the authority for non-ASCII
        return result;
    }

    public static JavaProperties Parse(string text)
    {
        var result = new JavaProperties();
        result.LoadText(text);
        return result;
    }

    private void LoadText(string text)
    {
        // CRLF, CR and LF line ends all split into lines.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].TrimStart(' ', '\t', '\f');
            // Blank and comment checks run before continuations are joined, so a comment ending in
            // a backslash does not take in the next line.
            if (line.Length == 0 || line[0] == '#' || line[0] == '!')
            {
                continue;
            }
            // logical line: the trailing \ is dropped, the next line joins without its leading whitespace
            while (EndsWithContinuation(line) && index + 1 < lines.Length)
            {
                // "a=1\" followed by "   2" gives a=12; on the last line the loop stops and
                // ReadChar keeps the lone backslash.
                line = line[..^1] + lines[++index].TrimStart(' ', '\t', '\f');
            }
            // key: up to an unescaped space, :, or = - escapes are read for every character
            var i = 0;
            var key = new StringBuilder();
            // ReadChar consumes an escape as a pair, so escaped separators stay in the key: a\:b=c
            // gives key a:b.
            while (i < line.Length && line[i] is not (' ' or '\t' or '\f' or ':' or '='))
            {
                i = ReadChar(line, i, key);
            }
            // 'or' joins the three patterns of one 'is' test, so the length guard covers them all.
            while (i < line.Length && line[i] is ' ' or '\t' or '\f')
            {
                i++;
            }
            // Only one separator is consumed, so k==v gives the value =v.
            if (i < line.Length && line[i] is ':' or '=')
            {
                i++;
            }
            while (i < line.Length && line[i] is ' ' or '\t' or '\f')
            {
                i++;
            }
            var value = new StringBuilder();
            while (i < line.Length)
            {
                i = ReadChar(line, i, value);
            }
            // A later duplicate key overwrites the earlier one.
            values[key.ToString()] = value.ToString();
        }
    }

    private static bool EndsWithContinuation(string line)
    {
        var backslashes = 0;
        for (var index = line.Length - 1; index >= 0 && line[index] == '\\'; index--)
        {
            backslashes++;
        }
        // Only an odd run continues the line: x\ joins the next line, while x\\ is an escaped
        // backslash and does not.
        return backslashes % 2 == 1;
    }

    private static int ReadChar(string s, int i, StringBuilder to)
    {
        var c = s[i];
        // A backslash at the very end is appended as is.
        if (c != '\\' || i + 1 >= s.Length)
        {
            to.Append(c);
            return i + 1;
        }
        var next = s[i + 1];
        switch (next)
        {
            case 't': to.Append('\t'); return i + 2;
            case 'n': to.Append('\n'); return i + 2;
            case 'r': to.Append('\r'); return i + 2;
            case 'f': to.Append('\f'); return i + 2;
            case 'u' when i + 6 <= s.Length
                && int.TryParse(s.AsSpan(i + 2, 4), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var code):
                to.Append((char)code);
                return i + 6;
            default:
                // This also covers escaped separators and a doubled backslash.
                to.Append(next); // \x => x
                return i + 2;
        }
    }

    /// <summary>Store-compatible output: escapes, Latin-1 encoding (writeString only - ASCII-safe).</summary>
    public void Save(string path, string? comment = null)
    {
        var sb = new StringBuilder();
        if (comment is not null)
        {
            // The comment and the UTC timestamp are written as # lines, which LoadText skips on
            // reading.
            sb.Append('#').Append(comment).Append('\n');
        }
        sb.Append('#').Append(DateTime.UtcNow.ToString("ddd MMM dd HH:mm:ss 'UTC' yyyy", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        foreach (var (key, value) in values)
        {
            // Keys come out in sorted order, each joined to its value with =.
            sb.Append(Escape(key, key: true)).Append('=').Append(Escape(value, key: false)).Append('\n');
        }
        // Latin-1 is enough because Escape leaves only printable ASCII.
        File.WriteAllText(path, sb.ToString(), Encoding.Latin1);
    }

    private static string Escape(string s, bool key)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            switch (c)
            {
                case ' ':
                    // An unescaped space ends a key, so every key space is escaped; in a value
                    // only a leading space is, since LoadText skips whitespace before values.
                    sb.Append(i == 0 || key ? "\\ " : " ");
                    break;
                case '\t': sb.Append("\\t"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\f': sb.Append("\\f"); break;
                // Separators, comment markers and backslashes get a backslash so they read back
                // literally.
                case '=' or ':' or '#' or '!' or '\\':
                    sb.Append('\\').Append(c);
                    break;
                default:
                    if (c < 32 || c > 126)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}

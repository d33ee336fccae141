/*
 * Parses the command line and runs one of three modes: writing a font mapping file, converting a
 * URL to PDF on the console, or opening the browser window with an optional start URL. Settings
 * come from the default file or the -config path, and one Converter built from them serves both
 * the console conversion and the window. Exit codes are 0 for success, 1 for a failure and 2 for
 * wrong usage. ProgressLog prints each conversion step with its time measured from the first
 * report.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using RallaLix;
using RallaLix.Engine.Fonts;

namespace RallaLix.Browser;

public static class Program
{
    const string Usage = "Usage:\n" +
        "  RallaLix.Browser [-config <settings file>] [-ttf <font directory or mapping file>] [URL]\n" +
        "  RallaLix.Browser [-config <settings file>] [-ttf <fonts>] <URL> <output file>   (PDF, without the window)\n" +
        "  RallaLix.Browser -configure.fonts <font directory> [<mapping file location>]";

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    [STAThread]
    public static int Main(string[] args)
    {
        // Attaches to the parent process console so the console output of this Windows Forms app
        // is visible; the result is ignored, so a start without a parent console just writes
        // nowhere. Elsewhere (Mono) there is no kernel32 and the console is the parent's already.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            AttachConsole(-1); // allow writing to the console of the parent process
        var settingsFile = BrowserSettings.DefaultFileName;
        string? fontsOverride = null;
        var positional = new List<string>();
        // An option that takes a value consumes the next argument through ++i and continues. If
        // the option is the last argument, break falls through to the dash check, so a bare
        // trailing "-config" is reported as an unknown parameter.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-config":
                    if (i + 1 < args.Length) { settingsFile = args[++i]; continue; }
                    break;
                case "-ttf":
                    if (i + 1 < args.Length) { fontsOverride = args[++i]; continue; }
                    break;
                // Returns at once, so arguments after its one or two values are never parsed. An
                // earlier -config has no effect here because ConfigureFonts only uses the default
                // settings file.
                case "-configure.fonts":
                    if (i + 1 < args.Length)
                        return ConfigureFonts(args[i + 1], i + 2 < args.Length ? args[i + 2] : null);
                    break;
                case "-h" or "/?" or "-help" or "--help":
                    Console.WriteLine(Usage);
                    return 0;
            }
            // Any other argument starting with '-' is rejected. The rest are positional: first the
            // URL, then the output file.
            if (args[i].StartsWith('-'))
                return WrongUsage("unknown parameter: " + args[i]);
            positional.Add(args[i]);
        }

        if (positional.Count > 2)
            return WrongUsage("unexpected parameter: " + positional[2]);

        BrowserSettings settings;
        Converter conv;
        try
        {
            settings = BrowserSettings.Load(settingsFile);
            conv = new Converter(settings) { FontsOverride = fontsOverride };
            _ = settings.Window; // touch to surface any parse errors early
            _ = settings.LogLevel;
        }
        catch (FormatException e)
        {
            Console.Error.WriteLine(e.Message);
            // The message box appears only when the window would have opened. With two positionals
            // the run is headless, so the error goes only to stderr.
            if (positional.Count < 2)
                MessageBox.Show(e.Message, "ELBEVIO Converter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // URL + output file → create the PDF without opening the window
        if (positional.Count == 2)
            return ConvertWithoutWindow(settings, conv, positional[0], positional[1]);

        // Window mode covers zero or one positional argument; with one, it is passed as the start
        // URL.
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(settings, conv, positional.Count == 1 ? positional[0] : null));
        return 0;
    }
    private static int WrongUsage(string msg)
    {
        Console.Error.WriteLine(msg + "\n" + Usage);
        return 2;
    }

    static int ConvertWithoutWindow(BrowserSettings settings, Converter conv, string address, string output)
    {
        var addr = Converter.NormalizeAddress(address);
        // The HTML layout width is derived from the settings' user space width by the converter,
        // and the same value is echoed in the console line.
        var width = conv.HtmlWidthFor(settings.UserSpaceWidth);
        Console.WriteLine($"{addr} -> {output} (HTML width {width}px)");
        var sw = Stopwatch.StartNew();
        try
        {
            // A fresh ProgressLog is used for each run so its timing baseline starts at this
            // conversion's first report. Any exception from Export becomes exit code 1.
            conv.Export(addr, width, OutputFormat.Pdf, Path.GetFullPath(output),
                new ProgressLog().Print, null);
            Console.WriteLine($"done in {sw.ElapsedMilliseconds}ms.");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    static int ConfigureFonts(string fontDir, string? location)
    {
        try
        {
            // Settings are written only when no settings file exists yet, so an existing
            // configuration is left untouched. FontsDir then points at the mapping file location
            // if one was given, otherwise at the font directory.
            FontCache.GenerateFontPropertiesFile(fontDir, location, null, 0, true);
            // if there are no browser settings yet, create them pointing at the generated mapping
            if (!File.Exists(BrowserSettings.DefaultFileName))
            {
                var s = BrowserSettings.Load(BrowserSettings.DefaultFileName);
                s.FontsDir = location ?? fontDir;
                s.Save();
            }
            Console.WriteLine("done.");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

/// <summary>Console printout of the progress of the conversion.</summary>
public sealed class ProgressLog
{
    public static string Step(int id)
    {
        // Maps each known progress id to a short label. Any id not listed yields "unknown step ID"
        // instead of failing.
        if (id == ProgressListener.CONVERSION_BEGIN) return "conversion begin";
        if (id == ProgressListener.MAIN_DOC_READ) return "doc read";
        if (id == ProgressListener.HTML_PARSED) return "html parsed";
        if (id == ProgressListener.RENDERER_TREE_BUILT) return "document tree structure built";
        if (id == ProgressListener.HTML_LAYOUT_IN_PROGRESS) return "layouting...";
        if (id == ProgressListener.HTML_LAYOUT_DONE) return "layout done";
        if (id == ProgressListener.PAGEBREAKS_ALIGNED) return "pagebreaks aligned";
        if (id == ProgressListener.TOC_GENERATED) return "TOC generated";
        if (id == ProgressListener.DOC_RENDER_IN_PROGRESS) return "generating doc page";
        if (id == ProgressListener.RTF_PRE_RENDER_DONE) return "RTF pre-render done";
        if (id == ProgressListener.DOCX_PRE_RENDER_DONE) return "DOCX pre-render done";
        if (id == ProgressListener.DOC_WRITE_BEGIN) return "writing doc...";
        if (id == ProgressListener.CONVERSION_END) return "done.";
        return "unknown step ID";
    }

    /// <summary>
    /// The value -1 means no report has arrived yet. The first report's msec becomes the baseline,
    /// so the first printed time is always 0.
    /// </summary>
    private long start = -1;
    public void Print(int id, int percent, string? note, long msec)
    {
        if (start < 0)
            start = msec;
        // The elapsed time is right-aligned in 7 characters and the percent in 3, using invariant
        // culture. For example, msec 1500 with start 1200 and 40% prints "    300  40 layout
        // done".
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,7} {1,3} {2} {3}", msec - start, percent, Step(id), note));
    }
}

/// <summary>
/// Selects the Export target; the console path uses only Pdf.
/// </summary>
public enum OutputFormat
{
    Pdf = 0,
    Docx = 1,
    Rtf = 2,
}

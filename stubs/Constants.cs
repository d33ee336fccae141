// Stands in for the ELBEVIO library, which can't be had here: the constants and page geometry
// types that the ELBEVIO Converter uses (see README.md).
namespace RallaLix;

public static class Constants
{
    public const int AES_128BIT = 128;
    public const int AES_256BIT = 256;
    public const int PNG24 = 24;
    public const int ELBEVIO_TOTAL_PAGES = 1;
}

/// <summary>The conversion steps reported to the callback of ELBEVIO.MonitorProgressWith, in their order.</summary>
public static class ProgressListener
{
    public const int CONVERSION_BEGIN = 0;
    public const int MAIN_DOC_READ = 1;
    public const int HTML_PARSED = 2;
    public const int RENDERER_TREE_BUILT = 3;
    public const int HTML_LAYOUT_IN_PROGRESS = 4;
    public const int HTML_LAYOUT_DONE = 5;
    public const int PAGEBREAKS_ALIGNED = 6;
    public const int TOC_GENERATED = 7;
    public const int DOC_RENDER_IN_PROGRESS = 8;
    public const int RTF_PRE_RENDER_DONE = 9;
    public const int DOCX_PRE_RENDER_DONE = 10;
    public const int DOC_WRITE_BEGIN = 11;
    public const int CONVERSION_END = 12;
}

public enum Units
{
    MM,
    PT,
}

public sealed class PdfSpec
{
    public static readonly PdfSpec PDFA_1B = new();
}

/// <summary>A page format in points.</summary>
public sealed class PageSize
{
    public static readonly PageSize A3 = new(842, 1191);
    public static readonly PageSize A4 = new(595, 842);
    public static readonly PageSize A5 = new(420, 595);
    public static readonly PageSize LETTER = new(612, 792);
    public static readonly PageSize LEGAL = new(612, 1008);

    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }

    public float Height { get; }

    /// <summary>The format of that name (A4, A3, A5, LETTER, LEGAL, in any case), or null.</summary>
    public static PageSize? GetInstance(string name) => name.ToUpperInvariant() switch
    {
        "A3" => A3,
        "A4" => A4,
        "A5" => A5,
        "LETTER" => LETTER,
        "LEGAL" => LEGAL,
        _ => null,
    };

    public PageSize Rotate() => new(Height, Width);
}

public sealed class PageMargins
{
    public PageMargins(float left, float top, float right, float bottom, Units units)
    {
        float k = units == Units.MM ? 72f / 25.4f : 1f;
        (LeftPt, TopPt, RightPt, BottomPt) = (left * k, top * k, right * k, bottom * k);
    }

    internal float LeftPt { get; }

    internal float TopPt { get; }

    internal float RightPt { get; }

    internal float BottomPt { get; }
}

// Stands in for the ELBEVIO library, which can't be had here (see README.md): indexes a font
// folder into the font mapping (Java properties text), reading the font files with SixLabors.Fonts.
using System.Globalization;
using System.Text;
using RallaLix.Java.Io;
using SixLabors.Fonts;

namespace RallaLix.Engine.Fonts;

public static class FontCache
{
    private const string MappingFileName = "pd4fonts.properties";

    /// <summary>Writes the mapping of the fonts in <paramref name="fontDir"/> to pd4fonts.properties in
    /// <paramref name="location"/> (the font folder where it is null), naming the font folder in
    /// font.dir.location when the file lies elsewhere.</summary>
    /// <param name="filter">Comma-separated parts of file names; null or blank: every font file.</param>
    public static void GenerateFontPropertiesFile(string fontDir, string? location, string? filter, int coverage, bool quiet)
    {
        string folder = Path.GetFullPath(location ?? fontDir);
        bool elsewhere = !string.Equals(folder.TrimEnd('/', '\\'), Path.GetFullPath(fontDir).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
        File.WriteAllBytes(Path.Combine(folder, MappingFileName), Mapping(fontDir, elsewhere, filter));
    }

    /// <summary>Writes the mapping of the fonts in <paramref name="fontDir"/> to <paramref name="output"/>, and flushes it.</summary>
    public static void GenerateFontPropertiesFile(string fontDir, OutputStream output, bool withLocation, string? filter, int coverage, bool quiet)
    {
        byte[] mapping = Mapping(fontDir, withLocation, filter);
        output.Write(mapping, 0, mapping.Length);
        output.Flush();
    }

    /// <summary>A line a face: its full name, and the file name (a .ttc's face: file_index).</summary>
    private static byte[] Mapping(string fontDir, bool withLocation, string? filter)
    {
        if (!Directory.Exists(fontDir))
            throw new DirectoryNotFoundException("font folder not found: " + fontDir);
        var patterns = (filter ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        var faces = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (string file in Directory.GetFiles(fontDir).OrderBy(f => f, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(file);
            string extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension is not (".ttf" or ".otf" or ".ttc")
                || (patterns.Count > 0 && !patterns.Any(p => name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)))
                continue;
            if (extension == ".ttc")
            {
                var collection = FontDescription.LoadFontCollectionDescriptions(file);
                for (int i = 0; i < collection.Length; i++)
                    faces[collection[i].FontNameInvariantCulture] = name + "_" + i.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                faces[FontDescription.LoadDescription(file).FontNameInvariantCulture] = name;
            }
        }
        var text = new StringBuilder("#font name to file mapping of " + fontDir + "\n");
        if (withLocation)
            text.Append("font.dir.location=").Append(Escape(Path.GetFullPath(fontDir), false)).Append('\n');
        foreach (var face in faces)
            text.Append(Escape(face.Key, true)).Append('=').Append(Escape(face.Value, false)).Append('\n');
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    /// <summary>Java properties escapes; what isn't printable ASCII as \uXXXX.</summary>
    private static string Escape(string s, bool key)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == ' ')
                sb.Append(key || i == 0 ? "\\ " : " ");
            else if (c is '\\' or '=' or ':' or '#' or '!')
                sb.Append('\\').Append(c);
            else if (c < 32 || c > 126)
                sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            else
                sb.Append(c);
        }
        return sb.ToString();
    }
}

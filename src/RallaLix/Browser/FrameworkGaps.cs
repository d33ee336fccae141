namespace RallaLix.Browser;

/// <summary>The members of newer .NET that the program calls and .NET Framework 4.8 lacks.</summary>
public static class FrameworkGaps
{
    extension(Application)
    {
        /// <summary>.NET Framework takes its DPI awareness from the manifest, not from code.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>.NET Framework's TextBox shows no placeholder.</summary>
        public string PlaceholderText { get => ""; set { } }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>.NET Framework's dialog shows its description inside, never as the title.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }

        /// <summary>.NET Framework's dialog starts at its selected path.</summary>
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(StringSplitOptions)
    {
        /// <summary>The value of newer .NET; .NET Framework's Split refuses it, so Split below trims.</summary>
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    public static string[] Split(this string text, char separator, StringSplitOptions options)
    {
        string[] parts = text.Split([separator], options & StringSplitOptions.RemoveEmptyEntries);
        return (options & StringSplitOptions.TrimEntries) == 0 ? parts : parts.Select(p => p.Trim()).ToArray();
    }
}

public enum HighDpiMode
{
    SystemAware,
}

namespace GpsMerger;

/// <summary>
/// The two options of the main window, remembered between runs in a small settings file in a GpsMerger
/// folder under the user's application data
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// open the merged file in the default program when the merge is done
    /// </summary>
    public bool OpenWhenDone { get; set; }

    /// <summary>
    /// join all tracks into one combined track
    /// </summary>
    public bool JoinTracks { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GpsMerger", "settings.txt");

    /// <summary>
    /// Read the saved options
    /// </summary>
    /// <returns>the options, both off when nothing was saved yet</returns>
    public static AppSettings Load()
    {
        var path = FilePath;
        var lines = File.Exists(path) ? File.ReadAllLines(path) : [];

        // An option is on only where its line says so, so a missing or unknown line leaves it off.
        return new AppSettings
        {
            OpenWhenDone = lines.Contains(Line(nameof(OpenWhenDone), true)),
            JoinTracks = lines.Contains(Line(nameof(JoinTracks), true))
        };
    }

    /// <summary>
    /// Write both options to the settings file
    /// </summary>
    public void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, [Line(nameof(OpenWhenDone), OpenWhenDone), Line(nameof(JoinTracks), JoinTracks)]);
    }

    private static string Line(string name, bool value)
    {
        return $"{name}={value}";
    }
}

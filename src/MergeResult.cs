namespace GpsMerger;

/// <summary>
/// Summary of a merge, filled by KmlMerger.Merge and shown to the user when it is done
/// </summary>
public sealed class MergeResult
{
    /// <summary>
    /// number of input files
    /// </summary>
    public int Files { get; set; }

    /// <summary>
    /// GPX tracks converted into placemarks
    /// </summary>
    public int Tracks { get; set; }

    /// <summary>
    /// GPX routes converted into placemarks
    /// </summary>
    public int Routes { get; set; }

    /// <summary>
    /// GPX waypoints converted into placemarks
    /// </summary>
    public int Waypoints { get; set; }

    /// <summary>
    /// placemarks carried over from KML and KMZ files
    /// </summary>
    public int KmlPlacemarks { get; set; }

    /// <summary>
    /// true if joining all tracks into one combined track was asked for
    /// </summary>
    public bool JoinRequested { get; set; }

    /// <summary>
    /// lines joined into the combined track
    /// </summary>
    public int JoinedParts { get; set; }

    /// <summary>
    /// points of the combined track
    /// </summary>
    public int JoinedPoints { get; set; }

    /// <summary>
    /// length of the combined track in kilometres
    /// </summary>
    public double JoinedKm { get; set; }

    /// <summary>
    /// folder beside a KML output that holds the icons and images of the KMZ inputs, or null if none was written
    /// </summary>
    public string? ResourceFolder { get; set; }
}

/*
 * Runs KmlMerger.Merge and KmlMerger.GetStartTime on small KML, KMZ and GPX inputs that each test
 * writes into its own temporary folder, then reads the output back to check it. KML outputs are
 * loaded with XDocument and KMZ outputs are opened as zip archives. All and Names query the output
 * only in the KML namespace. xUnit makes a new instance for every test, so each test gets a fresh
 * folder, and Dispose deletes it along with any resource folder a merge wrote beside the output.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace GpsMerger.Tests;

/// <summary>
/// The merge jobs, run through KmlMerger.Merge as the Merge button runs them, on small files written here
/// </summary>
public sealed class MergeTests : IDisposable
{
    /// <summary>
    /// Every query in All and Names uses this namespace, so an output element written without it
    /// would not be found and the assertions would see nothing.
    /// </summary>
    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GpsMergerTests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The style id s1 and placemark id p1 are what the prefixing test expects to become f1_s1 and
    /// f1_p1.
    /// </summary>
    private const string StyledKml = """
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document><name>Walk</name>
          <Style id="s1"><LineStyle><color>ff0000ff</color></LineStyle></Style>
          <Placemark id="p1"><name>Bench</name><styleUrl>#s1</styleUrl><Point><coordinates>8,47</coordinates></Point></Placemark>
        </Document></kml>
        """;

    /// <summary>
    /// This also uses the style id s1, so merging it with StyledKml gives two styles named s1 that
    /// only prefixes keep apart. The relative href points at the image that WriteKmz stores in the
    /// archive.
    /// </summary>
    private const string IconKml = """
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document>
          <Style id="s1"><IconStyle><Icon><href>images/hut.png</href></Icon></IconStyle></Style>
          <Placemark><name>Hut</name><styleUrl>#s1</styleUrl><Point><coordinates>9,46</coordinates></Point></Placemark>
        </Document></kml>
        """;

    /// <summary>
    /// The bytes are only compared one for one after the merge copies them out, so they need not
    /// form a real image.
    /// </summary>
    private static readonly byte[] Image = [1, 2, 3];

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// A KMZ holding IconKml as doc.kml and the image it names
    /// </summary>
    private string WriteKmz(string name)
    {
        var path = Path.Combine(_dir, name);
        // With using var, the archive is disposed when the method returns, which finishes the zip
        // file before the caller passes it to Merge.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry stream is closed before the next CreateEntry, because in Create mode a
        // ZipArchive lets only one entry be open for writing at a time.
        using (var writer = new StreamWriter(archive.CreateEntry("doc.kml").Open()))
            writer.Write(IconKml);
        using (var stream = archive.CreateEntry("images/hut.png").Open())
            stream.Write(Image, 0, Image.Length);
        return path;
    }

    /// <summary>
    /// Searches at any depth, not just among children. ToList lets the tests index the matches and
    /// take the last one.
    /// </summary>
    private static List<XElement> All(XContainer c, string localName) => c.Descendants(Kml + localName).ToList();

    /// <summary>
    /// An element without a name child adds an empty slot to the joined list.
    /// </summary>
    private static string Names(IEnumerable<XElement> elements) => string.Join(",", elements.Select(e => (string?)e.Element(Kml + "name")));

    [Fact]
    public void GpxBecomesPlacemarksInSubFoldersWithLongitudeFirst()
    {
        var gpx = Write("walk.gpx", """
            <gpx xmlns="http://www.topografix.com/GPX/1/1">
              <wpt lat="47.5" lon="8.5"><name>Cafe</name></wpt>
              <trk><name>Walk</name>
                <trkseg><trkpt lat="47" lon="8"><ele>400</ele></trkpt><trkpt lat="47.1" lon="8.1"/></trkseg>
                <trkseg><trkpt lat="47.2" lon="8.2"/><trkpt lat="47.3" lon="8.3"/></trkseg>
              </trk>
              <rte><rtept lat="46" lon="7"/><rtept lat="46.1" lon="7.1"/></rte>
            </gpx>
            """);
        var output = Path.Combine(_dir, "Merged.kml");

        var result = KmlMerger.Merge([gpx], output);

        Assert.Equal((1, 1, 1, 1), (result.Files, result.Tracks, result.Routes, result.Waypoints));
        var fileFolder = XDocument.Load(output).Root!.Element(Kml + "Document")!.Element(Kml + "Folder")!;
        // Each input gets its own Folder, with Tracks, Routes and Waypoints subfolders in that
        // order.
        Assert.Equal("Tracks,Routes,Waypoints", Names(fileFolder.Elements(Kml + "Folder")));
        var track = All(fileFolder, "Placemark")[0];
        // KML coordinates are longitude first, so lat 47, lon 8, ele 400 becomes "8,47,400".
        // Points without an elevation keep two values, and each trkseg gets its own coordinates
        // element.
        Assert.Equal(["8,47,400 8.1,47.1", "8.2,47.2 8.3,47.3"], All(track, "coordinates").Select(c => c.Value));
        Assert.Equal("8.5,47.5", All(fileFolder, "coordinates").Last().Value);
    }

    [Fact]
    public void KmlAndKmzIntoKmlPrefixIdsAndWriteImagesBesideTheOutput()
    {
        var output = Path.Combine(_dir, "Merged.kml");

        var result = KmlMerger.Merge([Write("walk.kml", StyledKml), WriteKmz("hut.kmz")], output);

        var document = XDocument.Load(output).Root!.Element(Kml + "Document")!;
        // Prefixes follow input position, f1 for the first file and f2 for the second. Both styles
        // end up directly under Document.
        Assert.Equal(["f1_s1", "f2_s1"], document.Elements(Kml + "Style").Select(s => (string)s.Attribute("id")!));
        Assert.Equal("f1_p1", (string?)All(document, "Placemark")[0].Attribute("id"));
        Assert.Equal(["#f1_s1", "#f2_s1"], All(document, "styleUrl").Select(s => s.Value));
        // The href is rewritten relative to the output: the output's base name plus "_files", then
        // the input's f2 folder, then the path the image had inside the KMZ.
        Assert.Equal("Merged_files/f2/images/hut.png", All(document, "href").Single().Value);
        Assert.Equal(Image, File.ReadAllBytes(Path.Combine(_dir, "Merged_files", "f2", "images", "hut.png")));
        // This is the folder name, not a full path.
        Assert.Equal("Merged_files", result.ResourceFolder);
        // One for Bench and one for Hut.
        Assert.Equal(2, result.KmlPlacemarks);
    }

    [Fact]
    public void IntoKmzDocKmlComesFirstAndImagesGoInside()
    {
        var output = Path.Combine(_dir, "Merged.kmz");

        var result = KmlMerger.Merge([WriteKmz("hut.kmz")], output);

        using var archive = ZipFile.OpenRead(output);
        // Inside a KMZ the images go under files/ rather than Merged_files/, and doc.kml must be
        // the first entry.
        Assert.Equal(["doc.kml", "files/f1/images/hut.png"], archive.Entries.Select(e => e.FullName));
        using (var doc = archive.Entries[0].Open())
            Assert.Equal("files/f1/images/hut.png", All(XDocument.Load(doc), "href").Single().Value);
        Assert.Null(result.ResourceFolder);
    }

    [Fact]
    public void JoinTracksMakesOneCombinedTrackAndDropsTheEndMarker()
    {
        var gpx = Write("a.gpx", """
            <gpx xmlns="http://www.topografix.com/GPX/1/1"><trk><trkseg><trkpt lat="47" lon="8"/><trkpt lat="48" lon="8"/></trkseg></trk></gpx>
            """);
        var kml = Write("b.kml", """
            <kml xmlns="http://www.opengis.net/kml/2.2"><Document>
              <Placemark><name>Line</name><LineString><coordinates>8,48 8,49</coordinates></LineString></Placemark>
              <Placemark><name>Finish</name><Point><coordinates>8,49,0</coordinates></Point></Placemark>
              <Placemark><name>Lake</name><Point><coordinates>9,50</coordinates></Point></Placemark>
            </Document></kml>
            """);
        var output = Path.Combine(_dir, "Merged.kml");

        var result = KmlMerger.Merge([gpx, kml], output, joinTracks: true);

        // The parts are the GPX segment and the KML LineString, 2 points each. Only Lake counts as
        // a carried-over placemark, because Line was joined and Finish sits on the end point 8,49.
        Assert.Equal((2, 4, 1), (result.JoinedParts, result.JoinedPoints, result.KmlPlacemarks));
        // Two degrees of latitude at about 111.19 km per degree, checked to one decimal place.
        Assert.Equal(2 * 111.19, result.JoinedKm, 1);
        var document = XDocument.Load(output).Root!.Element(Kml + "Document")!;
        var combined = document.Element(Kml + "Folder")!;
        Assert.Equal("Combined track,Start,End,Combined track", Names(combined.DescendantsAndSelf().Where(e => e.Name.LocalName is "Folder" or "Placemark")));
        // Start 8,47 and End 8,49 come first, then the joined line, which keeps the shared point
        // 8,48 twice.
        Assert.Equal(["8,47", "8,49", "8,47 8,48 8,48 8,49"], All(combined, "coordinates").Select(c => c.Value));
        Assert.Equal("Start,End,Combined track,Lake", Names(All(document, "Placemark")));
    }

    [Fact]
    public void MergeRefusesNoFilesAndNamesAFileItCannotUse()
    {
        var output = Path.Combine(_dir, "Merged.kml");

        Assert.Throws<ArgumentException>(() => KmlMerger.Merge([], output));
        // The message names both the file and the root element it found.
        var wrongRoot = Assert.Throws<InvalidDataException>(() => KmlMerger.Merge([Write("page.kml", "<html/>")], output));
        Assert.Contains("page.kml", wrongRoot.Message);
        Assert.Contains("<html>", wrongRoot.Message);
        var unreadable = Assert.Throws<InvalidDataException>(() => KmlMerger.Merge([Write("broken.gpx", "not xml")], output));
        Assert.Contains("Could not read \"broken.gpx\"", unreadable.Message);
        // None of the failed merges left an output file behind.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void StartTimeIsTheEarliestTimeWhenOrBegin()
    {
        var kml = Write("times.kml", """
            <kml xmlns="http://www.opengis.net/kml/2.2" xmlns:gx="http://www.google.com/kml/ext/2.2"><Document>
              <Placemark><TimeStamp><when>2024-05-01T10:00:00Z</when></TimeStamp></Placemark>
              <Placemark><TimeSpan><begin>2024-05-01T08:30:00+02:00</begin></TimeSpan></Placemark>
              <Placemark><description><time>2024-05-02T00:00:00Z</time></description></Placemark>
            </Document></kml>
            """);

        // Times with offsets are compared in UTC: 08:30 at +02:00 is 06:30 UTC, which is earlier
        // than the 10:00 UTC stamp and the next day's time.
        Assert.Equal(new DateTime(2024, 5, 1, 6, 30, 0, DateTimeKind.Utc), KmlMerger.GetStartTime(kml));
        // StyledKml holds no time elements, so there is no start time.
        Assert.Null(KmlMerger.GetStartTime(Write("none.kml", StyledKml)));
    }
}

/*
 * Merges KML, KMZ and GPX inputs into one KML document, saved either as plain KML with a sibling
 * resource folder or as a KMZ archive. Merge reads each input through SourceFile and gives it its
 * own Folder. KML content goes through CopyElement, which prefixes ids and style references per
 * file (f1_, f2_, ...) so the files cannot clash. GPX tracks, routes and waypoints become
 * generated placemarks. Styles and schemas from every file collect in one shared Context and are
 * placed at the top of the output Document. With track joining on, lines are moved out of their
 * placemarks into one combined track with start and end pins, and empty folders and unused styles
 * are dropped.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace GpsMerger;

public static class KmlMerger
{
    /// <summary>
    /// Style id shared by the waypoints of every GPX file; it carries no per-file prefix, so
    /// Context adds it only once.
    /// </summary>
    private const string WaypointStyleId = "gpx_waypoint";

    public static readonly string[] SupportedExtensions = [".kml", ".kmz", ".gpx"];

    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";
    private static readonly XNamespace Gx = "http://www.google.com/kml/ext/2.2";
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

    /// <summary>
    /// Line colours for GPX tracks and routes, picked by file number modulo the length, so file 12
    /// gets the second entry, (12 - 1) % 10 = 1.
    /// </summary>
    private static readonly string[] Palette =
    [
        "ff0000ff", "ffff7f00", "ff00b400", "ff00a5ff", "ffff00ff",
        "ffffff00", "ff00ffff", "ff7f00ff", "ff7fff7f", "ff0050a0"
    ];

    /// <summary>
    /// Matched by local name only, so the gx:Track and gx:MultiTrack extension elements are found
    /// as Track and MultiTrack.
    /// </summary>
    private static readonly HashSet<string> GeometryNames =
    [
        "Point", "LineString", "LinearRing", "Polygon", "MultiGeometry", "Model", "Track", "MultiTrack"
    ];

    /// <summary>
    /// Element kinds that make a folder worth keeping when HasFeatures and PruneEmptyFolders decide
    /// whether to drop it.
    /// </summary>
    private static readonly HashSet<string> FeatureNames =
    [
        "Placemark", "Folder", "Document", "NetworkLink", "GroundOverlay", "ScreenOverlay", "PhotoOverlay"
    ];

    /// <summary>
    /// Find the earliest time stamp (time, when or begin) in a file
    /// </summary>
    /// <param name="path">path of the file to inspect</param>
    /// <returns>earliest time in UTC, or null if none was found or the file could not be read</returns>
    public static DateTime? GetStartTime(string path)
    {
        // Any failure while reading or parsing yields null rather than an exception, so callers
        // can sort files that have no readable time.
        try
        {
            var root = SourceFile.Read(path).Document.Root;

            if (root == null)
            {
                return null;
            }

            DateTime? earliest = null;

            // Scans every element in the tree regardless of namespace, so GPX time, KML TimeStamp
            // when, gx:Track when and TimeSpan begin all count.
            foreach (var element in root.Descendants())
            {
                var name = element.Name.LocalName;

                if (name is not ("time" or "when" or "begin"))
                {
                    continue;
                }

                // AssumeUniversal makes a stamp without an offset count as UTC; stamps that do not
                // parse are skipped rather than failing the whole file.
                if (!DateTimeOffset.TryParse(element.Value.Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    continue;
                }

                var time = parsed.UtcDateTime;

                if (earliest == null || time < earliest)
                {
                    earliest = time;
                }
            }

            return earliest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// true if the file extension is one that can be merged
    /// </summary>
    /// <param name="path">path of the file</param>
    /// <returns>true if supported</returns>
    public static bool IsSupported(string path)
    {
        return SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Merge the input files into one KML or KMZ file
    /// </summary>
    /// <param name="inputs">paths of the KML, KMZ or GPX files to merge</param>
    /// <param name="outputPath">path of the file to write (.kmz writes a zipped archive)</param>
    /// <param name="joinTracks">join all track lines into one combined track</param>
    /// <param name="progress">optional progress receiver</param>
    /// <returns>summary of what was merged</returns>
    /// <exception cref="ArgumentException">no input files</exception>
    /// <exception cref="InvalidDataException">an input file could not be read or converted</exception>
    public static MergeResult Merge(IReadOnlyList<string> inputs, string outputPath, bool joinTracks = false,
        IProgress<MergeProgress>? progress = null)
    {
        // One progress step per input plus a final step for saving, so the reported values run
        // from 0 to Count + 1.
        var totalSteps = inputs.Count + 1;

        if (inputs.Count == 0)
        {
            throw new ArgumentException("No input files.");
        }

        var asKmz = Path.GetExtension(outputPath).Equals(".kmz", StringComparison.OrdinalIgnoreCase);
        var documentName = Path.GetFileNameWithoutExtension(outputPath);
        // A KMZ stores resources inside the archive under files/, while plain KML writes them to a
        // folder named after the output, next to it.
        var resourceFolder = asKmz ? "files" : documentName + "_files";
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? ".";

        // One Context is shared by all inputs; it gathers styles, schemas, counts and the joined
        // track points across the whole loop.
        var ctx = new Context();
        ctx.Result.Files = inputs.Count;
        ctx.JoinTracks = joinTracks;
        ctx.Result.JoinRequested = joinTracks;

        var folders = new List<XElement>();
        var resources = new List<(string Path, byte[] Data)>();

        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            var fileNumber = i + 1;
            // Per-file prefix for every copied id and local reference, so a style id "red" in the
            // second file becomes "f2_red".
            var prefix = $"f{fileNumber}_";
            var fileName = Path.GetFileName(input);

            progress?.Report(new MergeProgress(i, totalSteps,
                $"Merging file {fileNumber} of {inputs.Count}: {fileName}"));

            SourceFile sourceFile;

            try
            {
                sourceFile = SourceFile.Read(input);
            }
            catch (Exception e)
            {
                throw new InvalidDataException($"Could not read \"{fileName}\":\n{e.Message}", e);
            }

            var folder = new XElement(Kml + "Folder",
                new XElement(Kml + "name", Path.GetFileNameWithoutExtension(input)));
            var resourceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Absolute folder this file's resources would land in; StaysInside checks each
            // resource name against it.
            var resourceBase = Path.GetFullPath(Path.Combine(outputDirectory, resourceFolder, $"f{fileNumber}"));

            foreach (var (name, data) in sourceFile.Resources)
            {
                // Resource names that would resolve outside this file's own folder are skipped,
                // and links to them are left unchanged.
                if (!StaysInside(resourceBase, name))
                {
                    continue;
                }

                // The mapped target is relative to the output file, with forward slashes, and is
                // both the href written into the KML and the archive entry name or relative file
                // path used by Save.
                var target = $"{resourceFolder}/f{fileNumber}/{name}";
                resourceMap[name] = target;
                resources.Add((target, data));
            }

            try
            {
                // Dispatch is by the root's local name only, so any GPX or KML namespace version
                // is accepted.
                var root = sourceFile.Document.Root ?? throw new InvalidDataException("The file is empty.");

                switch (root.Name.LocalName)
                {
                    case "gpx":
                        AddGpx(root, folder, prefix, fileNumber, fileName, ctx);
                        break;
                    case "kml":
                        AddKml(root, folder, prefix, resourceMap, fileName, ctx);
                        break;
                    default:
                        throw new InvalidDataException(
                            $"This is not a KML or GPX file (its root element is <{root.Name.LocalName}>).");
                }
            }
            catch (Exception e)
            {
                // Every conversion failure, including the unknown-root case above, is rethrown
                // with the file name so the caller can tell which input failed.
                throw new InvalidDataException($"Problem converting \"{fileName}\":\n{e.Message}", e);
            }

            if (joinTracks)
            {
                // After joining, a file whose only content was lines can be left with empty
                // folders; those are removed, and the file's folder is left out when nothing
                // remains.
                PruneEmptyFolders(folder);

                if (HasFeatures(folder))
                {
                    folders.Add(folder);
                }
            }
            else
            {
                folders.Add(folder);
            }
        }

        // Built after all inputs are read, so the combined track holds the lines of every file in
        // input order.
        var combined = joinTracks ? BuildCombinedTrack(ctx) : null;
        var styles = ctx.Styles;

        if (joinTracks)
        {
            var content = new List<XElement>(folders);

            if (combined != null)
            {
                content.Add(combined);
            }

            // In join mode, styles whose lines were moved away would be left unreferenced, so only
            // styles reachable from the kept content and the combined track stay; without joining,
            // every collected style is written.
            styles = UsedStyles(ctx.Styles, content);
        }

        // A null combined track is skipped by the XElement constructor, so the Document then holds
        // only name, open, styles, schemas and file folders.
        var document = new XElement(Kml + "Document",
            new XElement(Kml + "name", documentName),
            new XElement(Kml + "open", 1),
            styles,
            ctx.Schemas,
            combined,
            folders);

        // Declares the gx and atom prefixes once at the root, so copied gx:Track and atom elements
        // do not each repeat their own declaration.
        var kml = new XElement(Kml + "kml",
            new XAttribute(XNamespace.Xmlns + "gx", Gx.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "atom", Atom.NamespaceName),
            document);

        var xdoc = new XDocument(new XDeclaration("1.0", "utf-8", null), kml);

        progress?.Report(new MergeProgress(inputs.Count, totalSteps, $"Saving {Path.GetFileName(outputPath)}..."));

        Save(xdoc, outputPath, asKmz, resources);

        progress?.Report(new MergeProgress(totalSteps, totalSteps, "Done."));

        // The resource folder is reported only for plain KML, where it sits beside the output and
        // must travel with it; a KMZ holds its resources inside the archive.
        if (resources.Count > 0 && !asKmz)
        {
            ctx.Result.ResourceFolder = resourceFolder;
        }

        return ctx.Result;
    }

    /// <summary>
    /// Write the document (and its resources) through a temporary file, then replace the output file
    /// </summary>
    private static void Save(XDocument xdoc, string outputPath, bool asKmz, List<(string Path, byte[] Data)> resources)
    {
        // UTF-8 without a byte order mark, matching the utf-8 declaration written in the document.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false)
        };

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath) ?? ".";
        // The document is written to a .tmp file and moved over the output only at the end, so a
        // failure while writing leaves any existing output file untouched.
        var tempPath = fullPath + ".tmp";

        if (asKmz)
        {
            using (var fileStream = File.Create(tempPath))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                // doc.kml is created as the first archive entry, ahead of the resource entries.
                using (var docStream = archive.CreateEntry("doc.kml", CompressionLevel.Optimal).Open())
                using (var writer = XmlWriter.Create(docStream, settings))
                {
                    xdoc.Save(writer);
                }

                foreach (var (name, data) in resources)
                {
                    // Entry names are the relative targets built in Merge, such as
                    // files/f1/images/a.png, so hrefs in doc.kml resolve inside the archive.
                    using var entryStream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                    entryStream.Write(data, 0, data.Length);
                }
            }
        }
        else
        {
            using (var writer = XmlWriter.Create(tempPath, settings))
            {
                xdoc.Save(writer);
            }

            // For plain KML, resources are written straight to their final place next to the
            // output, and only the KML itself goes through the temporary file.
            foreach (var (name, data) in resources)
            {
                var target = Path.Combine(directory, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, data);
            }
        }

        // Overwrites an existing output file.
        File.Move(tempPath, fullPath, true);
    }

    /// <summary>
    /// Copy the content of a KML file into its folder; styles and schemas are collected separately
    /// </summary>
    private static void AddKml(XElement root, XElement folder, string prefix, IDictionary<string, string> resourceMap,
        string source, Context ctx)
    {
        // Only the root's direct children are examined; a root-level Document is unpacked, and any
        // other child is copied into the file's folder as it is.
        foreach (var child in root.Elements())
        {
            var name = child.Name.LocalName;

            if (name == "NetworkLinkControl")
            {
                // Network link control elements apply to a whole document, not to one file's
                // folder, so they are dropped.
                continue;
            }

            if (name == "Document")
            {
                foreach (var item in child.Elements())
                {
                    var itemName = item.Name.LocalName;

                    // The Document's own name is dropped; the file's folder already carries the
                    // input's file name.
                    if (itemName == "name")
                    {
                        continue;
                    }

                    var copy = CopyElement(item, prefix, resourceMap);

                    // Styles and schemas are hoisted to the merged Document, where their prefixed
                    // ids stay reachable from any folder.
                    if (itemName is "Style" or "StyleMap")
                    {
                        ctx.Styles.Add(copy);
                    }
                    else if (itemName == "Schema")
                    {
                        ctx.Schemas.Add(copy);
                    }
                    else
                    {
                        folder.Add(copy);
                    }
                }

                continue;
            }

            folder.Add(CopyElement(child, prefix, resourceMap));
        }

        // Counts every Placemark under the original root, nested folders included; ExtractKmlLines
        // subtracts the ones it removes.
        ctx.Result.KmlPlacemarks += root.Descendants().Count(d => d.Name.LocalName == "Placemark");

        if (ctx.JoinTracks)
        {
            // Runs on the copied folder, so line removal never touches the source document.
            ExtractKmlLines(folder, source, ctx);
        }
    }

    /// <summary>
    /// Move all lines of the folder's placemarks into the combined track, dropping placemarks left without
    /// geometry and point placemarks that only mark the start or end of an extracted line
    /// </summary>
    private static void ExtractKmlLines(XElement folder, string source, Context ctx)
    {
        // Normalised start and end points of every extracted line, used by the second pass to find
        // marker points.
        var endpointKeys = new HashSet<string>(StringComparer.Ordinal);

        // The list is copied first because placemarks are removed while iterating.
        foreach (var placemark in folder.Descendants().Where(d => d.Name.LocalName == "Placemark").ToList())
        {
            var leaves = new List<XElement>();

            // Only direct geometry children of a placemark are considered; FlattenGeometry then
            // descends into MultiGeometry and MultiTrack.
            foreach (var geometry in placemark.Elements().Where(x => GeometryNames.Contains(x.Name.LocalName)))
            {
                FlattenGeometry(geometry, leaves);
            }

            var lines = leaves.Where(g => g.Name.LocalName is "LineString" or "Track").ToList();

            // Placemarks with no line, such as points or polygons, are left untouched here.
            if (lines.Count == 0)
            {
                continue;
            }

            foreach (var line in lines)
            {
                var coordinates = LineCoordinates(line);

                if (coordinates.Count > 0)
                {
                    AddPointKey(endpointKeys, coordinates[0]);
                    AddPointKey(endpointKeys, coordinates[^1]);
                }

                ctx.AddJoinPart(coordinates, source);
                // The line is removed from the placemark after its points are queued, so it
                // appears only in the combined track.
                line.Remove();
            }

            // Document order reversed puts nested containers before their parents, so a
            // MultiGeometry holding only an emptied MultiGeometry is removed too.
            foreach (var multi in placemark.Descendants()
                         .Where(d => d.Name.LocalName is "MultiGeometry" or "MultiTrack")
                         .Reverse()
                         .ToList())
            {
                if (!multi.Elements().Any(x => GeometryNames.Contains(x.Name.LocalName)))
                {
                    multi.Remove();
                }
            }

            // A placemark that still has a point or polygon keeps it; only one left with no
            // geometry at all is dropped and uncounted.
            if (!placemark.Elements().Any(x => GeometryNames.Contains(x.Name.LocalName)))
            {
                placemark.Remove();
                ctx.Result.KmlPlacemarks--;
            }
        }

        if (endpointKeys.Count == 0)
        {
            return;
        }

        // Second pass: a placemark whose only geometry is a single Point exactly on a line's start
        // or end is taken as a marker for that line and removed, even when it never held a line
        // itself.
        foreach (var placemark in folder.Descendants().Where(d => d.Name.LocalName == "Placemark").ToList())
        {
            var geometries = placemark.Elements().Where(x => GeometryNames.Contains(x.Name.LocalName)).ToList();

            if (geometries.Count != 1 || geometries[0].Name.LocalName != "Point")
            {
                continue;
            }

            var text = geometries[0].Elements().FirstOrDefault(x => x.Name.LocalName == "coordinates")?.Value ?? "";
            // Whitespace around commas is collapsed, so " -1.5 , 50.25,10 " becomes
            // "-1.5,50.25,10" with key "-1.500000,50.250000", the same key a line endpoint
            // "-1.5,50.25" produces.
            var key = PointKey(Regex.Replace(text.Trim(), @"\s*,\s*", ","));

            if (key != null && endpointKeys.Contains(key))
            {
                placemark.Remove();
                ctx.Result.KmlPlacemarks--;
            }
        }
    }

    /// <summary>
    /// Tuples whose first two parts are not numbers produce no key and are ignored.
    /// </summary>
    private static void AddPointKey(HashSet<string> set, string tuple)
    {
        var key = PointKey(tuple);

        if (key != null)
        {
            set.Add(key);
        }
    }

    /// <summary>
    /// Longitude and latitude of a coordinate tuple, rounded to six decimals
    /// </summary>
    private static string? PointKey(string tuple)
    {
        // Altitude and any later parts are ignored; tuples with fewer than two numeric parts give
        // null.
        var parts = tuple.Split(',');

        if (parts.Length < 2 || !TryNumber(parts[0], out var longitude) || !TryNumber(parts[1], out var latitude))
        {
            return null;
        }

        // Six decimals make nearby spellings of the same point equal, so 8.1234567 and 8.123457
        // both give 8.123457.
        return longitude.ToString("F6", CultureInfo.InvariantCulture) + "," +
               latitude.ToString("F6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keep only the styles referenced by the content (including styles referenced by used style maps)
    /// </summary>
    private static List<XElement> UsedStyles(List<XElement> styles, IEnumerable<XElement> content)
    {
        // styleUrl values are compared exactly as "#id"; CopyElement has already rewritten
        // references like "doc.kml#x" to "#f1_x", so they match the prefixed ids.
        var used = new HashSet<string>(
            content.SelectMany(c => c.DescendantsAndSelf())
                .Where(e => e.Name.LocalName == "styleUrl")
                .Select(e => e.Value.Trim()),
            StringComparer.Ordinal);

        // Adds the styles named inside each used StyleMap, so the normal and highlight styles of a
        // kept map are kept too.
        foreach (var styleMap in styles.Where(st =>
                     st.Name.LocalName == "StyleMap" && used.Contains("#" + (string?)st.Attribute("id"))))
        {
            foreach (var styleUrl in styleMap.Descendants().Where(d => d.Name.LocalName == "styleUrl"))
            {
                used.Add(styleUrl.Value.Trim());
            }
        }

        // A style without an id gives the key "#" and is kept only if some styleUrl is exactly
        // "#"; schemas are not filtered here.
        return styles.Where(st => used.Contains("#" + (string?)st.Attribute("id"))).ToList();
    }

    /// <summary>
    /// Collects the non-container geometries of g in document order, descending through any depth
    /// of MultiGeometry or MultiTrack.
    /// </summary>
    private static void FlattenGeometry(XElement g, List<XElement> leaves)
    {
        var name = g.Name.LocalName;

        if (name is "MultiGeometry" or "MultiTrack")
        {
            foreach (var child in g.Elements().Where(x => GeometryNames.Contains(x.Name.LocalName)))
            {
                FlattenGeometry(child, leaves);
            }
        }
        else
        {
            leaves.Add(g);
        }
    }

    /// <summary>
    /// Coordinate tuples of a LineString or a gx:Track
    /// </summary>
    private static List<string> LineCoordinates(XElement line)
    {
        var tuples = new List<string>();

        // Whitespace around commas is collapsed before splitting on whitespace, so "1,2,3  4 , 5"
        // yields "1,2,3" and "4,5".
        if (line.Name.LocalName == "LineString")
        {
            var text = line.Elements().FirstOrDefault(x => x.Name.LocalName == "coordinates")?.Value ?? "";

            foreach (var tuple in Regex.Replace(text, @"\s*,\s*", ",")
                         .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (IsValidTuple(tuple))
                {
                    tuples.Add(tuple);
                }
            }
        }
        else
        {
            // A gx:coord holds space-separated "lon lat alt" values, which are joined with commas
            // into the same tuple form as a LineString.
            foreach (var coord in line.Elements().Where(x => x.Name.LocalName == "coord"))
            {
                var tuple = string.Join(",", coord.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

                if (IsValidTuple(tuple))
                {
                    tuples.Add(tuple);
                }
            }
        }

        return tuples;
    }

    /// <summary>
    /// Accepts a tuple when its first two comma-separated parts parse as numbers; extra parts are
    /// not checked.
    /// </summary>
    private static bool IsValidTuple(string tuple)
    {
        var parts = tuple.Split(',');
        return parts.Length >= 2 && TryNumber(parts[0], out _) && TryNumber(parts[1], out _);
    }

    /// <summary>
    /// Build the folder holding the combined track with its start and end pins
    /// </summary>
    /// <returns>the folder, or null if fewer than two points were joined</returns>
    private static XElement? BuildCombinedTrack(Context ctx)
    {
        // A single point cannot form a line, so the result's join fields stay at their defaults
        // and no combined folder or its styles are added.
        if (ctx.Joined.Count < 2)
        {
            return null;
        }

        var lengthKm = LengthKm(ctx.Joined);

        ctx.Result.JoinedParts = ctx.JoinedParts;
        ctx.Result.JoinedPoints = ctx.Joined.Count;
        ctx.Result.JoinedKm = lengthKm;

        // These style ids are unprefixed; every non-empty copied id carries an "f<number>_"
        // prefix, so they cannot clash with copied styles.
        ctx.Styles.Add(LineStyle("combined_track", "ff0000ff", 4));

        // Sources are listed once each, in the order they first contributed points; 0.621371
        // converts kilometres to miles.
        var description = "Joined from " + ctx.JoinedParts + " track part(s), end to start, in this order:\n" +
                          string.Join("\n", ctx.JoinedSources) +
                          "\n\nLength: " + lengthKm.ToString("0.00", CultureInfo.InvariantCulture) +
                          " km (" + (lengthKm * 0.621371).ToString("0.00", CultureInfo.InvariantCulture) +
                          " mi), " + ctx.Joined.Count + " points.";

        var track = new XElement(Kml + "Placemark",
            new XElement(Kml + "name", "Combined track"),
            new XElement(Kml + "description", description),
            new XElement(Kml + "styleUrl", "#combined_track"),
            new XElement(Kml + "LineString",
                new XElement(Kml + "tessellate", 1),
                new XElement(Kml + "altitudeMode", "clampToGround"),
                new XElement(Kml + "coordinates", string.Join(" ", ctx.Joined))));

        ctx.Styles.Add(PinStyle("combined_start", "http://maps.google.com/mapfiles/kml/paddle/grn-circle.png"));
        ctx.Styles.Add(PinStyle("combined_end", "http://maps.google.com/mapfiles/kml/paddle/red-circle.png"));

        // The start pin takes the first joined point and the first listed source; the end pin
        // takes the last joined point and the last listed source.
        var start = EndPoint("Start", "Start of " + ctx.JoinedSources[0], "combined_start", ctx.Joined[0]);
        var end = EndPoint("End", "End of " + ctx.JoinedSources[^1], "combined_end", ctx.Joined[^1]);

        return new XElement(Kml + "Folder",
            new XElement(Kml + "name", "Combined track"),
            new XElement(Kml + "open", 1),
            start,
            end,
            track);
    }

    /// <summary>
    /// Builds a pin placemark at one coordinate tuple, referring to a style that BuildCombinedTrack
    /// also adds.
    /// </summary>
    private static XElement EndPoint(string name, string description, string styleId, string coordinate)
    {
        return new XElement(Kml + "Placemark",
            new XElement(Kml + "name", name),
            new XElement(Kml + "description", description),
            new XElement(Kml + "styleUrl", "#" + styleId),
            new XElement(Kml + "Point",
                new XElement(Kml + "coordinates", coordinate)));
    }

    /// <summary>
    /// The fractional hot spot x 0.5, y 0 anchors the icon at the middle of its bottom edge, so the
    /// pin's tip sits on the point.
    /// </summary>
    private static XElement PinStyle(string id, string iconUrl)
    {
        return new XElement(Kml + "Style",
            new XAttribute("id", id),
            new XElement(Kml + "IconStyle",
                new XElement(Kml + "scale", "1.2"),
                new XElement(Kml + "Icon",
                    new XElement(Kml + "href", iconUrl)),
                new XElement(Kml + "hotSpot",
                    new XAttribute("x", "0.5"),
                    new XAttribute("y", "0"),
                    new XAttribute("xunits", "fraction"),
                    new XAttribute("yunits", "fraction"))));
    }

    /// <summary>
    /// Great-circle length of a line of "longitude,latitude[,altitude]" tuples
    /// </summary>
    /// <returns>length in kilometres</returns>
    private static double LengthKm(List<string> tuples)
    {
        // The haversine formula gives 2R times atan2; the diameter constant equals 2R, so it
        // multiplies atan2 directly.
        const double toRadians = Math.PI / 180d;
        const double earthDiameterKm = 12742.0176;

        var total = 0d;
        var previousLatitude = 0d;
        var previousLongitude = 0d;
        var hasPrevious = false;

        foreach (var tuple in tuples)
        {
            var parts = tuple.Split(',');

            // Tuples whose first two parts do not parse are skipped, and the next valid point is
            // measured from the last valid one.
            if (!TryNumber(parts[0], out var longitude) || !TryNumber(parts[1], out var latitude))
            {
                continue;
            }

            if (hasPrevious)
            {
                var deltaLatitude = (latitude - previousLatitude) * toRadians;
                var deltaLongitude = (longitude - previousLongitude) * toRadians;
                var a = Math.Sin(deltaLatitude / 2d) * Math.Sin(deltaLatitude / 2d) +
                        Math.Cos(previousLatitude * toRadians) * Math.Cos(latitude * toRadians) *
                        Math.Sin(deltaLongitude / 2d) * Math.Sin(deltaLongitude / 2d);
                // Example: two points on the same meridian one degree of latitude apart give about
                // 12742.0176 / 2 × 0.0174533 ≈ 111.19 km.
                total += earthDiameterKm * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1d - a));
            }

            previousLatitude = latitude;
            previousLongitude = longitude;
            hasPrevious = true;
        }

        return total;
    }

    /// <summary>
    /// Looks only at direct children, so a folder holding nothing but empty folders has no
    /// features.
    /// </summary>
    private static bool HasFeatures(XElement container)
    {
        return container.Elements().Any(e => FeatureNames.Contains(e.Name.LocalName));
    }

    /// <summary>
    /// Recurses first so inner folders are pruned before their parent is checked; the container
    /// passed in is never removed itself, and the caller checks it with HasFeatures.
    /// </summary>
    private static void PruneEmptyFolders(XElement container)
    {
        foreach (var folder in container.Elements().Where(e => e.Name.LocalName == "Folder").ToList())
        {
            PruneEmptyFolders(folder);

            if (!HasFeatures(folder))
            {
                folder.Remove();
            }
        }
    }

    /// <summary>
    /// An empty namespace or any versioned KML namespace, matched by prefix, counts as KML and is
    /// moved into KML 2.2 by CopyElement.
    /// </summary>
    private static bool IsKmlNamespace(string ns)
    {
        return ns.Length == 0 ||
               ns.StartsWith("http://www.opengis.net/kml/", StringComparison.OrdinalIgnoreCase) ||
               ns.StartsWith("http://earth.google.com/kml/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deep copy of an element into the KML 2.2 namespace, prefixing ids and style references and
    /// pointing resource links to their new location
    /// </summary>
    private static XElement CopyElement(XElement e, string prefix, IDictionary<string, string> resourceMap)
    {
        // KML elements of any version are renamed into the 2.2 namespace; elements of other
        // namespaces, such as gx or atom, keep their full name.
        var isKml = IsKmlNamespace(e.Name.NamespaceName);
        var copy = new XElement(isKml ? Kml + e.Name.LocalName : e.Name);

        foreach (var attribute in e.Attributes())
        {
            // Source namespace declarations are dropped; when saving, LINQ to XML declares
            // whatever namespaces the copied names still use.
            if (attribute.IsNamespaceDeclaration)
            {
                continue;
            }

            var value = attribute.Value;

            // Non-empty ids on any element are prefixed to match the references rewritten by
            // FixReference, for example "track" in file 2 becomes "f2_track".
            if (attribute.Name == "id" && value.Length > 0)
            {
                value = prefix + value;
            }
            else if (attribute.Name == "schemaUrl")
            {
                value = FixReference(value, prefix);
            }

            copy.SetAttributeValue(attribute.Name, value);
        }

        // styleUrl text is replaced as a whole with the prefixed reference, and any child nodes
        // are not copied.
        if (isKml && e.Name.LocalName == "styleUrl")
        {
            copy.Value = FixReference(e.Value, prefix);
            return copy;
        }

        // Example: "./images/a%20b.png" is normalised to "images/a%20b.png" and, when that is not
        // found, unescaped to "images/a b.png"; a match is replaced by its mapped target such as
        // "files/f1/images/a b.png". Links with no match fall through and are copied unchanged.
        if (isKml && e.Name.LocalName == "href" && resourceMap.Count > 0)
        {
            var path = NormalizePath(e.Value);

            if (resourceMap.TryGetValue(path, out var target) ||
                resourceMap.TryGetValue(SafeUnescape(path), out target))
            {
                copy.Value = target;
                return copy;
            }
        }

        foreach (var node in e.Nodes())
        {
            switch (node)
            {
                // XCData derives from XText, so this case must come first to keep CDATA sections
                // as CDATA; comments and processing instructions match no case and are dropped.
                case XCData cdata:
                    copy.Add(new XCData(cdata.Value));
                    break;
                case XText text:
                    copy.Add(new XText(text.Value));
                    break;
                case XElement child:
                    copy.Add(CopyElement(child, prefix, resourceMap));
                    break;
            }
        }

        return copy;
    }

    /// <summary>
    /// Prefix a local reference ("#id" or "file.kml#id") so it points to the copied element
    /// </summary>
    private static string FixReference(string reference, string prefix)
    {
        var trimmed = reference.Trim();

        // "#x" becomes "#f1_x" for file 1.
        if (trimmed.StartsWith("#", StringComparison.Ordinal))
        {
            return "#" + prefix + trimmed[1..];
        }

        // Matches a bare file name ending in .kml followed by "#id", with no scheme, folder or
        // extra hash, so "doc.kml#x" becomes "#f1_x" while "http:..." or "sub/doc.kml#x" are
        // returned trimmed but unchanged.
        var match = Regex.Match(trimmed, @"^[^:/\\#]+\.kml#(.+)$", RegexOptions.IgnoreCase);

        if (!match.Success)
        {
            return trimmed;
        }

        return "#" + prefix + match.Groups[1].Value;
    }

    /// <summary>
    /// Normalises a resource path for lookup in the resource map; the result of this method is also
    /// what SourceFile-provided names are compared against.
    /// </summary>
    internal static string NormalizePath(string p)
    {
        p = p.Trim().Replace('\\', '/');

        // Repeated leading "./" segments are stripped, so ".\./img/a.png" becomes "img/a.png".
        while (p.StartsWith("./", StringComparison.Ordinal))
        {
            p = p[2..];
        }

        return p;
    }

    /// <summary>
    /// true if the relative path resolves to a location below the base folder
    /// </summary>
    private static bool StaysInside(string baseFolder, string relativePath)
    {
        // An absolute relative path replaces the base in Path.Combine, and ".." segments are
        // resolved by GetFullPath before the check.
        var full = Path.GetFullPath(Path.Combine(baseFolder, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var relative = Path.GetRelativePath(baseFolder, full);

        // Rejects the base itself, its parent, anything above it and, on Windows, paths on another
        // drive, for which GetRelativePath returns a rooted path.
        return relative != "." && relative != ".." && !Path.IsPathRooted(relative) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Percent-decodes a path, returning it unchanged when Uri.UnescapeDataString rejects it.
    /// </summary>
    private static string SafeUnescape(string s)
    {
        try
        {
            return Uri.UnescapeDataString(s);
        }
        catch (UriFormatException)
        {
            return s;
        }
    }

    /// <summary>
    /// Convert the tracks, routes and waypoints of a GPX file into placemarks of its folder
    /// </summary>
    private static void AddGpx(XElement root, XElement folder, string prefix, int fileNumber, string source, Context ctx)
    {
        // Children are matched by local name, so GPX files with either namespace version, or none,
        // are read the same way.
        var tracks = Kids(root, "trk").ToList();
        var routes = Kids(root, "rte").ToList();
        var waypoints = Kids(root, "wpt").ToList();

        if (ctx.JoinTracks)
        {
            // Routes join only when the file has no tracks, since a route is often the plan of the
            // same trip as its track; waypoints are always kept as placemarks.
            if (tracks.Count > 0)
            {
                foreach (var track in tracks)
                {
                    foreach (var segment in Kids(track, "trkseg"))
                    {
                        // Each segment is its own join part, and even a single-point segment is
                        // added, whereas LineString below needs at least two points.
                        ctx.AddJoinPart(Coordinates(Kids(segment, "trkpt")), source);
                    }
                }
            }
            else if (routes.Count > 0)
            {
                foreach (var route in routes)
                {
                    ctx.AddJoinPart(Coordinates(Kids(route, "rtept")), source);
                }
            }

            // Cleared so that no line style, subfolder or placemark is made for lines already
            // moved into the combined track.
            tracks.Clear();
            routes.Clear();
        }

        // Subfolders are used only when more than one kind is present; a file with only waypoints
        // puts its placemarks directly in the file's folder.
        var useSubFolders = new[] { tracks.Count, routes.Count, waypoints.Count }.Count(c => c > 0) > 1;
        var lineStyleId = prefix + "line";

        if (tracks.Count + routes.Count > 0)
        {
            // Each file's tracks and routes share one line style with a colour taken from the
            // palette by file number.
            ctx.Styles.Add(LineStyle(lineStyleId, Palette[(fileNumber - 1) % Palette.Length], 4));
        }

        // The waypoint style id is not prefixed, so it is added only for the first file that has
        // waypoints.
        if (waypoints.Count > 0 && !ctx.WaypointStyleAdded)
        {
            ctx.Styles.Add(WaypointStyle());
            ctx.WaypointStyleAdded = true;
        }

        if (tracks.Count > 0)
        {
            var tracksFolder = SubFolder(folder, "Tracks", useSubFolders);
            var trackNumber = 0;

            foreach (var track in tracks)
            {
                // The fallback number counts skipped tracks too, so names like "Track 3" may
                // appear without a "Track 2".
                trackNumber++;

                // Segments with fewer than two valid points give null from LineString and are
                // dropped by OfType.
                var segments = Kids(track, "trkseg")
                    .Select(seg => LineString(Kids(seg, "trkpt")))
                    .OfType<XElement>()
                    .ToList();

                if (segments.Count == 0)
                {
                    continue;
                }

                // Several segments are kept as separate lines inside one MultiGeometry rather than
                // being joined, so gaps between segments stay visible.
                var geometry = segments.Count == 1 ? segments[0] : new XElement(Kml + "MultiGeometry", segments);
                tracksFolder.Add(Placemark(track, $"Track {trackNumber}", lineStyleId, geometry));
                ctx.Result.Tracks++;
            }
        }

        if (routes.Count > 0)
        {
            var routesFolder = SubFolder(folder, "Routes", useSubFolders);
            var routeNumber = 0;

            foreach (var route in routes)
            {
                routeNumber++;

                var line = LineString(Kids(route, "rtept"));

                if (line != null)
                {
                    routesFolder.Add(Placemark(route, $"Route {routeNumber}", lineStyleId, line));
                    ctx.Result.Routes++;
                }
            }
        }

        if (waypoints.Count > 0)
        {
            var waypointsFolder = SubFolder(folder, "Waypoints", useSubFolders);
            var waypointNumber = 0;

            foreach (var waypoint in waypoints)
            {
                waypointNumber++;

                // Waypoints without parseable lat and lon are skipped but still consume a number.
                var coordinate = Coordinate(waypoint);

                if (coordinate != null)
                {
                    var point = new XElement(Kml + "Point", new XElement(Kml + "coordinates", coordinate));
                    waypointsFolder.Add(Placemark(waypoint, $"Waypoint {waypointNumber}", WaypointStyleId, point));
                    ctx.Result.Waypoints++;
                }
            }
        }
    }

    /// <summary>
    /// Direct children of e with the given local name, in any namespace.
    /// </summary>
    private static IEnumerable<XElement> Kids(XElement e, string localName)
    {
        return e.Elements().Where(x => x.Name.LocalName == localName);
    }

    /// <summary>
    /// First direct child of e with the given local name, in any namespace, or null.
    /// </summary>
    private static XElement? Child(XElement e, string localName)
    {
        return e.Elements().FirstOrDefault(x => x.Name.LocalName == localName);
    }

    /// <summary>
    /// Returns the parent itself when create is false, so callers add placemarks either to a new
    /// named subfolder or straight into the file's folder.
    /// </summary>
    private static XElement SubFolder(XElement parent, string name, bool create)
    {
        if (!create)
        {
            return parent;
        }

        var folder = new XElement(Kml + "Folder", new XElement(Kml + "name", name));
        parent.Add(folder);
        return folder;
    }

    /// <summary>
    /// Invariant culture with float style, so "1.5e3" parses and "1,5" does not; null or blank
    /// input gives false.
    /// </summary>
    private static bool TryNumber(string? s, out double value)
    {
        return double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Up to ten decimals with trailing zeros removed, so 12.5000 becomes "12.5", always with a dot
    /// separator.
    /// </summary>
    private static string Num(double d)
    {
        return d.ToString("0.##########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// KML coordinate tuple (longitude,latitude[,elevation]) of a GPX point
    /// </summary>
    private static string? Coordinate(XElement pt)
    {
        // GPX gives latitude first as attributes, but the tuple is written longitude first as KML
        // requires.
        if (!TryNumber((string?)pt.Attribute("lat"), out var latitude) ||
            !TryNumber((string?)pt.Attribute("lon"), out var longitude))
        {
            return null;
        }

        var coordinate = Num(longitude) + "," + Num(latitude);

        // An elevation that is missing or does not parse is left out, giving a two-part tuple.
        if (TryNumber(Child(pt, "ele")?.Value, out var elevation))
        {
            coordinate += "," + Num(elevation);
        }

        return coordinate;
    }

    /// <summary>
    /// Converts points in order, dropping those without a valid position.
    /// </summary>
    private static List<string> Coordinates(IEnumerable<XElement> points)
    {
        var coordinates = new List<string>();

        foreach (var point in points)
        {
            var coordinate = Coordinate(point);

            if (coordinate != null)
            {
                coordinates.Add(coordinate);
            }
        }

        return coordinates;
    }

    /// <summary>
    /// LineString of the GPX points
    /// </summary>
    /// <returns>the line, or null if it has fewer than two valid points</returns>
    private static XElement? LineString(IEnumerable<XElement> points)
    {
        var coordinates = Coordinates(points);

        if (coordinates.Count < 2)
        {
            return null;
        }

        return new XElement(Kml + "LineString",
            new XElement(Kml + "tessellate", 1),
            new XElement(Kml + "altitudeMode", "clampToGround"),
            new XElement(Kml + "coordinates", string.Join(" ", coordinates)));
    }

    private static XElement Placemark(XElement gpxNode, string fallbackName, string styleId, XElement geometry)
    {
        // A missing or blank name falls back to a numbered name such as "Waypoint 4".
        var name = Child(gpxNode, "name")?.Value.Trim();

        if (string.IsNullOrEmpty(name))
        {
            name = fallbackName;
        }

        var placemark = new XElement(Kml + "Placemark", new XElement(Kml + "name", name));

        // desc and cmt are both kept, trimmed; blank ones are dropped, and identical texts appear
        // only once.
        var descriptions = new[]
            {
                Child(gpxNode, "desc")?.Value.Trim(),
                Child(gpxNode, "cmt")?.Value.Trim()
            }
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct()
            .ToList();

        if (descriptions.Count > 0)
        {
            placemark.Add(new XElement(Kml + "description", string.Join("\n", descriptions)));
        }

        placemark.Add(new XElement(Kml + "styleUrl", "#" + styleId));
        placemark.Add(geometry);

        return placemark;
    }

    /// <summary>
    /// Builds a line style with the given colour and width; its id is what generated placemarks
    /// reference with "#".
    /// </summary>
    private static XElement LineStyle(string id, string color, int width)
    {
        return new XElement(Kml + "Style",
            new XAttribute("id", id),
            new XElement(Kml + "LineStyle",
                new XElement(Kml + "color", color),
                new XElement(Kml + "width", width)));
    }

    /// <summary>
    /// Pushpin icon style shared by all GPX waypoints; its hot spot is given in pixels rather than
    /// fractions.
    /// </summary>
    private static XElement WaypointStyle()
    {
        return new XElement(Kml + "Style",
            new XAttribute("id", WaypointStyleId),
            new XElement(Kml + "IconStyle",
                new XElement(Kml + "scale", "1.1"),
                new XElement(Kml + "Icon",
                    new XElement(Kml + "href", "http://maps.google.com/mapfiles/kml/pushpin/ylw-pushpin.png")),
                new XElement(Kml + "hotSpot",
                    new XAttribute("x", 20),
                    new XAttribute("y", 2),
                    new XAttribute("xunits", "pixels"),
                    new XAttribute("yunits", "pixels"))));
    }

    /// <summary>
    /// State collected while merging
    /// </summary>
    private sealed class Context
    {
        /// <summary>
        /// Styles of every file, in the order added; Merge writes them all, or in join mode only
        /// those still referenced.
        /// </summary>
        public readonly List<XElement> Styles = new ();
        public readonly List<XElement> Schemas = new ();
        public readonly MergeResult Result = new ();
        /// <summary>
        /// Coordinate tuples of every joined line in the order added, concatenated end to start
        /// with no gap handling.
        /// </summary>
        public readonly List<string> Joined = new ();
        /// <summary>
        /// File names that contributed points, each listed once in order of first contribution.
        /// </summary>
        public readonly List<string> JoinedSources = new ();

        /// <summary>
        /// Set once the shared waypoint style is in Styles, so later GPX files do not add it again.
        /// </summary>
        public bool WaypointStyleAdded;
        public bool JoinTracks;
        /// <summary>
        /// Number of non-empty parts added; a file can contribute many parts.
        /// </summary>
        public int JoinedParts;

        /// <summary>
        /// Append a line to the combined track and remember the file it came from
        /// </summary>
        public void AddJoinPart(List<string> coordinates, string source)
        {
            // Empty lines are ignored, so they count neither as a part nor as a source.
            if (coordinates.Count == 0)
            {
                return;
            }

            Joined.AddRange(coordinates);
            JoinedParts++;

            // Deduplicated by file name, so two inputs with the same name appear once in the
            // description.
            if (!JoinedSources.Contains(source))
            {
                JoinedSources.Add(source);
            }
        }
    }
}

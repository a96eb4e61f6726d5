/*
 * Loads a KML document from a plain file or from a zip archive, parsing the XML with DTDs ignored,
 * no resolver, and whitespace and comments dropped. For an archive, an entry named doc.kml wins
 * over the first entry ending in .kml, and the other file entries are copied into memory as
 * resources.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace GpsMerger;

/// <summary>
/// Reads either a plain .KML document or a .KMZ archive (a zip whose primary entry is a .KML
/// document alongside its other entries, kept as resources).
/// </summary>
internal sealed class SourceFile
{
    /// <summary>
    /// A fresh settings object is built for each reader.
    /// </summary>
    private static XmlReaderSettings ReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreWhitespace = true,
        IgnoreComments = true,
    };

    public XDocument Document { get; private set; } = new();
    /// <summary>
    /// Entries keep archive order; the list stays empty for a plain document.
    /// </summary>
    public List<(string RelativePath, byte[] Content)> Resources { get; } = new();

    public static SourceFile Read(string path)
    {
        var source = new SourceFile();

        // Only a .kmz extension, in any letter case, opens an archive; every other path is parsed
        // directly as XML.
        if (Path.GetExtension(path).Equals(".kmz", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = ZipFile.OpenRead(path);
            var kmlEntry = archive.Entries.FirstOrDefault(x =>
                x.FullName.Equals("doc.kml", StringComparison.OrdinalIgnoreCase)) ??
                archive.Entries.FirstOrDefault(x =>
                    x.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)) ??
                throw new InvalidDataException("No .kml document was found inside the KMZ.");

            using (var stream = kmlEntry.Open())
            using (var reader = XmlReader.Create(stream, ReaderSettings()))
                source.Document = XDocument.Load(reader);

            foreach (var entry in archive.Entries)
            {
                // Directory entries end in a slash and hold no content.
                if (ReferenceEquals(entry, kmlEntry) || entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;

                var relativePath = KmlMerger.NormalizePath(entry.FullName);
                // Drops paths that are empty after normalization, rooted, or contain "..", which
                // also rejects names like "a..b.png".
                if (relativePath.Length == 0 || relativePath.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(relativePath)) continue;

                using var stream = entry.Open();
                // The bytes are copied out because the archive is disposed when Read returns.
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                source.Resources.Add((relativePath, buffer.ToArray()));
            }
        }
        else
        {
            using var stream = File.OpenRead(path);
            using var reader = XmlReader.Create(stream, ReaderSettings());
            source.Document = XDocument.Load(reader);
        }

        return source;
    }
}

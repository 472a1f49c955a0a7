using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;

namespace Brimeto.Valnotec.SolreLioToRevit.Domain.Materials;

/// <summary>
/// Reads the material held by a downloaded .skm resource.
///
/// An .skm is a zip archive holding document.xml with the material and, optionally, its
/// texture image.
/// </summary>
public static class SkmMaterialReader
{
    /// <summary>Name used when neither the file nor the element carries one.</summary>
    public const string FallbackName = "3D Warehouse Material";

    /// <summary>
    /// Largest document.xml accepted. A material holds a single small material element, so
    /// anything beyond this is not a material and is refused rather than buffered in full.
    /// </summary>
    public const int MaxDocumentXmlBytes = 4 * 1024 * 1024;

    /// <summary>Largest embedded texture accepted.</summary>
    public const int MaxTextureBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Reads the material from an .skm at <paramref name="skmPath"/>, storing its embedded
    /// texture through <paramref name="textureStore"/>.
    /// </summary>
    /// <param name="downloadName">
    /// The <c>name</c> attribute in the document is what names the material.
    /// <paramref name="downloadName"/> is only the fallback used when that attribute is missing.
    /// </param>
    public static Outcome Read(string skmPath, TextureStore textureStore, string? downloadName = null)
    {
        // Only the listed I/O, zip and XML failures become a Failure outcome; any other exception
        // propagates.
        try
        {
            using var archive = ZipFile.OpenRead(skmPath);

            // The entry name is compared without regard to case, so "Document.XML" is also found.
            ZipArchiveEntry? documentEntry = archive.Entries.FirstOrDefault(entry =>
                string.Equals(entry.FullName, "document.xml", StringComparison.OrdinalIgnoreCase));
            if (documentEntry == null)
            {
                return Outcome.Failure("document.xml is missing");
            }

            XElement? material;
            using (var stream = documentEntry.Open())
            {
                // The document is bounded before parsing, so an oversized entry is refused without
                // being loaded into memory.
                byte[]? documentXml = ReadAtMost(stream, MaxDocumentXmlBytes);
                if (documentXml == null)
                {
                    return Outcome.Failure("document.xml is larger than the supported limit");
                }

                using var bytes = new MemoryStream(documentXml);
                // The first element named "material" at any depth is used, whatever its namespace.
                material = XDocument.Load(bytes).Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "material");
            }
            if (material == null)
            {
                return Outcome.Failure("document.xml holds no material element");
            }

            // A download name takes precedence over the local path when only the file name is
            // needed as a fallback.
            string fileBaseName = Path.GetFileNameWithoutExtension(
                string.IsNullOrWhiteSpace(downloadName) ? skmPath : downloadName!);

            return Outcome.Success(ToMaterial(material, archive, textureStore, fileBaseName));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Xml.XmlException
            or UnauthorizedAccessException)
        {
            // The exception type names the failure without echoing the file's data.
            return Outcome.Failure($"the file could not be read as a material ({ex.GetType().Name})");
        }
    }

    private static Material ToMaterial(
        XElement material, ZipArchive archive, TextureStore textureStore, string fileBaseName)
    {
        // Name order: the sanitized "name" attribute, then the sanitized file base name, then
        // FallbackName, so the result is never blank.
        string name = Utils.SanitizeName(Attr(material, "name") ?? string.Empty);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Utils.SanitizeName(fileBaseName);
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            name = FallbackName;
        }

        // Alpha comes from transparency; absent or unparsable channels read as 255, so a bare
        // element yields opaque white.
        Color color = Color.FromArgb(
            ReadAlpha(material),
            ReadChannel(material, "colorRed"),
            ReadChannel(material, "colorGreen"),
            ReadChannel(material, "colorBlue"));

        (string? channelsPath, string? frameExportPath) = (null, null);
        // Size stays null unless texture bytes were stored, so a material never reports a size
        // without an image.
        TextureSize? size = null;

        XElement? texture = material.Elements()
            .FirstOrDefault(element => element.Name.LocalName == "texture");
        if (texture != null)
        {
            byte[]? textureBytes = ReadTextureBytes(texture, archive);
            if (textureBytes != null)
            {
                (channelsPath, frameExportPath) = textureStore.Store(textureBytes);
                size = ReadSize(texture);
            }
        }

        // Roughness and metalness are zero; the texture size carries the scale.
        return new Material(
            0, name, color, channelsPath, frameExportPath,
            Roughness: 0d, Metalness: 0d, TextureSize: size);
    }

    private static int ReadAlpha(XElement material)
    {
        // Opaque unless useTrans is exactly "1" and trans parses. Example: trans 0.5 gives
        // round(127.5) = 128.
        return Attr(material, "useTrans") != "1" || !TryParse(Attr(material, "trans"), out double trans)
            ? 255
            : Math.Clamp((int)Math.Round(trans * 255.0), 0, 255);
    }

    private static int ReadChannel(XElement material, string attribute)
    {
        // Invariant parsing, so "12" reads the same under every culture; out-of-range values
        // clamp, e.g. 300 gives 255.
        return !int.TryParse(Attr(material, attribute), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? 255
            : Math.Clamp(value, 0, 255);
    }

    private static byte[]? ReadTextureBytes(XElement texture, ZipArchive archive)
    {
        XElement? image = texture.Descendants().FirstOrDefault(element => element.Name.LocalName == "image");
        string? path = image?.Attribute("path")?.Value;
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // The image path is tried under "ref/" first in spirit, but whichever entry comes first in
        // the archive matches.
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(candidate =>
            string.Equals(candidate.FullName, "ref/" + path, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate.FullName, path, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            return null;
        }

        using Stream stream = entry.Open();
        byte[]? bytes = ReadAtMost(stream, MaxTextureBytes);
        // An empty entry is treated like no texture.
        return bytes is { Length: > 0 } ? bytes : null;
    }

    /// <summary>
    /// Reads a stream, returning <c>null</c> once the content exceeds <paramref name="limit"/>
    /// rather than buffering it. The caller maps that to a short structured failure instead of
    /// holding an unbounded stream in memory.
    /// </summary>
    private static byte[]? ReadAtMost(Stream stream, int limit)
    {
        // Reads in 80 KB chunks. The check comes before the write, so the buffer never grows past
        // limit, and content exactly equal to limit is accepted.
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > limit)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// xScale/yScale are the length in inches the image covers at one repeat; the size is
    /// returned in feet.
    /// </summary>
    private static TextureSize? ReadSize(XElement texture)
    {
        // Both scales must parse and be positive. Example: xScale 24 gives 2 feet.
        return TryParse(Attr(texture, "xScale"), out double x) &&
               TryParse(Attr(texture, "yScale"), out double y) &&
               x > 0 && y > 0
            ? new TextureSize(x / 12d, y / 12d)
            : null;
    }

    private static string? Attr(XElement element, string name)
        => element.Attribute(name)?.Value;

    private static bool TryParse(string? text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Exactly one of Material and Problem is set by the factories.
    /// </summary>
    public readonly record struct Outcome(Material? Material, string? Problem)
    {
        public static Outcome Success(Material material) => new(material, null);
        public static Outcome Failure(string problem) => new(null, problem);
    }
}

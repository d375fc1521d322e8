/*
 * Turns version.xml bytes into a four-part Version and accepts only one strict shape: a launcher
 * root without attributes, holding exactly one version element with no attributes or children, and
 * no other non-whitespace text. Validate checks the signed hash before parsing, then compares the
 * version's canonical text with the signed version string.
 */
using System.Xml;
using System.Xml.Linq;

namespace DayZUpdater.Core;

public static class GameVersionXml
{
    public const string InstallPath = "dayz/version.xml";

    public static Version Parse(byte[] bytes)
    {
        // The real DayZ version file is only a few bytes. This bound prevents
        // untrusted XML from being buffered merely to extract one number.
        if (bytes.Length > 16_384 || bytes.Length == 0)
            throw new InvalidDataException("Invalid version.xml length.");
        try
        {
            using var input = new MemoryStream(bytes, writable: false);
            // DTDs are refused and no resolver is set, so no entity is expanded or fetched; the
            // character cap matches the byte bound above.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 16_384
            };
            using var reader = XmlReader.Create(input, settings);
            var root = XDocument.Load(reader).Root;
            var children = root?.Elements().ToArray();
            // Whitespace such as indentation may sit around the version element; any other loose
            // text rejects the file.
            bool textOutsideVersion = root?.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value)) == true;
            // XName equality also compares namespaces; local-name checks would
            // accept `<wrong:version xmlns:wrong="..."/>` as authenticated.
            if (root?.Name != "launcher" || root.HasAttributes || children is null || children.Length != 1 ||
                textOutsideVersion ||
                children[0].Name != "version" || children[0].HasAttributes || children[0].HasElements)
                throw new InvalidDataException("version.xml must contain launcher/version.");
            var parts = children[0].Value.Trim().Split('.');
            // Requiring the parsed value to format back to the identical trimmed text admits only
            // canonical spellings, and "1.27.0" fails because it has three parts.
            if (parts.Length != 4 || UpdaterRelease.NumericVersion(children[0].Value.Trim()).ToString(4) != children[0].Value.Trim())
                throw new InvalidDataException("Expected a four-component game version.");
            return UpdaterRelease.NumericVersion(children[0].Value.Trim());
        }
        catch (XmlException ex)
        {
            // Wrapping the error as InvalidDataException lets callers such as ReadInstalledVersion
            // treat bad XML like any other malformed file.
            throw new InvalidDataException("Invalid game version XML.", ex);
        }
    }

    public static void Validate(byte[] bytes, string version, string hash)
    {
        VerifiedMetadata.RequireHash(bytes, hash);
        if (Parse(bytes).ToString(4) != version)
            throw new InvalidDataException("version.xml differs from signed GameVersion.");
    }
}

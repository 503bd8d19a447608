/*
 * Produces a complete XMP packet string from a PdfInfoDict. It keeps the existing packet's
 * x:xmpmeta element, wraps a bare rdf:RDF in a new one, or builds an empty skeleton when the input
 * is blank or not well-formed XML. For nine Info fields it deletes every existing copy of the
 * mapped property and then adds a new one under the first rdf:Description, but only when the value
 * is not blank. Title and Subject become rdf:Alt language alternatives, Author a one-item rdf:Seq,
 * and the rest simple elements. The result is wrapped in xpacket processing instructions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Services;

/// <summary>
/// Maintains the PDF XMP metadata packet when metadata is edited. The existing packet is kept
/// and each mapped XMP property is replaced by its Document Info counterpart, or removed when
/// that value is empty.
/// </summary>
public static class XmpMetadataWriter
{
    private const string PacketHeader = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>";
    private const string PacketTrailer = "<?xpacket end=\"w\"?>";

    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Pdf = "http://ns.adobe.com/pdf/1.3/";

    /// <summary>Builds an XMP packet XML string from the edited metadata.</summary>
    public static string Build(string? existingXmp, PdfInfoDict info)
    {
        var xmpmeta = LoadOrCreate(existingXmp);
        // The null-forgiving operator holds because every branch of LoadOrCreate returns an
        // xmpmeta that has an rdf:RDF child.
        var rdf = xmpmeta.Element(Rdf + "RDF")!;
        var desc = GetOrCreateDescription(rdf);

        SetAlt(rdf, desc, Dc + "title", info.Title);
        SetAlt(rdf, desc, Dc + "description", info.Subject);
        SetSeq(rdf, desc, Dc + "creator", info.Author);

        SetSimple(rdf, desc, Pdf + "Keywords", info.Keywords);
        SetSimple(rdf, desc, Pdf + "Producer", info.Producer);
        SetSimple(rdf, desc, Xmp + "CreatorTool", info.Creator);
        SetSimple(rdf, desc, Xmp + "CreateDate", FormatDate(info.CreationDate));
        SetSimple(rdf, desc, Xmp + "ModifyDate", FormatDate(info.ModificationDate));

        // Drops a Description left with no properties and only xmlns or rdf:about attributes, for
        // example a newly created one when every field was blank.
        if (!desc.HasElements && desc.Attributes().All(a => a.IsNamespaceDeclaration || a.Name == Rdf + "about"))
            desc.Remove();

        var sb = new StringBuilder();
        sb.Append(PacketHeader).Append('\n');
        sb.Append(xmpmeta);
        sb.Append('\n').Append(PacketTrailer);
        return sb.ToString();
    }

    private static string? FormatDate(DateTime? value)
    {
        if (value == null) return null;
        // Yields an ISO 8601 timestamp with a "+hh:mm" style offset. The literal T is quoted so it
        // is not read as a format specifier.
        return value.Value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    private static XElement LoadOrCreate(string? existingXmp)
    {
        if (!string.IsNullOrWhiteSpace(existingXmp))
        {
            try
            {
                var root = XDocument.Parse(existingXmp!, LoadOptions.None).Root;
                // The root may be xmpmeta itself or a wrapper element containing it.
                var meta = root?.Name == X + "xmpmeta" ? root : root?.Descendants(X + "xmpmeta").FirstOrDefault();
                if (meta?.Element(Rdf + "RDF") != null)
                    return new XElement(meta); // deep copy preserving namespaces/structure
                // Handles input whose root is rdf:RDF, or where RDF appears without an xmpmeta
                // parent.
                var rdf = root?.Name == Rdf + "RDF" ? root : root?.Descendants(Rdf + "RDF").FirstOrDefault();
                if (rdf != null)
                    return new XElement(X + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName), new XElement(rdf));
            }
            catch (XmlException)
            {
                // Fall through to a fresh packet.
            }
        }
        return new XElement(X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
            new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName)));
    }

    private static XElement GetOrCreateDescription(XElement rdf)
    {
        var existing = rdf.Elements(Rdf + "Description").FirstOrDefault();
        if (existing != null) return existing;
        // An empty rdf:about is the attribute form used when a new Description is created.
        var desc = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", string.Empty));
        rdf.Add(desc);
        return desc;
    }

    private static void ClearExisting(XElement rdf, XName name)
    {
        // Searches the whole RDF, including other Description elements, so no stale duplicate of
        // the property remains next to the new one.
        foreach (var e in rdf.Descendants(name).ToList()) e.Remove();
        foreach (var d in rdf.Elements(Rdf + "Description"))
            d.Attribute(name)?.Remove();
    }

    private static void SetSimple(XElement rdf, XElement desc, XName name, string? value)
    {
        ClearExisting(rdf, name);
        // A blank value leaves the property removed; this is how clearing a field in the editor
        // reaches the packet.
        if (string.IsNullOrWhiteSpace(value)) return;
        EnsurePrefix(desc, name);
        desc.Add(new XElement(name, value));
    }

    private static void SetAlt(XElement rdf, XElement desc, XName name, string? value)
    {
        ClearExisting(rdf, name);
        if (string.IsNullOrWhiteSpace(value)) return;
        EnsurePrefix(desc, name);
        // x-default marks the language-neutral entry of the alternative array.
        var alt = new XElement(Rdf + "Alt",
            new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), value));
        desc.Add(new XElement(name, alt));
    }

    private static void SetSeq(XElement rdf, XElement desc, XName name, string? value)
    {
        ClearExisting(rdf, name);
        if (string.IsNullOrWhiteSpace(value)) return;
        EnsurePrefix(desc, name);
        var seq = new XElement(Rdf + "Seq", new XElement(Rdf + "li", value));
        desc.Add(new XElement(name, seq));
    }

    private static void EnsurePrefix(XElement desc, XName name)
    {
        var ns = name.Namespace;
        if (ns == XNamespace.None) return;
        // Only the dc, xmp and pdf namespaces get fixed prefixes; any other namespace is left for
        // LINQ to XML to prefix as it chooses.
        var prefix = ns == Dc ? "dc" : ns == Xmp ? "xmp" : ns == Pdf ? "pdf" : null;
        if (prefix == null) return;
        if (desc.Attribute(XNamespace.Xmlns + prefix) == null)
            desc.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
    }
}

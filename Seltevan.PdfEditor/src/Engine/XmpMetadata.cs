/*
 * Builds XMP metadata packets as UTF-8 bytes from optional document fields and a PDF/A level, and
 * reads the PDF/A part and conformance back out of an existing packet. GeneratePdfAXmp writes four
 * rdf:Description blocks in a fixed order: Dublin Core, xmp, pdf, then pdfaid. Every caller string
 * goes through EscapeXml, and the pdfaid values come from GetPdfAIdentifiers. ParsePdfAConformance
 * uses plain substring search through ExtractElementValue rather than an XML parser. The class
 * holds no state, so the two entry points can be called independently and in any order.
 */
using System;
using System.Globalization;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Helper class for generating and parsing XMP (Extensible Metadata Platform)
/// metadata packets conforming to PDF/A standards.
///
/// XMP packets for PDF/A must contain:
///   <list type="bullet">
///     <item><description>dc:title — document title (language-alternative)</description></item>
///     <item><description>dc:creator — list of authors</description></item>
///     <item><description>dc:description — document subject</description></item>
///     <item><description>xmp:CreatorTool — the application that created the document</description></item>
///     <item><description>xmp:CreateDate, xmp:ModifyDate — ISO 8601 timestamps</description></item>
///     <item><description>pdf:Producer — the PDF creator name</description></item>
///     <item><description>pdfaid:part, pdfaid:conformance — PDF/A identification</description></item>
///   </list>
/// </summary>
internal static class XmpMetadata
{
    /// <summary>
    /// Write a complete XMP packet conforming to PDF/A standards.
    /// </summary>
    internal static byte[] GeneratePdfAXmp(string? title, string? author, string? subject,
        string? creator, string? keywords, PdfALevel level)
    {
        // Part and conformance come only from this fixed mapping, never from caller text, which is
        // why they are written later without escaping.
        GetPdfAIdentifiers(level, out string part, out string conformance);

        // One timestamp is taken from UtcNow, with a literal +00:00 offset to match, and reused
        // for both CreateDate and ModifyDate so the two are always equal.
        string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        // The begin attribute carries U+FEFF, which becomes a three-byte UTF-8 sequence when the
        // builder is encoded at the end.
        sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
        sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n");
        sb.Append("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");

        // dc namespace.
        sb.Append("<rdf:Description rdf:about=\"\"\n");
        // The Dublin Core block is always written, even when every dc field is null or empty,
        // leaving an empty description.
        sb.Append("  xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n");

        // dc:title
        if (!string.IsNullOrEmpty(title))
        {
            // Title is wrapped in an rdf:Alt with the x-default language tag; a null or empty
            // title omits the element entirely.
            sb.Append("  <dc:title>\n");
            sb.Append("    <rdf:Alt>\n");
            sb.Append("      <rdf:li xml:lang=\"x-default\">").Append(EscapeXml(title)).Append("</rdf:li>\n");
            sb.Append("    </rdf:Alt>\n");
            sb.Append("  </dc:title>\n");
        }

        // dc:creator
        if (!string.IsNullOrEmpty(author))
        {
            // The author string becomes a single Seq entry without splitting, so "A, B" stays one
            // creator.
            sb.Append("  <dc:creator>\n");
            sb.Append("    <rdf:Seq>\n");
            sb.Append("      <rdf:li>").Append(EscapeXml(author)).Append("</rdf:li>\n");
            sb.Append("    </rdf:Seq>\n");
            sb.Append("  </dc:creator>\n");
        }

        // dc:description
        if (!string.IsNullOrEmpty(subject))
        {
            sb.Append("  <dc:description>\n");
            sb.Append("    <rdf:Alt>\n");
            sb.Append("      <rdf:li xml:lang=\"x-default\">").Append(EscapeXml(subject)).Append("</rdf:li>\n");
            sb.Append("    </rdf:Alt>\n");
            sb.Append("  </dc:description>\n");
        }

        // dc:subject (keywords)
        if (!string.IsNullOrEmpty(keywords))
        {
            sb.Append("  <dc:subject>\n");
            sb.Append("    <rdf:Bag>\n");
            // Keywords split on both comma and semicolon; for "a; ,b" the parts are "a", " ", "b",
            // and the blank one is dropped by the trim check below. If all parts are blank, an
            // empty Bag is still written.
            string[] parts = keywords.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string keyword in parts)
            {
                string t = keyword.Trim();
                if (t.Length > 0)
                {
                    sb.Append("      <rdf:li>").Append(EscapeXml(t)).Append("</rdf:li>\n");
                }
            }
            sb.Append("    </rdf:Bag>\n");
            sb.Append("  </dc:subject>\n");
        }

        sb.Append("</rdf:Description>\n");

        // xmp namespace.
        sb.Append("<rdf:Description rdf:about=\"\"\n");
        sb.Append("  xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">\n");
        if (!string.IsNullOrEmpty(creator))
        {
            // The creator argument feeds CreatorTool only, not dc:creator.
            sb.Append("  <xmp:CreatorTool>").Append(EscapeXml(creator)).Append("</xmp:CreatorTool>\n");
        }
        sb.Append("  <xmp:CreateDate>").Append(now).Append("</xmp:CreateDate>\n");
        sb.Append("  <xmp:ModifyDate>").Append(now).Append("</xmp:ModifyDate>\n");
        sb.Append("</rdf:Description>\n");

        // pdf namespace.
        sb.Append("<rdf:Description rdf:about=\"\"\n");
        sb.Append("  xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n");
        // Producer is a fixed literal and does not depend on any argument.
        sb.Append("  <pdf:Producer>Seltevan.PdfEditor</pdf:Producer>\n");
        if (!string.IsNullOrEmpty(keywords))
        {
            // Unlike dc:subject, this keeps the caller's unsplit keyword string, escaped as a
            // whole.
            sb.Append("  <pdf:Keywords>").Append(EscapeXml(keywords)).Append("</pdf:Keywords>\n");
        }
        sb.Append("</rdf:Description>\n");

        // pdfaid namespace.
        sb.Append("<rdf:Description rdf:about=\"\"\n");
        sb.Append("  xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n");
        sb.Append("  <pdfaid:part>").Append(part).Append("</pdfaid:part>\n");
        sb.Append("  <pdfaid:conformance>").Append(conformance).Append("</pdfaid:conformance>\n");
        sb.Append("</rdf:Description>\n");

        sb.Append("</rdf:RDF>\n");
        sb.Append("</x:xmpmeta>\n");

        // Padding — XMP packets should include trailing whitespace padding to facilitate in-place editing.
        for (int i = 0; i < 20; i++)
        {
            // Twenty lines of spaces follow the closing tag, giving room to grow the packet in
            // place.
            sb.Append("                                                                                \n");
        }

        // end="w" marks the packet as writable, matching the padding above.
        sb.Append("<?xpacket end=\"w\"?>");

        // Encoding.UTF8.GetBytes adds no preamble, so the only byte-order mark is the one inside
        // the begin attribute.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Check if an XMP packet declares PDF/A conformance.
    /// </summary>
    internal static (bool isPdfA, string? part, string? conformance) ParsePdfAConformance(byte[]? xmpData)
    {
        // Null or empty input returns not-PDF/A with both values null.
        if (xmpData is null || xmpData.Length == 0) return (false, null, null);

        string xml = Encoding.UTF8.GetString(xmpData);

        // Simple targeted extraction for pdfaid:part and pdfaid:conformance.
        string? part = ExtractElementValue(xml, "pdfaid:part");
        // Only element form is recognised; a packet storing these as attributes yields null for
        // both values.
        string? conformance = ExtractElementValue(xml, "pdfaid:conformance");

        // Both values must be found to report PDF/A; if only one is found, the result is false but
        // that value is still returned.
        if (part is not null && conformance is not null)
        {
            return (true, part, conformance);
        }

        return (false, part, conformance);
    }

    /// <summary>
    /// Takes the first occurrence of the opening tag and the next matching closing tag; for
    /// "&lt;pdfaid:part&gt;2&lt;/pdfaid:part&gt;" it returns "2".
    /// </summary>
    private static string? ExtractElementValue(string xml, string elementName)
    {
        string startTagPart = "<" + elementName;
        int startTagIdx = xml.IndexOf(startTagPart, StringComparison.Ordinal);
        if (startTagIdx < 0) return null;

        // The '>' search starts after the name, so attributes on the opening tag are skipped over.
        int startTagEndIdx = xml.IndexOf('>', startTagIdx + startTagPart.Length);
        if (startTagEndIdx < 0) return null;

        // Check if self-closing.
        if (xml[startTagEndIdx - 1] == '/') return null;

        string endTag = "</" + elementName + ">";
        int endTagIdx = xml.IndexOf(endTag, startTagEndIdx + 1, StringComparison.Ordinal);
        if (endTagIdx < 0) return null;

        // Content is trimmed, so "\n 2 \n" gives "2"; whitespace-only content returns null. Entity
        // references are not decoded.
        string content = xml.Substring(startTagEndIdx + 1, endTagIdx - startTagEndIdx - 1).Trim();
        return content.Length > 0 ? content : null;
    }

    // --- Helpers ---

    private static void GetPdfAIdentifiers(PdfALevel level, out string part, out string conformance)
    {
        if (level == PdfALevel.PdfA1b)
        {
            part = "1";
            conformance = "B";
        }
        else if (level == PdfALevel.PdfA2b)
        {
            part = "2";
            conformance = "B";
        }
        else if (level == PdfALevel.PdfA2u)
        {
            part = "2";
            conformance = "U";
        }
        else if (level == PdfALevel.PdfA3u)
        {
            part = "3";
            conformance = "U";
        }
        else
        {
            // PdfA3b and any unlisted enum value both land here and map to part 3, conformance B.
            part = "3";
            conformance = "B";
        }
    }

    /// <summary>
    /// Null input gives an empty string; only the five XML special characters are replaced, and
    /// every other character passes through unchanged.
    /// </summary>
    private static string EscapeXml(string? text)
    {
        if (text is null) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '&': sb.Append("&amp;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&apos;"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}

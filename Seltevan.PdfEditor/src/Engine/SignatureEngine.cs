/*
 * Produces and checks detached PKCS#7 signatures inside PDF files. Signing appends an incremental
 * update to the loaded bytes, locates the zero-filled /Contents and /ByteRange placeholders in
 * that output, writes the real byte ranges, signs every byte outside /Contents with SHA-256 and
 * writes the signature as hex into the placeholder. Both placeholders are overwritten in place, so
 * file length and recorded xref offsets never move. Verification finds signature dictionaries
 * through AcroForm fields and page annotations, rebuilds the signed bytes from /ByteRange, and
 * checks the CMS signature, the certificate chain, coverage of the whole file and any timestamp
 * token.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Engine for creating and verifying PKCS#7 digital signatures in PDF documents.
/// Uses incremental updates and SHA-256 hashing.
/// </summary>
internal static class SignatureEngine
{
    /// <summary>Default byte size of PKCS#7 placeholder.</summary>
    private const int SignaturePlaceholderBytes = 8192;
    /// <summary>Hex char size of PKCS#7 placeholder (SignaturePlaceholderBytes * 2).</summary>
    private const int SignaturePlaceholderHexChars = SignaturePlaceholderBytes * 2;
    /// <summary>RFC 3161 timestamp token OID (id-aa-timeStampToken).</summary>
    private const string TsaTimestampOid = "1.2.840.113549.1.9.16.2.14";

    /// <summary>
    /// Signs a PDF document using the certificate from <paramref name="signParams"/>.
    /// </summary>
    public static byte[] Sign(byte[] pdfData, SignatureParams signParams)
    {
        // Both checks run before the PDF is parsed, so a missing or key-less certificate fails at
        // once; the private key is what SignedCms.ComputeSignature needs later.
        if (signParams.Certificate is null)
            throw new ArgumentNullException(nameof(SignatureParams.Certificate));

        if (!signParams.Certificate.HasPrivateKey)
            throw new ArgumentException("The certificate must include a private key for signing.", nameof(SignatureParams.Certificate));

        // The steps below must keep their order. The ByteRange text lies inside the first signed
        // range, so it is patched before the data to sign is extracted. Both patches overwrite
        // fixed-width placeholders, so the offsets recorded by BuildIncrementalWithSignature stay
        // correct.
        var doc = PdfDocument.Load(pdfData);
        if (doc.IsEncrypted)
            throw new NotSupportedException(
                "Encrypted PDF files are not supported. Remove the password protection and try again.");

        // Build the incremental update with the signature placeholder
        byte[] signedPdf = BuildIncrementalWithSignature(doc, signParams);

        // Find byte ranges for signing
        var byteInfo = FindPlaceholderAndComputeByteRanges(signedPdf);

        // Patch ByteRange values
        byte[] pdfWithByteRange = PatchByteRange(signedPdf, byteInfo);

        // Extract data to be signed directly from the patched document
        // (The /Contents hex placeholder lies between the two ranges, so it's excluded.)
        byte[] dataToSign = ExtractByteRangeContent(
            pdfWithByteRange, byteInfo.Offset1, byteInfo.Length1, byteInfo.Offset2, byteInfo.Length2);

        // Generate PKCS#7 signature
        byte[] pkcs7 = CreatePkcs7Signature(dataToSign, signParams.Certificate);

        // Fill the /Contents placeholder with the actual signature
        return FillSignaturePlaceholder(pdfWithByteRange, byteInfo, pkcs7);
    }

    /// <summary>
    /// Extracts and concatenates the two byte-range segments that make up what was signed.
    /// </summary>
    private static byte[] ExtractByteRangeContent(byte[] pdfData, long offset1, long length1, long offset2, long length2)
    {
        // Each range is checked on its own against the buffer; a negative offset, a non-positive
        // length or a range running past the end adds nothing instead of throwing. Example: a
        // 1000-byte file with ranges 0/100 and 300/700 yields 800 bytes, while with 300/800 the
        // second range overruns and only the first 100 bytes come back.
        long validLength1 = offset1 >= 0 && length1 > 0 && offset1 + length1 <= pdfData.Length ? length1 : 0;
        long validLength2 = offset2 >= 0 && length2 > 0 && offset2 + length2 <= pdfData.Length ? length2 : 0;
        
        // The result is the first range followed directly by the second, which is the byte
        // sequence the detached signature covers; the int casts rely on the checks above keeping
        // both ranges inside the array.
        byte[] result = new byte[validLength1 + validLength2];
        if (validLength1 > 0)
            Buffer.BlockCopy(pdfData, (int)offset1, result, 0, (int)validLength1);
        if (validLength2 > 0)
            Buffer.BlockCopy(pdfData, (int)offset2, result, (int)validLength1, (int)validLength2);
        return result;
    }

    /// <summary>
    /// Verifies the first PKCS#7 signature found in the PDF document.
    /// Returns full certificate metadata and timestamp information.
    /// </summary>
    public static SignatureVerificationResult Verify(byte[] pdfData)
    {
        var result = new SignatureVerificationResult();

        var doc = PdfDocument.Load(pdfData);

        // Only the first signature found is examined, AcroForm fields before page annotations;
        // VerifyAllSignatures handles documents with several.
        var sigDict = FindFirstSignatureDictionary(doc);
        if (sigDict is null)
        {
            result.IsSigned = false;
            result.ValidationMessage = "No digital signature found in the document.";
            return result;
        }

        // Signer name, reason, location, contact and date are read before any structural check, so
        // they are reported even when the signature later proves malformed.
        result.IsSigned = true;

        // Extract signer info
        ExtractSignerInfo(sigDict, doc, result);

        // Get the ByteRange
        var byteRangeObj = doc.ResolveIfRef(sigDict.Get("ByteRange")) as PdfArray;
        var contentsObj = sigDict.Get("Contents");

        // ByteRange must resolve, possibly through a reference, to a four-element array and
        // Contents must exist; otherwise the result is marked malformed and no cryptography runs.
        if (byteRangeObj is null || byteRangeObj.Count != 4 || contentsObj is null)
        {
            result.IsValid = false;
            result.ValidationMessage = "Signature dictionary is malformed (missing ByteRange or Contents).";
            return result;
        }

        // GetLong turns a missing or non-numeric element into 0, so such a ByteRange still reaches
        // the checks below with zero values.
        long off1 = GetLong(byteRangeObj[0]);
        long len1 = GetLong(byteRangeObj[1]);
        long off2 = GetLong(byteRangeObj[2]);
        long len2 = GetLong(byteRangeObj[3]);

        // The first range must begin at byte 0; otherwise the leading bytes of the file would lie
        // outside what the signature covers.
        if (off1 != 0)
        {
            result.IsValid = false;
            result.ValidationMessage = "Signature byte range does not start at the beginning of the document.";
            return result;
        }

        // Extract the hex string bytes from /Contents
        byte[] signatureBytes;
        // Hex and literal strings are both read through GetBytes, and any other object type in
        // /Contents is rejected. For signatures made by Sign, the bytes end with zero padding from
        // unused placeholder space, which VerifyPkcs7Signature strips.
        if (contentsObj is PdfStr contentStr && contentStr.IsHex)
        {
            signatureBytes = contentStr.GetBytes();
        }
        else if (contentsObj is PdfStr contentStr2 && !contentStr2.IsHex)
        {
            signatureBytes = contentStr2.GetBytes();
        }
        else
        {
            result.IsValid = false;
            result.ValidationMessage = "Cannot extract signature data from /Contents.";
            return result;
        }

        // Extract signed data from the original document
        byte[] dataToVerify = ExtractByteRangeContent(pdfData, off1, len1, off2, len2);

        // Verify PKCS#7
        VerifyPkcs7Signature(signatureBytes, dataToVerify, result);

        // Bytes after the signed range were added after signing and are not covered by it.
        if (off2 + len2 != pdfData.Length)
        {
            // This runs after the PKCS#7 check and overrides it: a cryptographically valid
            // signature still ends up invalid when bytes follow the second range, and the earlier
            // message is kept after the prefix. Example: ranges 0/500 and 600/400 end at byte
            // 1000, so a 1200-byte file fails here.
            result.IsValid = false;
            result.ValidationMessage = "Signature byte range does not cover the whole document; it was changed after signing. " + result.ValidationMessage;
        }

        return result;
    }

    /// <summary>
    /// Builds an incremental PDF update that contains:
    /// 1. Signature dictionary with /Contents placeholder (zeros)
    /// 2. Widget annotation linking to AcroForm
    /// 3. AcroForm update with the new field reference
    /// 4. Page update with the new annotation in /Annots
    /// 5. Xref entries and trailer
    /// </summary>
    private static byte[] BuildIncrementalWithSignature(PdfDocument doc, SignatureParams signParams)
    {
        // The output is the original bytes followed by new objects. Each object's offset is taken
        // from ms.Position just before it is written, and WriteAscii emits one byte per character,
        // so these positions are exact file offsets for the xref.
        using var ms = new MemoryStream();

        // Append the full original PDF content
        ms.Write(doc.RawData, 0, doc.RawData.Length);

        // Ensure we're at a clean start of line
        if (doc.RawData.Length > 0 && doc.RawData[doc.RawData.Length - 1] != (byte)'\n')
            WriteAscii(ms, "\n");

        // Collects object number, generation and offset for each object written in this update;
        // the xref writers turn the list into subsections.
        var newEntries = new List<(int ObjNum, int GenNum, long Offset)>();
        int nextObjNum = 0;
        // New objects are numbered after the largest key in the existing xref table. Example: a
        // highest existing object of 41 gives signature 42 and widget 43, and for a visible
        // signature appearance 44 and font 45; a new AcroForm takes the next number after those.
        foreach (var kvp in doc.XrefTable)
        {
            if (kvp.Key > nextObjNum)
                nextObjNum = kvp.Key;
        }
        nextObjNum++; // Start after the max existing object

        // ---- 1. Signature dictionary ----
        int sigObjNum = nextObjNum++;
        int widgetObjNum = nextObjNum++;
        // Appearance and font numbers are reserved only for visible signatures; 0 marks them
        // unused, and they are not written in that case.
        int appearanceObjNum = signParams.Visible ? nextObjNum++ : 0;
        int fontObjNum = signParams.Visible ? nextObjNum++ : 0;

        // Build metadata string
        string signDate = FormatPdfDate(DateTime.UtcNow);
        // /Name falls back from the explicit name to the certificate's simple name and then to a
        // fixed text.
        string signerName = signParams.SignerName 
            ?? signParams.Certificate.GetNameInfo(X509NameType.SimpleName, false) 
            ?? "Unknown Signer";

        long sigObjOffset = ms.Position;
        newEntries.Add((sigObjNum, 0, sigObjOffset));

        var sigDictContent = new StringBuilder()
            .Append($"{sigObjNum} 0 obj\n")
            .Append("<<\n")
            .Append("/Type /Sig\n")
            .Append("/Filter /Adobe.PPKLite\n")
            .Append("/SubFilter /adbe.pkcs7.detached\n")
            .Append("/ByteRange ");

        // ByteRange placeholder - 10 zeroes each, separated by spaces + brackets
        var byteRangePlaceholder = "[0000000000 0000000000 0000000000 0000000000]";
        // The placeholder is 45 characters: four 10-digit fields, three spaces and two brackets.
        // PatchByteRange must fit the real values into exactly this width, so each value is
        // limited to ten digits.
        sigDictContent.Append(byteRangePlaceholder);
        sigDictContent.Append('\n');

        // The signature dictionary is written in three pieces: the header up to '/Contents <', a
        // run of zero hex digits, then the rest. FindPlaceholderAndComputeByteRanges looks for
        // exactly '/Contents <', 16384 '0' characters and a '>', so nothing may be inserted
        // between them.
        sigDictContent.Append("/Contents <");
        WriteAscii(ms, sigDictContent.ToString());

        // Write the placeholder hex value — SignaturePlaceholderHexChars zero chars
        WriteAscii(ms, new string('0', SignaturePlaceholderHexChars));

        // Everything after the closing '>' belongs to the second signed range. Text entries are
        // written as PDF strings via PdfStr.CreateText, and optional entries appear only when
        // non-empty.
        var trailingSig = new StringBuilder()
            .Append(">\n");

        trailingSig
            .Append("/Name ").Append(PdfStr.CreateText(signerName).ToPdfString()).Append("\n")
            .Append("/M (").Append(signDate).Append(")\n");

        if (!string.IsNullOrEmpty(signParams.Reason))
            trailingSig.Append("/Reason ").Append(PdfStr.CreateText(signParams.Reason).ToPdfString()).Append("\n");
        if (!string.IsNullOrEmpty(signParams.Location))
            trailingSig.Append("/Location ").Append(PdfStr.CreateText(signParams.Location).ToPdfString()).Append("\n");

        if (!string.IsNullOrEmpty(signParams.ContactInfo))
            trailingSig.Append("/ContactInfo ").Append(PdfStr.CreateText(signParams.ContactInfo).ToPdfString()).Append("\n");

        trailingSig.Append(">>\n");
        trailingSig.Append("endobj\n");

        WriteAscii(ms, trailingSig.ToString());

        // ---- 2. Resolve target page ----
        int targetPageIdx = 0;
        // The page number is 1-based and applies only to visible signatures; invisible signatures,
        // and numbers outside 1 to Pages.Count, attach to the first page.
        if (signParams.Visible && signParams.PageNumber >= 1 && signParams.PageNumber <= doc.Pages.Count)
        {
            targetPageIdx = signParams.PageNumber - 1;
        }

        // ---- 3. Appearance Stream & Font (if visible) ----
        if (signParams.Visible)
        {
            // Width and height serve both as the drawing size and as the form's /BBox, so the
            // content is drawn in the annotation's own space with the origin at its lower-left
            // corner.
            double w = signParams.RectWidth;
            double h = signParams.RectHeight;

            // The content stream fills a light grey rectangle, strokes a border inset by half a
            // point, then writes up to four 8-point text lines.
            var sb = new StringBuilder();
            sb.Append("q\n");
            // Light background
            sb.Append("0.95 0.95 0.95 rg\n");
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "0 0 {0:F2} {1:F2} re f\n", w, h);
            // Border
            sb.Append("0 0 0 RG\n0.5 w\n");
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "0.5 0.5 {0:F2} {1:F2} re S\n", w - 1, h - 1);

            sb.Append("BT\n");
            sb.Append("/F1 8 Tf\n0 0 0 rg\n");

            // yPos tracks the current baseline only to decide whether another line fits; the text
            // itself moves with relative Td offsets of -12. Example: with height 50 the signer
            // line sits at 36, the date at 24 and the reason at 12. yPos is then 0, so the
            // location line is skipped because 0 is not above 4.
            double yPos = h - 14;
            double xPos = 4;

            string signer = signParams.SignerName ?? signParams.Certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "Unknown";
            // The first Td inside BT starts from the text origin, so it places the first line at
            // (4, h-14); each later Td is relative to the previous line.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} Td\n", xPos, yPos);
            // Parentheses and backslashes are escaped for the literal string; the stream is
            // encoded with Encoding.ASCII below, so characters outside ASCII in names or reasons
            // appear as '?'.
            sb.AppendFormat("({0}) Tj\n", EscapePdfString("Signed by: " + signer));
            yPos -= 12;

            // The appearance reads the clock separately from /M above, so the two times can differ
            // slightly.
            var now = DateTime.UtcNow;
            string dateStr = now.ToString("yyyy-MM-dd HH:mm UTC", System.Globalization.CultureInfo.InvariantCulture);
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} Td\n", 0.0, -12.0);
            sb.AppendFormat("({0}) Tj\n", EscapePdfString("Date: " + dateStr));
            yPos -= 12;

            if (!string.IsNullOrEmpty(signParams.Reason) && yPos > 4)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} Td\n", 0.0, -12.0);
                sb.AppendFormat("({0}) Tj\n", EscapePdfString("Reason: " + signParams.Reason));
                yPos -= 12;
            }
            if (!string.IsNullOrEmpty(signParams.Location) && yPos > 4)
            {
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:F2} {1:F2} Td\n", 0.0, -12.0);
                sb.AppendFormat("({0}) Tj\n", EscapePdfString("Location: " + signParams.Location));
            }

            sb.Append("ET\nQ\n");
            // /Length below is taken from this byte array, so it matches exactly what is written
            // between 'stream' and 'endstream'.
            byte[] apStreamBytes = Encoding.ASCII.GetBytes(sb.ToString());

            // Write Font object
            long fontOffset = ms.Position;
            // Helvetica is one of the standard Type1 fonts; it is referenced by name, not
            // embedded, and exposed to the appearance as /F1.
            newEntries.Add((fontObjNum, 0, fontOffset));
            WriteAscii(ms, $"{fontObjNum} 0 obj\n");
            WriteAscii(ms, "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>\n");
            WriteAscii(ms, "endobj\n");

            // Write Appearance Stream object
            long apOffset = ms.Position;
            newEntries.Add((appearanceObjNum, 0, apOffset));
            WriteAscii(ms, $"{appearanceObjNum} 0 obj\n");
            WriteAscii(ms, "<<\n");
            WriteAscii(ms, "/Type /XObject\n/Subtype /Form\n");
            // The /BBox has the same size as the widget rectangle, so the appearance maps onto
            // /Rect without scaling.
            WriteAscii(ms, string.Format(System.Globalization.CultureInfo.InvariantCulture, "/BBox [0 0 {0:F2} {1:F2}]\n", w, h));
            WriteAscii(ms, $"/Resources <</Font <</F1 {fontObjNum} 0 R>>>>\n");
            WriteAscii(ms, $"/Length {apStreamBytes.Length}\n");
            WriteAscii(ms, ">>\n");
            WriteAscii(ms, "stream\n");
            // The newline before 'endstream' is not counted in /Length.
            ms.Write(apStreamBytes, 0, apStreamBytes.Length);
            WriteAscii(ms, "\nendstream\n");
            WriteAscii(ms, "endobj\n");
        }

        // ---- Widget Annotation ----
        long widgetOffset = ms.Position;
        // The widget doubles as the signature field: /FT /Sig and /V point at the signature
        // dictionary, and the partial field name is always Signature1.
        newEntries.Add((widgetObjNum, 0, widgetOffset));

        var widgetContent = new StringBuilder();
        widgetContent.Append($"{widgetObjNum} 0 obj\n");
        widgetContent.Append("<<\n");
        widgetContent.Append("/Type /Annot\n");
        widgetContent.Append("/Subtype /Widget\n");
        widgetContent.Append("/FT /Sig\n");
        widgetContent.Append($"/V {sigObjNum} 0 R\n");
        widgetContent.Append("/T (Signature1)\n");
        widgetContent.Append("/F 132\n");

        // Visible signatures get a rectangle built from the lower-left corner plus the size, and a
        // normal appearance; invisible ones get a zero-size rectangle and no /AP. Example: RectX
        // 100, RectY 50, width 200 and height 60 give /Rect [100.00 50.00 300.00 110.00].
        if (signParams.Visible)
        {
            double xMin = signParams.RectX;
            double yMin = signParams.RectY;
            double xMax = xMin + signParams.RectWidth;
            double yMax = yMin + signParams.RectHeight;

            widgetContent.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "/Rect [{0:F2} {1:F2} {2:F2} {3:F2}]\n", xMin, yMin, xMax, yMax));
            widgetContent.Append($"/AP <</N {appearanceObjNum} 0 R>>\n");
        }
        else
        {
            widgetContent.Append("/Rect [0 0 0 0]\n");
        }

        // /P is written only when the document has a page at the target index; a document without
        // pages gets a widget with no /P and no page update.
        if (doc.Pages.Count > targetPageIdx)
        {
            widgetContent.Append("/P ").Append(doc.Pages[targetPageIdx].PageRef.ToPdfString()).Append("\n");
        }

        widgetContent.Append(">>\n");
        widgetContent.Append("endobj\n");
        WriteAscii(ms, widgetContent.ToString());

        // ---- 4. Get the existing AcroForm and Catalog references ----
        var catalogRef = doc.Trailer.GetRef("Root");
        var catalogDictObj = catalogRef is not null ? doc.ResolveObject(catalogRef) : null;
        PdfDict? catalogDict = catalogDictObj as PdfDict;

        PdfDict? acroFormDict = null;
        PdfRef? acroFormRef = null;

        // /AcroForm may be a reference or a dictionary stored directly in the catalog. Only the
        // reference case keeps its object number; a direct dictionary has its entries copied into
        // a newly numbered object, and the catalog is rewritten to point at it.
        if (catalogDict is not null)
        {
            var afObj = catalogDict.Get("AcroForm");
            if (afObj is PdfRef afr)
            {
                acroFormRef = afr;
                acroFormDict = doc.ResolveObject(afr) as PdfDict;
            }
            else if (afObj is PdfDict afd)
            {
                acroFormDict = afd;
            }
        }

        int acroFormObjNum;
        // Reusing the existing number lets the object written here replace the old AcroForm
        // through this update's xref.
        if (acroFormRef is not null)
        {
            acroFormObjNum = acroFormRef.ObjNum;
        }
        else
        {
            // Create a new AcroForm object
            acroFormObjNum = nextObjNum++;
        }

        long acroOffset = ms.Position;
        newEntries.Add((acroFormObjNum, 0, acroOffset));

        // Write AcroForm with /Fields array that includes both existing fields and new widget
        var acroContent = new StringBuilder()
            .Append($"{acroFormObjNum} 0 obj\n")
            .Append("<<\n");

        // Copy existing AcroForm entries (except /Fields which we override)
        if (acroFormDict is not null)
        {
            // /SigFlags is skipped as well, so the fixed value written below is the only one in
            // the new object.
            foreach (var kvp in acroFormDict.Entries)
            {
                if (kvp.Key == "Fields") continue;
                if (kvp.Key == "SigFlags") continue;

                acroContent.Append($"/{kvp.Key} {kvp.Value.ToPdfString()}\n");
            }
        }

        // /Fields array — preserve existing fields and append the new widget
        acroContent.Append("/Fields [");

        if (acroFormDict is not null)
        {
            // Existing /Fields may be an inline array or a reference to one; either way its items
            // are written inline, followed by the widget reference.
            var existingFields = doc.ResolveIfRef(acroFormDict.Get("Fields")) as PdfArray;
            if (existingFields is not null)
            {
                foreach (var field in existingFields.Items)
                    acroContent.Append(field.ToPdfString() + " ");
            }
        }

        acroContent.Append($"{widgetObjNum} 0 R]\n");

        // SigFlags — indicate signatures are present (bit 1 = SignaturesExist, bit 2 = AppendOnly)
        acroContent.Append("/SigFlags 3\n");

        acroContent.Append(">>\n");
        acroContent.Append("endobj\n");

        WriteAscii(ms, acroContent.ToString());

        // ---- 4b. If the AcroForm was newly created, write an updated Catalog object ----
        // (The Catalog must reference the new AcroForm object.)
        if (acroFormRef == null && catalogRef is not null && catalogDict is not null)
        {
            // The catalog keeps its object and generation numbers, so this copy replaces the
            // original. Every entry except /AcroForm is copied, and /AcroForm becomes a reference
            // to the new object.
            long catOffset = ms.Position;
            newEntries.Add((catalogRef.ObjNum, catalogRef.GenNum, catOffset));

            var catContent = new StringBuilder()
                .Append($"{catalogRef.ObjNum} {catalogRef.GenNum} obj\n")
                .Append("<<\n");

            foreach (var kvp in catalogDict.Entries)
            {
                if (kvp.Key == "AcroForm") continue;
                catContent.Append($"/{kvp.Key} {kvp.Value.ToPdfString()}\n");
            }

            catContent.Append($"/AcroForm {acroFormObjNum} 0 R\n");
            catContent.Append(">>\n");
            catContent.Append("endobj\n");

            WriteAscii(ms, catContent.ToString());
        }

        // ---- 5. Updated Page with new Annotation ----
        if (doc.Pages.Count > targetPageIdx)
        {
            var targetPage = doc.Pages[targetPageIdx];
            var pageRef = targetPage.PageRef;

            // A page reference with object number 0 is not rewritten, so the widget is then listed
            // only in /Fields.
            if (pageRef.ObjNum > 0)
            {
                // The page is written under its own object and generation numbers, so the new
                // version replaces the old; all entries except /Annots are copied verbatim.
                long pageOffset = ms.Position;
                newEntries.Add((pageRef.ObjNum, pageRef.GenNum, pageOffset));

                var pageContent = new StringBuilder()
                    .Append($"{pageRef.ObjNum} {pageRef.GenNum} obj\n")
                    .Append("<<\n");

                // Copy existing page entries, but override /Annots
                foreach (var kvp in targetPage.PageDict.Entries)
                {
                    if (kvp.Key == "Annots") continue;
                    pageContent.Append($"/{kvp.Key} {kvp.Value.ToPdfString()}\n");
                }

                // Build /Annots array: existing annotations + new widget
                pageContent.Append("/Annots [");
                
                // /Annots may be inline or a reference; its items are written inline, so the page
                // no longer points at a separate array object.
                var existingAnnots = doc.ResolveIfRef(targetPage.PageDict.Get("Annots")) as PdfArray;
                if (existingAnnots is not null)
                {
                    foreach (var annot in existingAnnots.Items)
                        pageContent.Append(annot.ToPdfString() + " ");
                }

                pageContent.Append($"{widgetObjNum} 0 R]\n");
                pageContent.Append(">>\n");
                pageContent.Append("endobj\n");

                WriteAscii(ms, pageContent.ToString());
            }
        }

        // ---- 6. Write xref ----
        if (doc.UsesXrefStreams)
            WriteIncrementalXrefStream(ms, newEntries, nextObjNum - 1, doc);
        else
            WriteIncrementalClassicXref(ms, newEntries, nextObjNum - 1, doc);

        return ms.ToArray();
    }

    /// <summary>
    /// Finds the placeholder /Contents hex string and /ByteRange placeholder,
    /// computes the four byte-range values, and returns them along with positions.
    /// </summary>
    private static ByteRangeInfo FindPlaceholderAndComputeByteRanges(byte[] pdfData)
    {
        // Search for the /Contents placeholder marker — a long sequence of zeros after the < character
        // We search for "/Contents <" followed by SignaturePlaceholderHexChars zero chars
        byte[] contentsMarker = Encoding.ASCII.GetBytes("/Contents <");

        // The scan starts late enough for the marker, all hex digits and the closing '>' to fit
        // before the end. It then walks backwards, so the last matching placeholder in the file is
        // used. A match needs the exact marker, 16384 '0' characters and '>' directly after them,
        // so a placeholder already filled with a signature no longer matches.
        int contentsHexStart = -1; // Start of the hex string (after the '<')
        int contentsPlaceholderStart = -1; // Position of '<' itself
        int contentsPlaceholderEnd = -1; // Position right after the closing '>'

        // Search backwards (last occurrence in the incremental part)
        for (int i = pdfData.Length - contentsMarker.Length - SignaturePlaceholderHexChars - 1; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < contentsMarker.Length; j++)
            {
                if (pdfData[i + j] != contentsMarker[j]) { match = false; break; }
            }
            if (match)
            {
                // A marker whose hex run is not all zeros is passed over, and the search continues
                // backwards.
                int hexStart = i + contentsMarker.Length;
                // Verify that the hex chars at this location are all zeros
                bool isPlaceholder = true;
                for (int k = 0; k < SignaturePlaceholderHexChars && hexStart + k < pdfData.Length; k++)
                {
                    if (pdfData[hexStart + k] != '0')
                    {
                        isPlaceholder = false;
                        break;
                    }
                }
                
                if (isPlaceholder)
                {
                    // closingAngle is the byte right after the hex run; the bounds check keeps a
                    // run that ends exactly at the end of the file from matching.
                    byte closingAngle = (hexStart + SignaturePlaceholderHexChars < pdfData.Length) ? pdfData[hexStart + SignaturePlaceholderHexChars] : (byte)0;
                    if (hexStart + SignaturePlaceholderHexChars < pdfData.Length && closingAngle == (byte)'>')
                    {
                        contentsHexStart = hexStart;
                        contentsPlaceholderStart = hexStart - 1; // The '<' is 1 byte before
                        // PlaceholderEnd is one past '>' and becomes the second range's offset, so
                        // '<', the hex digits and '>' are all left out of the signed bytes.
                        contentsPlaceholderEnd = hexStart + SignaturePlaceholderHexChars + 1; // After '>'
                        break;
                    }
                }
            }
        }

        if (contentsHexStart < 0)
            throw new InvalidOperationException("Cannot find signature placeholder in PDF data.");

        // Search for /ByteRange [ placeholder (10-digit zeros)
        byte[] byteRangeMarker = Encoding.ASCII.GetBytes("/ByteRange [");
        int byteRangeStart = -1;
        int byteRangeEnd = -1;

        // The backward scan begins 50 bytes short of the end and stops at the last '/ByteRange ['
        // before that point.
        for (int i = pdfData.Length - byteRangeMarker.Length - 50; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < byteRangeMarker.Length; j++)
            {
                if (pdfData[i + j] != byteRangeMarker[j]) { match = false; break; }
            }
            if (match)
            {
                // Position where values start
                int valuesStart = i + byteRangeMarker.Length - 1; // '[' position
                // Find end of the array
                int arrEnd = valuesStart;
                // The span runs from '[' through the first ']' after it; for the placeholder
                // written by BuildIncrementalWithSignature this is 45 bytes, the space
                // PatchByteRange may fill.
                while (arrEnd < pdfData.Length && pdfData[arrEnd] != (byte)']')
                    arrEnd++;
                arrEnd++; // Include ']'

                byteRangeStart = valuesStart;
                byteRangeEnd = arrEnd;
                break;
            }
        }

        if (byteRangeStart < 0)
            throw new InvalidOperationException("Cannot find ByteRange placeholder in PDF data.");

        // The four byte range values (offset1, length1, offset2, length2)
        // Offset 1: 0 (start of file)
        // Length 1: up to start of signature hex string
        // Offset 2: after the end of signature hex string
        // Length 2: remainder of file

        long off1 = 0;
        long len1 = contentsHexStart - 1; // The '<' is before the hex start, so signature data starts at '<'
        // Example: with '<' at offset 20000, Length1 is 20000 (bytes 0 to 19999) and the hex
        // starts at 20001. With 16384 hex digits, '>' sits at 36385, so Offset2 is 36386 and
        // Length2 is the file length minus 36386.
        long off2 = contentsPlaceholderEnd;
        long len2 = pdfData.Length - contentsPlaceholderEnd;

        return new ByteRangeInfo
        {
            ContentsHexStart = contentsHexStart,
            ContentsPlaceholderStart = contentsPlaceholderStart,
            ContentsPlaceholderEnd = contentsPlaceholderEnd,
            ByteRangeStart = byteRangeStart,
            ByteRangeEnd = byteRangeEnd,
            TotalFileLength = pdfData.Length,
            Offset1 = off1,
            Length1 = len1,
            Offset2 = off2,
            Length2 = len2,
        };
    }

    /// <summary>
    /// Patches the /ByteRange placeholder with the actual computed values.
    /// </summary>
    private static byte[] PatchByteRange(byte[] pdfData, ByteRangeInfo info)
    {
        // Works on a copy of the same length, so the input array is unchanged and no offsets move.
        byte[] result = new byte[pdfData.Length];
        Buffer.BlockCopy(pdfData, 0, result, 0, pdfData.Length);

        // Format: [OffsetStart10 LengthEnd10 OffsetStart10 LengthEnd10]
        string rangeStr = string.Format("[{0} {1} {2} {3}]",
            info.Offset1.ToString(System.Globalization.CultureInfo.InvariantCulture).PadRight(10),
            info.Length1.ToString(System.Globalization.CultureInfo.InvariantCulture).PadRight(10),
            info.Offset2.ToString(System.Globalization.CultureInfo.InvariantCulture).PadRight(10),
            info.Length2.ToString(System.Globalization.CultureInfo.InvariantCulture).PadRight(10));

        // Each value is padded on the right to ten characters, so four values of up to ten digits
        // give exactly the 45-character placeholder width. Example: 0, 20000, 36386 and 1614
        // become '[0' plus nine spaces, '20000' plus five spaces, and so on up to ']'. A value
        // longer than ten digits makes the text too long and throws below.
        int insertStart = info.ByteRangeStart;
        byte[] rangeBytes = Encoding.ASCII.GetBytes(rangeStr);
        int maxLen = info.ByteRangeEnd - info.ByteRangeStart;
        if (rangeBytes.Length > maxLen)
            throw new InvalidOperationException("ByteRange value exceeds placeholder space.");

        Buffer.BlockCopy(rangeBytes, 0, result, insertStart, rangeBytes.Length);

        // Pad remaining space with spaces
        for (int i = rangeBytes.Length; i < maxLen; i++)
            result[insertStart + i] = (byte)' ';

        return result;
    }

    /// <summary>
    /// Creates a detached PKCS#7 SignedCms from the given content and certificate.
    /// </summary>
    private static byte[] CreatePkcs7Signature(byte[] content, X509Certificate2 certificate)
    {
        // detached: true keeps the PDF bytes out of the encoded CMS, so /Contents receives only
        // the signed attributes, signature and certificates.
        var contentInfo = new ContentInfo(content);
        var signedCms = new SignedCms(contentInfo, detached: true);

        // WholeChain adds the signer certificate and its chain to the CMS; a long chain enlarges
        // the output, which must still fit in 8192 bytes or FillSignaturePlaceholder throws.
        var cmsSigner = new CmsSigner(certificate)
        {
            // Specify SHA-256 explicitly (2.16.840.1.101.3.4.2.1 = id-sha256)
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1", "SHA256"),
            IncludeOption = X509IncludeOption.WholeChain,
        };

        // Add signing time attribute (required by many verifiers)
        cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));

        signedCms.ComputeSignature(cmsSigner);

        return signedCms.Encode();
    }

    /// <summary>
    /// Fills the /Contents placeholder with the actual PKCS#7 signature bytes.
    /// </summary>
    private static byte[] FillSignaturePlaceholder(byte[] pdfData, ByteRangeInfo info, byte[] pkcs7)
    {
        // The limit is on raw bytes: each byte takes two hex digits, and the placeholder holds
        // 16384 digits, which is 8192 bytes.
        if (pkcs7.Length > SignaturePlaceholderBytes)
            throw new InvalidOperationException(
                $"PKCS#7 signature ({pkcs7.Length} bytes) exceeds the placeholder size " +
                $"({SignaturePlaceholderBytes} bytes). The signature cannot be embedded.");

        byte[] result = new byte[pdfData.Length];
        Buffer.BlockCopy(pdfData, 0, result, 0, pdfData.Length);

        // Write hex of PKCS#7
        int hexStart = info.ContentsHexStart;

        // Bytes are written as uppercase hex from the start of the placeholder. Unused trailing
        // '0' digits decode to zero bytes, which TrimTrailingZeroes removes during verification.
        // Example: 0x30 0x82 becomes '3082'.
        for (int i = 0; i < pkcs7.Length; i++)
        {
            byte b = pkcs7[i];
            result[hexStart++] = HexChar(b >> 4);
            result[hexStart++] = HexChar(b & 0xF);
        }

        // Remaining space remains as zeros (valid - clients trim trailing zeros)

        return result;
    }

    /// <summary>
    /// Verifies a PKCS#7 SignedCms signature over the given content.
    /// Extracts certificate metadata and checks for RFC 3161 timestamps.
    /// </summary>
    private static void VerifyPkcs7Signature(byte[] pkcs7Data, byte[] content, SignatureVerificationResult result)
    {
        // Three attempts run from strict to lenient: a full check including the certificate chain,
        // then a signature-only check, then a decode that only reads certificate details. Each
        // path sets IsValid and ValidationMessage, and certificate metadata is filled whenever the
        // CMS decodes.
        try
        {
            // Determine the length of the actual PKCS#7 data (padding follows it)
            int realLength = TrimTrailingZeroes(pkcs7Data).Length;

            // A zero length means the data was empty or all zero bytes, as in a placeholder that
            // was never filled.
            if (realLength == 0)
            {
                result.IsValid = false;
                result.ValidationMessage = "Signature data is empty.";
                return;
            }

            byte[] trimmed = new byte[realLength];
            Buffer.BlockCopy(pkcs7Data, 0, trimmed, 0, realLength);

            // The signed bytes are passed as detached content, so CheckSignature compares the CMS
            // digest with a hash of exactly these bytes; verifySignatureOnly false also validates
            // the signer's certificate chain.
            var contentInfo = new ContentInfo(content);
            var signedCms = new SignedCms(contentInfo, detached: true);
            signedCms.Decode(trimmed);
            signedCms.CheckSignature(verifySignatureOnly: false);

            result.IsValid = true;
            result.ValidationMessage = "Signature is valid.";

            ExtractCertificateMetadata(signedCms, result);
        }
        catch (CryptographicException ex)
        {
            // Signature is cryptographically invalid, but certificate may be readable
            try
            {
                // The signature-only check skips certificate validation. Success here means the
                // bytes match while the full check failed, which is still reported as invalid
                // together with the first exception's message.
                byte[] trimmed = TrimTrailingZeroes(pkcs7Data);
                var contentInfo = new ContentInfo(content);
                var signedCms = new SignedCms(contentInfo, detached: true);
                signedCms.Decode(trimmed);
                signedCms.CheckSignature(verifySignatureOnly: true);

                result.IsValid = false;
                result.ValidationMessage = "Signature is cryptographically valid, but the certificate chain could not be verified: " + ex.Message;
                ExtractCertificateMetadata(signedCms, result);
            }
            catch (CryptographicException ex2)
            {
                result.IsValid = false;
                result.ValidationMessage = "Signature verification failed: " + ex2.Message;

                // Still try to extract certificate info even on failure
                try
                {
                    // Decoding without any check recovers certificate details for the report; a
                    // failure here is ignored because the message from the second attempt is
                    // already set.
                    byte[] trimmed = TrimTrailingZeroes(pkcs7Data);
                    var cInfo = new ContentInfo(content);
                    var cms = new SignedCms(cInfo, detached: true);
                    cms.Decode(trimmed);
                    ExtractCertificateMetadata(cms, result);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Extracts certificate metadata from a decoded SignedCms.
    /// </summary>
    private static void ExtractCertificateMetadata(SignedCms signedCms, SignatureVerificationResult result)
    {
        // Only the first signer is read; with no signers, no certificate fields are set and no
        // timestamp is looked for. Validity dates are converted to UTC.
        if (signedCms.SignerInfos.Count > 0)
        {
            var signerInfo = signedCms.SignerInfos[0];
            var cert = signerInfo.Certificate;

            if (cert is not null)
            {
                result.CertificateSubject = cert.Subject;
                result.CertificateIssuer = cert.Issuer;
                result.CertificateSerialNumber = cert.SerialNumber;
                result.CertificateNotBefore = cert.NotBefore.ToUniversalTime();
                result.CertificateNotAfter = cert.NotAfter.ToUniversalTime();
            }

            // Check for RFC 3161 timestamp (OID 1.2.840.113549.1.9.16.2.14)
            DetectTimestamp(signerInfo, result);
        }
    }

    /// <summary>
    /// Detects an RFC 3161 timestamp token in the signer's unsigned attributes.
    /// </summary>
    private static void DetectTimestamp(SignerInfo signerInfo, SignatureVerificationResult result)
    {
        foreach (CryptographicAttributeObject attr in signerInfo.UnsignedAttributes)
        {
            // The first unsigned attribute with the timestamp OID and at least one value counts.
            // HasTimestamp is set before decoding, so it stays true even when the token cannot be
            // parsed and no date is found.
            if (attr.Oid?.Value == TsaTimestampOid && attr.Values.Count > 0)
            {
                result.HasTimestamp = true;

                // Try to extract the timestamp generation time from the TSTInfo
                try
                {
                    // The attribute value is itself a CMS SignedData; its first signer's signed
                    // attributes are searched for a value decoded as Pkcs9SigningTime, and finding
                    // one returns at once.
                    var tsCms = new SignedCms();
                    tsCms.Decode(attr.Values[0].RawData);

                    if (tsCms.SignerInfos.Count > 0)
                    {
                        var tsSignerInfo = tsCms.SignerInfos[0];
                        foreach (CryptographicAttributeObject tsAttr in tsSignerInfo.SignedAttributes)
                        {
                            if (tsAttr.Oid?.Value == "1.2.840.113549.1.9.5" && tsAttr.Values.Count > 0)
                            {
                                var signingTime = new Pkcs9SigningTime(tsAttr.Values[0].RawData);
                                result.TimestampDate = signingTime.SigningTime.ToUniversalTime();
                                return;
                            }
                        }

                        // If no signing time found, try parsing the TSTInfo content
                        if (tsCms.ContentInfo.Content.Length > 0)
                        {
                            // Without such an attribute, the encapsulated content is scanned for a
                            // GeneralizedTime value.
                            var gt = ParseTstInfoGenTime(tsCms.ContentInfo.Content);
                            if (gt.HasValue)
                                result.TimestampDate = gt;
                        }
                    }
                }
                catch { }

                // Only the first timestamp attribute is considered, whether or not a date was
                // extracted.
                break;
            }
        }
    }

    /// <summary>
    /// Parses genTime from TSTInfo DER content (searches for GeneralizedTime tag 0x18).
    /// </summary>
    private static DateTime? ParseTstInfoGenTime(byte[] tstInfoData)
    {
        try
        {
            // Each 0x18 byte followed by a single length byte of 14 to 30 is tried as ASCII time
            // text, and the first candidate that parses wins, wherever it sits in the DER.
            // Example: a 15-byte value of fourteen digits plus 'Z' loses the 'Z' and matches the
            // first format. One to three fraction digits match the other formats; longer fractions
            // fail, and the scan moves on.
            for (int i = 0; i < tstInfoData.Length - 2; i++)
            {
                if (tstInfoData[i] == 0x18)
                {
                    int len = tstInfoData[i + 1];
                    if (len >= 14 && len <= 30 && i + 2 + len <= tstInfoData.Length)
                    {
                        string timeStr = Encoding.ASCII.GetString(tstInfoData, i + 2, len).TrimEnd('Z');
                        string[] formats = { "yyyyMMddHHmmss", "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff" };
                        // AssumeUniversal with AdjustToUniversal turns the zone-less text into a
                        // UTC DateTime.
                        if (DateTime.TryParseExact(timeStr, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                            return dt;
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Verifies all signatures in the document independently.
    /// Returns a list with one result per signature found.
    /// </summary>
    internal static List<SignatureVerificationResult> VerifyAllSignatures(byte[] pdfData)
    {
        // Runs the same checks as Verify on each signature dictionary, each with its own result; a
        // failing signature adds its result and the loop continues. An unsigned document yields
        // one result with IsSigned false instead of an empty list.
        var results = new List<SignatureVerificationResult>();
        var doc = PdfDocument.Load(pdfData);

        var sigDicts = FindAllSignatureDictionaries(doc);
        if (sigDicts.Count == 0)
        {
            results.Add(new SignatureVerificationResult { IsSigned = false, ValidationMessage = "No digital signature found in the document." });
            return results;
        }

        foreach (var sigDict in sigDicts)
        {
            var r = new SignatureVerificationResult { IsSigned = true };
            ExtractSignerInfo(sigDict, doc, r);

            var byteRangeObj = doc.ResolveIfRef(sigDict.Get("ByteRange")) as PdfArray;
            var contentsObj = sigDict.Get("Contents");

            if (byteRangeObj is null || byteRangeObj.Count != 4 || contentsObj is null)
            {
                r.IsValid = false;
                r.ValidationMessage = "Signature dictionary is malformed (missing ByteRange or Contents).";
                results.Add(r);
                continue;
            }

            long off1 = GetLong(byteRangeObj[0]);
            long len1 = GetLong(byteRangeObj[1]);
            long off2 = GetLong(byteRangeObj[2]);
            long len2 = GetLong(byteRangeObj[3]);

            if (off1 != 0)
            {
                r.IsValid = false;
                r.ValidationMessage = "Signature byte range does not start at the beginning of the document.";
                results.Add(r);
                continue;
            }

            byte[] signatureBytes;
            if (contentsObj is PdfStr contentStr && contentStr.IsHex)
                signatureBytes = contentStr.GetBytes();
            else if (contentsObj is PdfStr contentStr2 && !contentStr2.IsHex)
                signatureBytes = contentStr2.GetBytes();
            else
            {
                r.IsValid = false;
                r.ValidationMessage = "Cannot extract signature data from /Contents.";
                results.Add(r);
                continue;
            }

            byte[] dataToVerify = ExtractByteRangeContent(pdfData, off1, len1, off2, len2);

            VerifyPkcs7Signature(signatureBytes, dataToVerify, r);
            // As in Verify, bytes after the second range make this signature invalid, and the
            // PKCS#7 message is kept after the prefix.
            if (off2 + len2 != pdfData.Length)
            {
                r.IsValid = false;
                r.ValidationMessage = "Signature byte range does not cover the whole document; it was changed after signing. " + r.ValidationMessage;
            }
            results.Add(r);
        }

        return results;
    }

    internal static PdfDict? FindFirstSignatureDictionary(PdfDocument doc)
    {
        // AcroForm fields are searched first, depth-first through /Kids, and page annotations only
        // if no field yields a signature; signature fields whose /V does not resolve to a
        // dictionary are passed over.
        var acroform = FormFieldParser.GetAcroForm(doc);
        if (acroform is not null)
        {
            var fields = doc.ResolveIfRef(acroform.Get("Fields")) as PdfArray;
            if (fields is not null)
            {
                var sigDict = SearchFieldsForSignature(doc, fields, 0);
                if (sigDict is not null) return sigDict;
            }
        }

        // Also check page annotations directly
        foreach (var page in doc.Pages)
        {
            var annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
            if (annots is null) continue;
            foreach (var annotObj in annots.Items)
            {
                var annot = doc.ResolveIfRef(annotObj) as PdfDict;
                if (annot is null) continue;
                // Page widgets are matched by /FT /Sig on the annotation itself.
                if (annot.GetName("FT") != "Sig") continue;

                var v = doc.ResolveIfRef(annot.Get("V")) as PdfDict;
                if (v is not null) return v;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns all signature dictionaries in the document (across nested AcroForm
    /// fields and page-level widget annotations). De-duplicates by object number.
    /// </summary>
    internal static List<PdfDict> FindAllSignatureDictionaries(PdfDocument doc)
    {
        // seenObjNums holds the object numbers of /V references, so a signature reached through
        // both /Fields and a page's /Annots is listed once; a /V stored directly has no object
        // number and is keyed by the negated current list count.
        var sigDicts = new List<PdfDict>();
        var seenObjNums = new HashSet<int>();

        var acroform = FormFieldParser.GetAcroForm(doc);
        if (acroform is not null)
        {
            var fields = doc.ResolveIfRef(acroform.Get("Fields")) as PdfArray;
            if (fields is not null)
                CollectSignatureFields(doc, fields, sigDicts, seenObjNums, 0);
        }

        foreach (var page in doc.Pages)
        {
            var annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
            if (annots is null) continue;
            foreach (var annotObj in annots.Items)
            {
                var annot = doc.ResolveIfRef(annotObj) as PdfDict;
                if (annot is null) continue;
                if (annot.GetName("FT") != "Sig") continue;
                var v = doc.ResolveIfRef(annot.Get("V")) as PdfDict;
                if (v is null) continue;

                int key = (annot.Get("V") is PdfRef r) ? r.ObjNum : -sigDicts.Count;
                if (seenObjNums.Add(key))
                    sigDicts.Add(v);
            }
        }

        return sigDicts;
    }

    private static void CollectSignatureFields(
        PdfDocument doc, PdfArray fields,
        List<PdfDict> sigDicts, HashSet<int> seen, int depth)
    {
        // Recursion stops past depth 20, which also ends the walk if /Kids arrays lead back to
        // their ancestors.
        if (depth > 20) return;
        foreach (var item in fields.Items)
        {
            var field = doc.ResolveIfRef(item) as PdfDict;
            if (field is null) continue;

            // A signature field is recorded and its /Kids are still visited, so signatures on
            // child fields are found as well.
            if (field.GetName("FT") == "Sig")
            {
                var valueObj = field.Get("V");
                var v = doc.ResolveIfRef(valueObj) as PdfDict;
                if (v is not null)
                {
                    int key = (valueObj is PdfRef r) ? r.ObjNum : -sigDicts.Count;
                    if (seen.Add(key))
                        sigDicts.Add(v);
                }
            }

            var kids = doc.ResolveIfRef(field.Get("Kids")) as PdfArray;
            if (kids is not null)
                CollectSignatureFields(doc, kids, sigDicts, seen, depth + 1);
        }
    }

    private static PdfDict? SearchFieldsForSignature(PdfDocument doc, PdfArray fields, int depth)
    {
        // Uses the same depth bound as CollectSignatureFields and returns the first signed field
        // in array order, checking each field before its kids.
        if (depth > 20) return null;

        foreach (var fieldObj in fields.Items)
        {
            var field = doc.ResolveIfRef(fieldObj) as PdfDict;
            if (field is null) continue;

            // Check if this field is a signature field
            if (field.GetName("FT") == "Sig")
            {
                var vObj = field.Get("V");
                var v = doc.ResolveIfRef(vObj) as PdfDict;
                if (v is not null) return v;
            }

            // Recurse into Kids
            var kids = doc.ResolveIfRef(field.Get("Kids")) as PdfArray;
            if (kids is not null)
            {
                var result = SearchFieldsForSignature(doc, kids, depth + 1);
                if (result is not null) return result;
            }
        }

        return null;
    }

    private static void ExtractSignerInfo(PdfDict sigDict, PdfDocument doc, SignatureVerificationResult result)
    {
        // Only string values are read; entries of any other type leave the matching result
        // properties untouched.
        var nameObj = sigDict.Get("Name") as PdfStr;
        if (nameObj is not null) result.SignerName = nameObj.DecodeText();

        var reasonObj = sigDict.Get("Reason") as PdfStr;
        if (reasonObj is not null) result.Reason = reasonObj.DecodeText();

        var locationObj = sigDict.Get("Location") as PdfStr;
        if (locationObj is not null) result.Location = locationObj.DecodeText();

        var contactObj = sigDict.Get("ContactInfo") as PdfStr;
        if (contactObj is not null) result.ContactInfo = contactObj.DecodeText();

        // ParsePdfDate drops the time-zone suffix of /M, so the clock time is taken as UTC.
        var mObj = sigDict.Get("M") as PdfStr;
        if (mObj is not null)
            result.SignDate = ParsePdfDate(mObj.Value);
    }

    /// <summary>
    /// Fields after the year are optional: month and day default to 1 and the time to zero, so a
    /// bare four-digit year gives midnight UTC on the first day of that year. Anything after the
    /// seconds, such as 'Z' or an offset, is ignored; non-digits or out-of-range values reach the
    /// catch and return null.
    /// </summary>
    private static DateTime? ParsePdfDate(string s)
    {
        // Format: D:YYYYMMDDHHmmSS+HH'mm' or D:YYYYMMDDHHmmSSZ
        if (s.StartsWith("D:", StringComparison.Ordinal))
            s = s.Substring(2);

        if (s.Length < 4) return null;

        try
        {
            int year = int.Parse(s.Substring(0, 4), System.Globalization.CultureInfo.InvariantCulture);
            int month = s.Length >= 6 ? int.Parse(s.Substring(4, 2), System.Globalization.CultureInfo.InvariantCulture) : 1;
            int day = s.Length >= 8 ? int.Parse(s.Substring(6, 2), System.Globalization.CultureInfo.InvariantCulture) : 1;
            int hour = s.Length >= 10 ? int.Parse(s.Substring(8, 2), System.Globalization.CultureInfo.InvariantCulture) : 0;
            int min = s.Length >= 12 ? int.Parse(s.Substring(10, 2), System.Globalization.CultureInfo.InvariantCulture) : 0;
            int sec = s.Length >= 14 ? int.Parse(s.Substring(12, 2), System.Globalization.CultureInfo.InvariantCulture) : 0;

            return new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
        }
        catch
        {
            return null;
        }
    }

    private static string FormatPdfDate(DateTime dt)
    {
        // Produces 'D:', fourteen digits and 'Z'; the only caller passes DateTime.UtcNow, which
        // the 'Z' declares.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "D:{0:yyyyMMddHHmmss}Z", dt);
    }

    private static string EscapePdfString(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Only the three characters with special meaning in a PDF literal string are escaped;
            // line breaks and all other characters pass through unchanged.
            if (c == '(' || c == ')' || c == '\\')
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static byte HexChar(int nibble)
    {
        // Maps 0 to 9 onto '0' to '9' and 10 to 15 onto uppercase 'A' to 'F'. Example: 0xA7 gives
        // 'A' for the high nibble and '7' for the low.
        return (byte)(nibble < 10 ? '0' + nibble : 'A' + (nibble - 10));
    }

    private static long GetLong(PdfObj obj)
    {
        // Reals are truncated toward zero; any other object, including null, gives 0.
        if (obj is PdfInt i) return i.Value;
        if (obj is PdfReal r) return (long)r.Value;
        return 0;
    }

    private static int GetDerEncodedLength(byte[] data)
    {
        // Reads the total length of an outer DER SEQUENCE so the CMS blob can be cut from its
        // padding; -1 means the header is unreadable or claims more bytes than exist. Short form:
        // 30 10 gives 2 + 16 = 18. Long form: 30 82 05 10 reads two length bytes, 0x0510 = 1296,
        // for a total of 2 + 2 + 1296 = 1300.
        if (data.Length < 2 || data[0] != 0x30) return -1;
        int lenByte = data[1];
        // Indefinite length ends in 00 00; the padding is kept, as SignedCms ignores what follows.
        if (lenByte == 0x80) return data.Length;
        if (lenByte < 0x80)
            return 2 + lenByte <= data.Length ? 2 + lenByte : -1;
        // The long form is accepted with one to four length bytes; zero or more than four counts
        // as unreadable.
        int n = lenByte & 0x7F;
        if (n == 0 || n > 4 || 2 + n > data.Length) return -1;
        long contentLen = 0;
        for (int k = 0; k < n; k++)
            contentLen = (contentLen << 8) | data[2 + k];
        long total = 2 + n + contentLen;
        return total <= data.Length ? (int)total : -1;
    }

    private static byte[] TrimTrailingZeroes(byte[] data)
    {
        // The DER length is preferred because a CMS structure can itself end in zero bytes that
        // plain zero-stripping would cut off. Trailing zeros are stripped only when the header is
        // unreadable, and the input is returned as is when nothing is cut.
        int len = GetDerEncodedLength(data);
        if (len < 0)
        {
            len = data.Length;
            while (len > 0 && data[len - 1] == 0)
                len--;
        }

        if (len == data.Length) return data;

        byte[] trimmed = new byte[len];
        Buffer.BlockCopy(data, 0, trimmed, 0, len);
        return trimmed;
    }

    // ---- Xref / trailer writers for incremental updates ----

    private static void WriteIncrementalClassicXref(
        MemoryStream ms,
        List<(int ObjNum, int GenNum, long Offset)> entries,
        int maxObjNum,
        PdfDocument doc)
    {
        // Offset of the 'xref' keyword, written after startxref at the end so readers find this
        // section first and reach the older one through /Prev. The sort below reorders the
        // caller's list in place.
        long xrefOffset = ms.Position;
        WriteAscii(ms, "xref\n");

        // Sort entries by object number, then group into contiguous runs per PDF spec 7.5.4
        // (each subsection must cover a contiguous range of object numbers)
        entries.Sort((a, b) => a.ObjNum.CompareTo(b.ObjNum));

        // Entries are grouped into runs of consecutive object numbers, one subsection each.
        // Example: objects 12, 42, 43 and 44 give '12 1' with one line and '42 3' with three. Each
        // entry line is exactly 20 bytes: ten-digit offset, space, five-digit generation, space,
        // 'n', space, newline.
        int i = 0;
        while (i < entries.Count)
        {
            int runStart = entries[i].ObjNum;
            int runCount = 1;
            while (i + runCount < entries.Count && entries[i + runCount].ObjNum == runStart + runCount)
                runCount++;

            WriteAscii(ms, $"{runStart} {runCount}\n");
            for (int j = 0; j < runCount; j++)
            {
                var e = entries[i + j];
                WriteAscii(ms, string.Format("{0:D10} {1:D5} n \n", e.Offset, e.GenNum));
            }
            i += runCount;
        }

        // /Size is the highest object number plus one, or the previous /Size when that is larger,
        // so it never shrinks.
        int newSize = maxObjNum + 1;
        if (doc.Trailer.GetInt("Size") is long existingSize && existingSize > newSize)
            newSize = (int)existingSize;

        WriteAscii(ms, "trailer\n");
        WriteAscii(ms, "<<\n");
        WriteAscii(ms, $"/Size {newSize}\n");
        // /Prev links to the previous xref section, and /Root, /Info and /ID are copied from the
        // old trailer when present.
        WriteAscii(ms, $"/Prev {doc.StartXrefOffset}\n");

        var rootObj = doc.Trailer.Get("Root");
        if (rootObj is not null)
            WriteAscii(ms, "/Root " + rootObj.ToPdfString() + "\n");
        var infoObj = doc.Trailer.Get("Info");
        if (infoObj is not null)
            WriteAscii(ms, "/Info " + infoObj.ToPdfString() + "\n");
        var idObj = doc.Trailer.Get("ID");
        if (idObj is not null)
            WriteAscii(ms, "/ID " + idObj.ToPdfString() + "\n");

        WriteAscii(ms, ">>\n");
        WriteAscii(ms, "startxref\n");
        WriteAscii(ms, $"{xrefOffset}\n");
        WriteAscii(ms, "%%EOF\n");
    }

    private static void WriteIncrementalXrefStream(
        MemoryStream ms,
        List<(int ObjNum, int GenNum, long Offset)> entries,
        int maxObjNum,
        PdfDocument doc)
    {
        // The stream takes the number after the highest one allocated in this update and lists
        // itself, so its own offset appears in the table.
        int xrefObjNum = maxObjNum + 1;
        long xrefOffset = ms.Position;
        // Include the xref stream object itself (its own offset)
        entries.Add((xrefObjNum, 0, xrefOffset));
        entries.Sort((a, b) => a.ObjNum.CompareTo(b.ObjNum));

        // Field widths fit the largest values: offsets in as few bytes as needed, generations in
        // at least one. Example: a largest offset of 70000 needs three bytes, so with one type
        // byte and one generation byte each entry is five bytes and /W is [1 3 1].
        long maxOffset = xrefOffset;
        int maxGen = 0;
        foreach (var e in entries)
        {
            if (e.Offset > maxOffset) maxOffset = e.Offset;
            if (e.GenNum > maxGen) maxGen = e.GenNum;
        }
        int wOffset = BytesNeeded(maxOffset);
        int wGen = Math.Max(1, BytesNeeded(maxGen));
        int wType = 1;
        int entryLen = wType + wOffset + wGen;

        // Build /Index groups and entry data
        var indexPairs = new List<(int start, int count)>();
        var data = new byte[entries.Count * entryLen];
        int dataPos = 0;
        // Runs of consecutive object numbers become /Index pairs, and entry bytes follow in the
        // same order, each being type 1, then the big-endian offset, then the generation.
        int i = 0;
        while (i < entries.Count)
        {
            int runStart = entries[i].ObjNum;
            int runCount = 1;
            while (i + runCount < entries.Count && entries[i + runCount].ObjNum == runStart + runCount)
                runCount++;
            indexPairs.Add((runStart, runCount));
            for (int j = 0; j < runCount; j++)
            {
                var e = entries[i + j];
                data[dataPos++] = 1; // type 1 = regular object
                WriteFieldBE(data, ref dataPos, e.Offset, wOffset);
                WriteFieldBE(data, ref dataPos, e.GenNum, wGen);
            }
            i += runCount;
        }

        // Compress
        byte[] compressed = FlateCodec.Compress(data);

        // /Size counts the xref stream's own number and, as in the classic writer, never falls
        // below the previous /Size.
        int newSize = xrefObjNum + 1;
        if (doc.Trailer.GetInt("Size") is long existingSize && existingSize > newSize)
            newSize = (int)existingSize;

        var sb = new StringBuilder();
        sb.Append('[');
        foreach (var ip in indexPairs)
        {
            sb.Append(ip.start);
            sb.Append(' ');
            sb.Append(ip.count);
            sb.Append(' ');
        }
        sb.Append(']');

        WriteAscii(ms, $"{xrefObjNum} 0 obj\n");
        WriteAscii(ms, "<<\n");
        WriteAscii(ms, "/Type /XRef\n");
        WriteAscii(ms, $"/Size {newSize}\n");
        WriteAscii(ms, $"/W [1 {wOffset} {wGen}]\n");
        WriteAscii(ms, $"/Index {sb}\n");
        WriteAscii(ms, $"/Prev {doc.StartXrefOffset}\n");

        // Copy Root, Info and ID from trailer
        var rootObj = doc.Trailer.Get("Root");
        if (rootObj is not null)
            WriteAscii(ms, "/Root " + rootObj.ToPdfString() + "\n");
        var infoObj = doc.Trailer.Get("Info");
        if (infoObj is not null)
            WriteAscii(ms, "/Info " + infoObj.ToPdfString() + "\n");
        var idObj = doc.Trailer.Get("ID");
        if (idObj is not null)
            WriteAscii(ms, "/ID " + idObj.ToPdfString() + "\n");

        // /Length is the compressed byte count written between 'stream' and 'endstream'.
        WriteAscii(ms, $"/Length {compressed.Length}\n");
        WriteAscii(ms, "/Filter /FlateDecode\n");

        WriteAscii(ms, ">>\n");
        WriteAscii(ms, "stream\n");
        ms.Write(compressed, 0, compressed.Length);
        WriteAscii(ms, "\nendstream\n");
        WriteAscii(ms, "endobj\n");

        WriteAscii(ms, "startxref\n");
        WriteAscii(ms, $"{xrefOffset}\n");
        WriteAscii(ms, "%%EOF\n");
    }

    /// <summary>
    /// Smallest width from 1 to 5 bytes that holds the value; zero and negative values get 1.
    /// Example: 255 fits in 1, 256 needs 2 and 70000 needs 3.
    /// </summary>
    private static int BytesNeeded(long value)
    {
        if (value <= 0xFF) return 1;
        if (value <= 0xFFFF) return 2;
        if (value <= 0xFFFFFF) return 3;
        if (value <= 0xFFFFFFFFL) return 4;
        return 5;
    }

    private static void WriteFieldBE(byte[] data, ref int pos, long value, int byteCount)
    {
        // Writes the low byteCount bytes of value, most significant first, and advances pos.
        // Example: 0x012345 with width 3 gives 01 23 45; with width 2 the leading 01 is not
        // written.
        for (int i = byteCount - 1; i >= 0; i--)
            data[pos++] = (byte)((value >> (i * 8)) & 0xFF);
    }

    private static void WriteAscii(MemoryStream ms, string text)
    {
        // Keeps only the low 8 bits of each character, so every character is exactly one byte and
        // ms.Position grows by the character count; the offsets recorded for the xref depend on
        // this.
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            bytes[i] = (byte)(text[i] & 0xFF);
        ms.Write(bytes, 0, bytes.Length);
    }
}

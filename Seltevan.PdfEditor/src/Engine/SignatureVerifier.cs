/*
 * Plain property bags for PDF signing with no behaviour of their own. SignatureParams carries the
 * certificate and appearance options in, ByteRangeInfo records where the signature placeholder and
 * byte ranges lie in the file, and SignatureVerificationResult carries back what verification
 * found.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Seltevan.PdfEditor.Engine;

internal class SignatureParams
{
    /// <summary>
    /// Initialised to null! to silence the nullable warning, so it must be assigned before use.
    /// </summary>
    public X509Certificate2 Certificate { get; set; } = null!;
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? ContactInfo { get; set; }
    public string? SignerName { get; set; }
    public bool Visible { get; set; }
    public double RectX { get; set; }
    public double RectY { get; set; }
    public double RectWidth { get; set; }
    public double RectHeight { get; set; }
    /// <summary>
    /// One-based page number that defaults to the first page.
    /// </summary>
    public int PageNumber { get; set; } = 1;
}

internal class ByteRangeInfo
{
    public int ContentsHexStart { get; set; }   // position of the first hex digit, after '<'
    public int ContentsPlaceholderStart { get; set; } // position of '<'
    public int ContentsPlaceholderEnd { get; set; }   // position just after '>'
    public int ByteRangeStart { get; set; }
    public int ByteRangeEnd { get; set; }
    public int TotalFileLength { get; set; }
    /// <summary>
    /// The two offset/length pairs of the /ByteRange array, held as long.
    /// </summary>
    public long Offset1 { get; set; }
    public long Length1 { get; set; }
    public long Offset2 { get; set; }
    public long Length2 { get; set; }
}

internal class SignatureVerificationResult
{
    /// <summary>
    /// IsSigned and IsValid are separate flags, so a document can be reported as signed but not
    /// valid.
    /// </summary>
    public bool IsSigned { get; set; }
    public string? SignerName { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? ContactInfo { get; set; }
    /// <summary>
    /// Nullable dates stay null when no value was set.
    /// </summary>
    public DateTime? SignDate { get; set; }
    public bool IsValid { get; set; }
    public string? ValidationMessage { get; set; }
    public string? CertificateSubject { get; set; }
    public string? CertificateIssuer { get; set; }
    public string? CertificateSerialNumber { get; set; }
    public DateTime? CertificateNotBefore { get; set; }
    public DateTime? CertificateNotAfter { get; set; }
    public bool HasTimestamp { get; set; }
    public DateTime? TimestampDate { get; set; }
}

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Options for digitally signing a PDF document.
    /// </summary>
    public class PdfSignOptions
    {
        /// <summary>X.509 certificate holding the private key.</summary>
        public X509Certificate2 Certificate { get; set; }
        /// <summary>Signing reason, e.g. "I approve this document".</summary>
        public string Reason { get; set; }
        /// <summary>Signing location.</summary>
        public string Location { get; set; }
        /// <summary>Contact information for the signer.</summary>
        public string ContactInfo { get; set; }
        /// <summary>Signer display name.</summary>
        public string SignerName { get; set; }
        /// <summary>True draws a visible signature widget; false (default) creates an invisible signature.</summary>
        public bool Visible { get; set; }
        /// <summary>Visible-signature rectangle in default user space (origin at the page's lower-left).</summary>
        public PdfSignatureRectangle Rectangle { get; set; }
        /// <summary>1-based page number the signature widget is added to.</summary>
        public int PageNumber { get; set; } = 1;
    }

    /// <summary>Simple page-space rectangle, origin at the page's lower-left corner.</summary>
    public class PdfSignatureRectangle
    {
        /// <summary>
        /// Lower-left corner in points, already normalized by the field listing so X and Y are the
        /// minimum corner.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Width and Height are absolute extents, never negative when built from a /Rect array by
        /// the field listing.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Plain value holder with no validation; negative or zero width and height are stored as
        /// given.
        /// </summary>
        public PdfSignatureRectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    /// <summary>Summary of a validated signature.</summary>
    public class PdfSignatureInfo
    {
        /// <summary>True when the signature dictionary has a CMS blob attached.</summary>
        public bool IsSigned { get; set; }
        /// <summary>Signer display name.</summary>
        public string SignerName { get; set; }
        /// <summary>Signer reason (Reason field in the signature dictionary).</summary>
        public string Reason { get; set; }
        /// <summary>Signer location (Location field in the signature dictionary).</summary>
        public string Location { get; set; }
        /// <summary>Signing date (M field in the signature dictionary).</summary>
        public DateTime? SignDate { get; set; }
        /// <summary>True when the cryptographic signature verifies against the covered bytes.</summary>
        public bool IsValid { get; set; }
        /// <summary>Human-readable explanation of validation failures (null when valid).</summary>
        public string ValidationMessage { get; set; }
        /// <summary>Subject DN of the signing certificate.</summary>
        public string CertificateSubject { get; set; }
        /// <summary>Issuer DN of the signing certificate.</summary>
        public string CertificateIssuer { get; set; }
        /// <summary>Serial number of the signing certificate (hex).</summary>
        public string CertificateSerialNumber { get; set; }
        /// <summary>NotBefore of the signing certificate.</summary>
        public DateTime? CertificateNotBefore { get; set; }
        /// <summary>NotAfter of the signing certificate.</summary>
        public DateTime? CertificateNotAfter { get; set; }
        /// <summary>True when an RFC 3161 timestamp token is embedded in the CMS (unsigned attribute).</summary>
        public bool HasTimestamp { get; set; }
        /// <summary>Signing time read from the RFC 3161 timestamp token, when present.</summary>
        public DateTime? TimestampDate { get; set; }
    }
}

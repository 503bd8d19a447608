using System.Collections.Generic;

namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Represents a single PDF/A compliance violation found during validation.
    /// </summary>
    public class PdfAViolation
    {
        /// <summary>
        /// Violation code, e.g. "6.1.2", "6.2.3", "6.3.1", "6.4", "6.5".
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Human-readable description of the violation.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Whether this violation can be automatically fixed by the converter.
        /// </summary>
        public bool CanAutoFix { get; set; }
    }

    /// <summary>
    /// Result of a PDF/A compliance validation.
    /// </summary>
    public class PdfAValidationResult
    {
        /// <summary>
        /// True if the document is fully PDF/A compliant (no violations).
        /// </summary>
        public bool IsCompliant { get; set; }

        /// <summary>
        /// The PDF/A conformance level that was validated against.
        /// </summary>
        public PdfALevel TargetLevel { get; set; }

        /// <summary>
        /// List of violations found. Empty when <see cref="IsCompliant"/> is true.
        /// </summary>
        public List<PdfAViolation> Violations { get; set; } = new List<PdfAViolation>();
    }

    /// <summary>
    /// Result of a PDF/A conversion operation.
    /// </summary>
    public class PdfAConversionResult
    {
        /// <summary>
        /// True if the conversion completed successfully (document is PDF/A compliant afterward).
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The PDF/A conformance level applied during conversion.
        /// </summary>
        public PdfALevel Level { get; set; }

        /// <summary>
        /// Number of violations that were automatically fixed by the converter.
        /// </summary>
        public int ViolationsFixed { get; set; }

        /// <summary>
        /// Violations that could not be auto-fixed. Non-empty when <see cref="Success"/> is false.
        /// </summary>
        public List<PdfAViolation> RemainingViolations { get; set; } = new List<PdfAViolation>();
    }
}

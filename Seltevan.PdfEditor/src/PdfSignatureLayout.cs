#pragma warning disable CS1591

namespace Seltevan.PdfEditor;

/// <summary>Horizontal alignment of a signature appearance inside its field.</summary>
public enum PdfSignatureHorizontalAlignment
{
    /// <summary>Centered horizontally.</summary>
    Center,
    /// <summary>Aligned to the left edge.</summary>
    Left,
    /// <summary>Aligned to the right edge.</summary>
    Right,
}

/// <summary>How a signature appearance is scaled into its field.</summary>
public enum PdfSignatureScaleMode
{
    /// <summary>Fit inside the field while keeping the aspect ratio.</summary>
    FitPreserveAspect,
    /// <summary>Stretch to fill the field.</summary>
    Stretch,
}

/// <summary>Vertical alignment of a signature appearance inside its field.</summary>
public enum PdfSignatureVerticalAlignment
{
    /// <summary>Centered vertically.</summary>
    Middle,
    /// <summary>Aligned to the bottom edge.</summary>
    Bottom,
    /// <summary>Aligned to the top edge.</summary>
    Top,
}

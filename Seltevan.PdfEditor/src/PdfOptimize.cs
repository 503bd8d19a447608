using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor;

/// <summary>Optimization options.</summary>
public class PdfOptimizeOptions
{
    /// <summary>Remove metadata from the document.</summary>
    public bool RemoveMetadata { get; set; }
    /// <summary>Compress uncompressed streams with Flate.</summary>
    public bool CompressStreams { get; set; } = true;
    /// <summary>Remove duplicate image and font objects.</summary>
    public bool RemoveDuplicateObjects { get; set; } = true;
    /// <summary>Downsample oversized images (reduces quality).</summary>
    public bool DownsampleImages { get; set; }
    /// <summary>JPEG quality for re-encoded images, 1-100.</summary>
    public int JpegQuality { get; set; } = 75;
    /// <summary>Maximum image DPI when downsampling.</summary>
    public int MaxImageDpi { get; set; } = 150;
    /// <summary>Use PDF 1.5 object streams for significant compression.</summary>
    public bool UseObjectStreams { get; set; } = true;
}

/// <summary>Optimization result.</summary>
public class PdfOptimizeResult
{
    /// <summary>Original file size in bytes.</summary>
    public long OriginalSize { get; set; }
    /// <summary>Optimized file size in bytes.</summary>
    public long OptimizedSize { get; set; }
    /// <summary>Bytes saved.</summary>
    public long BytesSaved { get; set; }
    /// <summary>Percentage reduction (0-100).</summary>
    public double ReductionPercent { get; set; }
    /// <summary>Streams compressed.</summary>
    public int StreamsCompressed { get; set; }
    /// <summary>Duplicate objects removed.</summary>
    public int DuplicatesRemoved { get; set; }
    /// <summary>Images downsampled.</summary>
    public int ImagesDownsampled { get; set; }
    /// <summary>Unreferenced objects dropped during rewrite.</summary>
    public int UnreferencedObjectsRemoved { get; set; }
}

namespace Seltevan.PdfEditor.Engine;

/// <summary>Script family of CJK text.</summary>
internal enum CjkScript
{
    None,
    HanSimplified,
    HanTraditional,
    Japanese,
    Korean,
}

/// <summary>Kind of item found in a page content stream.</summary>
internal enum ContentItemKind
{
    Path,
    Text,
    Image,
    InlineImage,
    Shading,
}

/// <summary>Target that receives newly written PDF objects.</summary>
internal interface IPdfObjectSink
{
    /// <summary>
    /// Returns a number for a new object, which is then passed to WriteObject or WriteRawStream.
    /// </summary>
    int AllocateObjectNumber();
    void WriteObject(int objNum, PdfObj obj);
    /// <summary>
    /// The stream bytes are passed as given, so any filter named in the dict must already have been
    /// applied.
    /// </summary>
    void WriteRawStream(int objNum, PdfDict dict, byte[] rawStreamBytes);
}

/// <summary>How a path is painted.</summary>
internal enum PathPaint
{
    None,
    Fill,
    Stroke,
    FillStroke,
}

/// <summary>Token kinds produced by the PDF lexer.</summary>
internal enum PdfTokenType
{
    Integer,
    Real,
    Name,
    String,
    HexString,
    Boolean,
    Null,
    ArrayStart,
    ArrayEnd,
    DictStart,
    DictEnd,
    Keyword,
    Eof,
}

/// <summary>Color space used for stamps.</summary>
internal enum StampColorSpace
{
    Rgb,
    Cmyk,
    Gray,
}

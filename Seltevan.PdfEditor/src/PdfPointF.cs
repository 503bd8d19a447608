namespace Seltevan.PdfEditor;

/// <summary>A point with single-precision coordinates.</summary>
public readonly record struct PdfPointF(float X, float Y);

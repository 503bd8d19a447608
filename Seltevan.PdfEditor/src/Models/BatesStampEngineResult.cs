using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor.Models;

/// <summary>
/// Result of one Bates run: the stamp changes to write plus the numbers and digit width used.
/// </summary>
internal class BatesStampEngineResult : StampEngineResult
{
    public int FirstNumber { get; set; }
    public int LastNumber { get; set; }
    public int DigitsUsed { get; set; }
    public List<string> Warnings { get; } = new();
}

/*
 * Collects the output of a stamping run: the number of pages stamped, plus stream and object
 * modifications.
 */
namespace Seltevan.PdfEditor.Engine;

internal class StampEngineResult
{
    public int PagesStamped { get; set; }
    public List<StreamModification> StreamModifications { get; } = new();
    public List<ObjectModification> ObjectModifications { get; } = new();
}

/*
 * Holds one image replacement: object number, new dictionary, stream bytes and raw-stream flag.
 */
namespace Seltevan.PdfEditor.Engine;

internal class ImageStreamReplacement
{
    public int ObjNum { get; set; }
    public PdfDict NewDict { get; set; } = null!;
    public bool IsRawStream { get; set; }
    public byte[] NewStreamData { get; set; } = System.Array.Empty<byte>();
}

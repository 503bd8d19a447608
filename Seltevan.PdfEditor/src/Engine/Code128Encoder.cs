using ZXing.OneD;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Code 128 encoding through ZXing's writer, as module widths.
/// </summary>
internal static class Code128Encoder
{
    /// <summary>
    /// Module widths alternating bar and space, starting with a bar; no quiet zone.
    /// Throws ArgumentException for characters Code 128 cannot carry.
    /// </summary>
    public static int[] Encode(string content)
    {
        bool[] modules = new Code128Writer().encode(content);
        var widths = new List<int>();
        int i = 0;
        while (i < modules.Length)
        {
            int start = i;
            while (i < modules.Length && modules[i] == modules[start]) i++;
            widths.Add(i - start);
        }
        return widths.ToArray();
    }

    /// <summary>Total width of the symbol in modules.</summary>
    public static int ModuleCount(int[] bars) => bars.Sum();
}

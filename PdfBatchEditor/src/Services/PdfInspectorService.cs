namespace PdfBatchEditor.Services;

/// <summary>
/// 透過核心函式庫執行 PDF 結構檢視，回傳文字報告。
/// I/O 操作一律透過背景執行緒執行，避免阻塞 UI。
/// </summary>
public class PdfInspectorService
{
    /// <summary>
    /// 執行結構檢視，將詳細報告字串回傳。
    /// </summary>
    public async Task<string> DumpStructureAsync(string pdfPath, CancellationToken ct = default)
    {
        // A null report becomes "(empty diagnostic)", so callers always get text; the token only
        // stops the work before it starts.
        return await Task.Run(() => Seltevan.PdfEditor.PdfInspector.DumpStructure(pdfPath)?.ToString() ?? "(empty diagnostic)", ct);
    }
}

namespace Seltevan.PdfEditor.Licensing;

/// <summary>
/// Checks made by every public entry point: licensing initialised first, then the evaluation page
/// limit once the document's page count is known.
/// </summary>
internal static class LicenseGuard
{
    /// <summary>Largest document, in pages, that evaluation mode processes.</summary>
    public const int EvaluationPageLimit = 10;

    /// <summary>Throws when <see cref="SeltevanLicense.Initialize"/> has not been called.</summary>
    public static void EnsureInitialized()
    {
        if (SeltevanLicense.State == LicenseState.NotInitialized)
            throw new InvalidOperationException(
                "Seltevan.PdfEditor is not initialized. Call SeltevanLicense.Initialize() first.");
    }

    /// <summary>Throws when a document's page count is over the limit of the current licence.</summary>
    public static void EnforcePageLimit(int pageCount)
    {
        EnsureInitialized();
        if (SeltevanLicense.State != LicenseState.Licensed && pageCount > EvaluationPageLimit)
            throw new InvalidOperationException(
                $"The document has {pageCount} pages; evaluation mode is limited to {EvaluationPageLimit} pages.");
    }
}

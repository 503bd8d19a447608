namespace Seltevan.PdfEditor.Licensing;

/// <summary>
/// Entry point of the library's licensing. <see cref="Initialize"/> must be called once before any
/// other library call. No licence key is held here, so the library runs in
/// <see cref="LicenseState.Evaluation"/>, limited to <see cref="LicenseGuard.EvaluationPageLimit"/>
/// pages a document.
/// </summary>
public static class SeltevanLicense
{
    /// <summary>Current licensing state of the library.</summary>
    public static LicenseState State { get; private set; } = LicenseState.NotInitialized;

    /// <summary>Initializes licensing; without a licence the library runs in evaluation mode.</summary>
    public static void Initialize()
    {
        if (State == LicenseState.NotInitialized)
            State = LicenseState.Evaluation;
    }
}

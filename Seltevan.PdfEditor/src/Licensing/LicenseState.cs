namespace Seltevan.PdfEditor.Licensing;

/// <summary>Current licensing state of the library.</summary>
public enum LicenseState
{
    /// <summary>Licensing has not been initialized yet.</summary>
    NotInitialized,
    /// <summary>Running as a trial.</summary>
    Trial,
    /// <summary>Running in evaluation mode.</summary>
    Evaluation,
    /// <summary>A valid license is active.</summary>
    Licensed,
}

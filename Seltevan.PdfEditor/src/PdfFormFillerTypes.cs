namespace Seltevan.PdfEditor;

/// <summary>
/// Describes a single AcroForm field found in a PDF document.
/// </summary>
public class PdfFormField
{
    /// <summary>Logical name of the field (for example "CustomerName").</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Display name of the field, when one is available.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Form field type — text, checkbox, combo box, list box, or radio button group.</summary>
    public PdfFormFieldType Type { get; set; }

    /// <summary>Current value, if any.</summary>
    public string? Value { get; set; }

    /// <summary>True when the field is marked read-only.</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>Available choice values for combo box, list box, and radio button groups.</summary>
    public List<string> Options { get; set; } = new();

    /// <summary>True when more than one widget shares the same field name.</summary>
    public bool HasDuplicateWidgets { get; set; }
}

/// <summary>
/// Options for filling form fields.
/// </summary>
public class PdfFormFillOptions
{
    /// <summary>
    /// Horizontal alignment for text field values. Applies to all filled text fields.
    /// </summary>
    public PdfFormFieldAlignment TextAlignment { get; set; }

    /// <summary>
    /// When true, widgets that share the same name are filled separately instead of all
    /// receiving the same value. Defaults to false.
    /// </summary>
    public bool SplitDuplicateWidgets { get; set; } = false;
}

/// <summary>
/// Result of a form-fill operation.
/// </summary>
public class PdfFormFillResult
{
    /// <summary>Number of fields that were updated by the fill.</summary>
    public int FieldsFilled { get; set; }

    /// <summary>Number of fields named in the input dictionary that could not be located in the document.</summary>
    public int FieldsNotFound { get; set; }

    /// <summary>Names of fields that were successfully filled.</summary>
    public List<string> FilledFieldNames { get; set; } = new();

    /// <summary>Names of fields from the input dictionary that were not found in the document.</summary>
    public List<string> NotFoundFieldNames { get; set; } = new();

    /// <summary>Non-fatal warnings encountered while filling.</summary>
    public List<string> Warnings { get; set; } = new();
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// How a field's display label is composed.
/// </summary>
public enum FieldNameDisplay
{
    /// <summary>Short field name only, e.g. "Date".</summary>
    ShortName,

    /// <summary>Nearby-text label only, e.g. "Appraisal Date:". Falls back to the short name when no label exists.</summary>
    SmartLabel,

    /// <summary>Combined label, e.g. "Appraisal Date: (Date)".</summary>
    Combined
}

/// <summary>
/// Discovered form field with its type, current value, and metadata.
/// </summary>
public partial class FormField : ObservableObject
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string FieldType { get; set; } = string.Empty;

    [ObservableProperty]
    private FieldNameDisplay _nameDisplay = FieldNameDisplay.SmartLabel;

    [ObservableProperty]
    private string _value = string.Empty;

    public string CurrentValue { get; set; } = string.Empty;

    public List<string> Options { get; set; } = [];

    /// <summary>Human-readable label derived from nearby PDF text (e.g. "Appraisal Date:").</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Semicolon-separated file names where this field was discovered.</summary>
    public string SourceFileNames { get; set; } = string.Empty;

    /// <summary>
    /// Set when this checkbox has widgets on multiple pages (e.g. identical declaration checkboxes on pages 2 and 3).
    /// Checking it also checks the duplicates; they aren't shown in the grid since editing this one updates them.
    /// </summary>
    public bool HasDuplicateWidgets { get; set; }

    /// <summary>Optional Excel column name for mail merge (e.g. "Name", "Customer.FirstName").</summary>
    [ObservableProperty]
    private string _mappedColumn = string.Empty;

    /// <summary>On-state value used when checking: the first option other than "Off", else "Yes".</summary>
    public string CheckedValue =>
        Options.FirstOrDefault(o => !o.Equals("Off", StringComparison.OrdinalIgnoreCase)) ?? "Yes";

    /// <summary>True when this field has a meaningful label (DisplayName differs from the raw field name).</summary>
    public bool HasSmartLabel => DisplayName != Name;

    // The short name and page hint only need parsing once (changes trigger a full model rebuild),
    // so they're computed lazily — Regex parsing here would otherwise run for every field's
    // getter evaluation on each grid rebind.
    private string? _shortName;
    /// <summary>
    /// The leaf component of the field name with list indices removed, e.g. "Pages[0].Page1[0].DateLastActivity[0]" → "DateLastActivity".
    /// </summary>
    public string ShortName => _shortName ??= ParseFieldName(Name).shortName;

    private string? _pageHint;
    /// <summary>
    /// Page number parsed from a "PageN" segment in the field path, e.g. "Pages[0].Page3[0].Whatever[0]" → "p.3".
    /// Empty when the field path doesn't include a page segment. Useful for telling apart otherwise-identical
    /// field names across pages (e.g. two contact address blocks: Page1 vs Page10).
    /// </summary>
    public string PageHint => _pageHint ??= ParseFieldName(Name).pageHint;

    /// <summary>True when a page hint was parsed from the field path.</summary>
    public bool HasPageHint => !string.IsNullOrEmpty(PageHint);

    private static (string shortName, string pageHint) ParseFieldName(string name)
    {
        // Null or empty names come back unchanged, with no page hint.
        if (string.IsNullOrEmpty(name)) return (name, string.Empty);

        // Page hint: first "PageN" segment in the path.
        var pageMatch = System.Text.RegularExpressions.Regex.Match(name, @"\.Page(\d+)\[");
        // Only the first "PageN" segment counts and it must follow a dot, e.g.
        // "Pages[0].Page10[0].X[0]" gives "p.10".
        var pageHint = pageMatch.Success ? $"p.{pageMatch.Groups[1].Value}" : string.Empty;

        // Short name: strip list indices, take last path component.
        var lastDot = name.LastIndexOf('.');
        var shortName = lastDot >= 0 ? name[(lastDot + 1)..] : name;
        // Removes every numeric index, e.g. "DateLastActivity[0]" becomes "DateLastActivity".
        shortName = System.Text.RegularExpressions.Regex.Replace(shortName, @"\[\d+\]", "");

        // Falls back to the full name when the leaf is empty, e.g. a name ending in a dot or a
        // leaf of only "[0]".
        return (string.IsNullOrEmpty(shortName) ? name : shortName, pageHint);
    }

    public bool IsCheckBox =>
        FieldType.Equals("CheckBox", StringComparison.OrdinalIgnoreCase) ||
        FieldType.Equals("Check", StringComparison.OrdinalIgnoreCase) ||
        FieldType.Equals("Boolean", StringComparison.OrdinalIgnoreCase);

    // Any non-checkbox widget with options binds to a combo.
    public bool IsDropDown => !IsCheckBox && Options.Count > 0;

    public bool IsSignature =>
        FieldType.Equals("Signature", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any type not recognised as checkbox, signature or option list is edited as free text.
    /// </summary>
    public bool IsTextInput => !IsCheckBox && !IsDropDown && !IsSignature;

    public bool IsChecked
    {
        // Any value other than empty, "Off", "No", "False" (any case) or "0" reads as checked.
        get => !string.IsNullOrEmpty(Value) &&
               !Value.Equals("Off", StringComparison.OrdinalIgnoreCase) &&
               !Value.Equals("No", StringComparison.OrdinalIgnoreCase) &&
               !Value.Equals("False", StringComparison.OrdinalIgnoreCase) &&
               Value != "0";
        set
        {
            // Checking writes the field's own on-state from its options; unchecking always writes
            // "Off".
            Value = value ? CheckedValue : "Off";
            // Raised even when Value stays the same, e.g. checking a field already "1", since
            // OnValueChanged only fires on an actual change.
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>Shown in the Field column, composed per <see cref="NameDisplay"/>.</summary>
    public string ShownName => NameDisplay switch
    {
        FieldNameDisplay.SmartLabel => HasSmartLabel ? DisplayName : ShortName,
        FieldNameDisplay.Combined => HasSmartLabel ? $"{DisplayName} ({ShortName})" : ShortName,
        _ => ShortName
    };

    /// <summary>
    /// ShownName depends on NameDisplay, so it is raised here; DisplayName and Name are plain
    /// properties and raise nothing.
    /// </summary>
    partial void OnNameDisplayChanged(FieldNameDisplay value) => OnPropertyChanged(nameof(ShownName));

    partial void OnValueChanged(string value)
    {
        OnPropertyChanged(nameof(IsChecked));
    }
}

namespace PdfBatchEditor.Models;

// Form filling: the fill modes, the result, and the audit of a batch data file.

public enum FormMode
{
    /// <summary>One set of values into every selected file.</summary>
    Single,

    /// <summary>One output per row of a CSV/XLSX file.</summary>
    Batch,

    /// <summary>A source file's values applied to other files.</summary>
    Template
}

public class FormFillResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int FieldsFilled { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<(string FileName, string Error)> FileErrors { get; } = [];

    /// <summary>Set by a batch fill only.</summary>
    public BatchDataAudit? BatchAudit { get; set; }
}

/// <summary>
/// How the rows and columns of a batch data file lined up with the form, for the log. Line numbers
/// count the data file's rows from 1.
/// </summary>
public class BatchDataAudit
{
    public string DataSourcePath { get; set; } = string.Empty;
    public int TotalRawRows { get; set; }
    public int HeaderLineNumber { get; set; }
    public int CommentRowsSkipped { get; set; }
    public int BlankRowsSkipped { get; set; }
    public int DataRowsProcessed { get; set; }
    public List<int> CommentLineNumbers { get; } = [];
    public List<int> BlankLineNumbers { get; } = [];
    public List<int> RowsWithNoMappedValues { get; } = [];
    public List<int> RowsWithEmbeddedNewlines { get; } = [];
    public List<string> Headers { get; } = [];
    public List<(string FormField, string CsvColumn)> MappedFields { get; } = [];
    public List<string> UnmappedFormFields { get; } = [];
    public List<string> UnusedCsvColumns { get; } = [];
    public List<string> MissingCsvColumns { get; } = [];
}

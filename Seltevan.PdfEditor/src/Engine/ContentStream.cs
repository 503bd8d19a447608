using System.Globalization;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Represents a single PDF content stream operator with its operands.
/// </summary>
internal class ContentOperator
{
    /// <summary>The operator keyword (e.g., "Tj", "TL", "'", "\"", "Tf", "BT").</summary>
    public string Operator { get; set; } = string.Empty;

    /// <summary>The operands preceding this operator.</summary>
    public List<PdfObj> Operands { get; set; } = new();

    /// <summary>Byte offset of this operator's text in the original stream.</summary>
    public int ByteOffset { get; set; }

    /// <summary>Byte length of this operator (including operands) in the original stream.</summary>
    public int ByteLength { get; set; }

    /// <summary>Raw bytes of the operator when captured verbatim (e.g., inline images).</summary>
    public byte[]? RawBytes { get; set; }

    /// <summary>True if this operator was modified during editing.</summary>
    public bool Modified { get; set; }

    /// <summary>True if this operator was deleted during editing.</summary>
    public bool Deleted { get; set; }

    public bool CrossOpTargetIsExact { get; set; }

    public bool GapCloseEligible { get; set; }

    /// <summary>Original cross-operator width; -1 when not applicable.</summary>
    public int CrossOpOrigWidth { get; set; } = -1;

    /// <summary>Original width used for gap-close; -1 when not applicable.</summary>
    public int GapCloseOrigWidth { get; set; } = -1;

    /// <summary>New width used for gap-close; -1 when not applicable.</summary>
    public int GapCloseNewWidth { get; set; } = -1;

    public string? DecorationHoist { get; set; }

    public int FlowWidthDeltaUnits { get; set; }

    public bool FlowGroupEnd { get; set; }

    public int FlowOrigWidthUnits { get; set; }

    public string? DecodedTextOverride { get; set; }
}

/// <summary>
/// Parses a content stream into a list of operators with their operands.
/// Non-destructive: records byte offsets so unmodified operators can be re-emitted verbatim.
/// </summary>
internal class ContentStreamParser
{
    /// <summary>
    /// Parses the given content stream data into a list of operators.
    /// </summary>
    public static List<ContentOperator> Parse(byte[] data)
    {
        var operators = new List<ContentOperator>();
        var tokenizer = new PdfTokenizer(data);
        var operands = new List<PdfObj>();
        // Start of the pending operator's bytes; reset to the first operand's position so
        // whitespace and comments before it are not counted in ByteOffset.
        int opStart = 0;

        while (true)
        {
            // Skipping first means beforePos points at the real token, which operand offsets rely
            // on.
            tokenizer.SkipWhitespaceAndComments();
            int beforePos = tokenizer.Position;

            if (tokenizer.Position >= tokenizer.Length)
                break;

            var token = tokenizer.NextToken();

            if (token.Type == PdfTokenType.Eof)
                break;

            if (token.Type == PdfTokenType.Keyword)
            {
                string keyword = token.Value;

                // Handle inline image (BI ... ID data EI)
                if (keyword == "BI")
                {
                    // Inline images have format: BI <dict entries> ID <binary data> EI
                    // We need to find the EI terminator and skip the binary data
                    int biStart = opStart;
                    // The image data is binary and cannot be tokenized, so the raw span from the
                    // first dictionary operand (or BI) through EI is copied verbatim into
                    // RawBytes.
                    SkipInlineImage(tokenizer);
                    int biEnd = tokenizer.Position;
                    // opStart here is the start of BI itself or of any operands that preceded it,
                    // so those operands are included in the span.
                    int biLength = biEnd - biStart;

                    byte[] biRaw = new byte[biLength];
                    Array.Copy(data, biStart, biRaw, 0, biLength);

                    operators.Add(new ContentOperator
                    {
                        Operator = "BI",
                        Operands = new List<PdfObj>(operands),
                        ByteOffset = biStart,
                        ByteLength = biLength,
                        RawBytes = biRaw
                    });
                    operands.Clear();
                    opStart = tokenizer.Position;
                    continue;
                }

                // An operator's span runs from its first operand (or the keyword if it has none)
                // to just past the keyword, so whitespace after it falls outside every span.
                int opEnd = tokenizer.Position;
                int opLength = opEnd - opStart;

                operators.Add(new ContentOperator
                {
                    Operator = keyword,
                    Operands = new List<PdfObj>(operands),
                    ByteOffset = opStart,
                    ByteLength = opLength
                });
                operands.Clear();
                opStart = tokenizer.Position;
            }
            else
            {
                // Only the first operand fixes the start; later operands extend the same span up
                // to the keyword.
                if (operands.Count == 0)
                    opStart = beforePos;
                // Arrays and dictionaries are read recursively here, so one operand may consume
                // many tokens.
                var obj = TokenToObj(token, tokenizer);
                operands.Add(obj);
            }
        }

        return operators;
    }

    private static PdfObj TokenToObj(PdfToken token, PdfTokenizer tokenizer)
    {
        switch (token.Type)
        {
            case PdfTokenType.Integer:
                return new PdfInt(long.Parse(token.Value, CultureInfo.InvariantCulture));
            case PdfTokenType.Real:
                return new PdfReal(double.Parse(token.Value, CultureInfo.InvariantCulture));
            case PdfTokenType.Name:
                return new PdfName(token.Value);
            case PdfTokenType.String:
                return new PdfStr(token.Value, false);
            case PdfTokenType.HexString:
                return new PdfStr(token.Value, true);
            case PdfTokenType.Boolean:
                return new PdfBool(token.Value == "true");
            case PdfTokenType.Null:
                return PdfNull.Instance;
            case PdfTokenType.ArrayStart:
                return ParseArray(tokenizer);
            case PdfTokenType.DictStart:
                return ParseDict(tokenizer);
            default:
                // Unexpected tokens such as a stray close bracket are kept as names rather than
                // failing the parse.
                return new PdfName(token.Value);
        }
    }

    private static PdfArray ParseArray(PdfTokenizer tokenizer)
    {
        var items = new List<PdfObj>();
        while (true)
        {
            var next = tokenizer.PeekToken();
            if (next.Type == PdfTokenType.ArrayEnd)
            {
                tokenizer.NextToken();
                break;
            }
            // An unterminated array ends at end of data with whatever items were read.
            if (next.Type == PdfTokenType.Eof)
                break;

            var token = tokenizer.NextToken();
            items.Add(TokenToObj(token, tokenizer));
        }
        return new PdfArray(items);
    }

    private static PdfDict ParseDict(PdfTokenizer tokenizer)
    {
        var dict = new PdfDict();
        while (true)
        {
            var key = tokenizer.PeekToken();
            if (key.Type == PdfTokenType.DictEnd)
            {
                tokenizer.NextToken();
                break;
            }
            if (key.Type == PdfTokenType.Eof)
                break;

            var keyToken = tokenizer.NextToken();
            // A non-name key stops the dictionary; the offending token and its value are consumed
            // and dropped.
            if (keyToken.Type != PdfTokenType.Name)
                break;

            var valueToken = tokenizer.NextToken();
            var value = TokenToObj(valueToken, tokenizer);
            dict.Set(keyToken.Value, value);
        }
        return dict;
    }

    /// <summary>
    /// Skips past inline image data (BI ... ID <binary> EI).
    /// The BI keyword has already been consumed.
    /// </summary>
    private static void SkipInlineImage(PdfTokenizer tokenizer)
    {
        // Read dictionary entries until we hit ID keyword
        byte[] d = tokenizer.Data;
        while (tokenizer.Position < tokenizer.Length)
        {
            tokenizer.SkipWhitespaceAndComments();
            int pos = tokenizer.Position;
            // ID is matched on raw bytes, not as a token, because the bytes after it are binary
            // and must not be tokenized.
            if (pos + 1 < d.Length && d[pos] == (byte)'I' && d[pos + 1] == (byte)'D')
            {
                // Found ID - skip past it and one whitespace byte
                tokenizer.Position = pos + 2;
                if (tokenizer.Position < tokenizer.Length)
                    tokenizer.Position++; // skip single whitespace after ID
                break;
            }
            tokenizer.NextToken(); // consume key or value token
        }

        // Now scan for EI terminator
        while (tokenizer.Position + 2 < tokenizer.Length)
        {
            // EI counts only when preceded by whitespace and followed by whitespace, a delimiter
            // or end of data, so an "EI" byte pair inside the binary data is less likely to end
            // the image early.
            if (IsWhitespace(d[tokenizer.Position]) &&
                d[tokenizer.Position + 1] == (byte)'E' &&
                d[tokenizer.Position + 2] == (byte)'I')
            {
                int afterEi = tokenizer.Position + 3;
                if (afterEi >= tokenizer.Length || IsWhitespace(d[afterEi]) ||
                    IsDelimiter(d[afterEi]))
                {
                    tokenizer.Position = afterEi;
                    return;
                }
            }
            tokenizer.Position++;
        }

        // EOF without EI - advance to end
        tokenizer.Position = tokenizer.Length;
    }

    private static bool IsWhitespace(byte c)
    {
        // PDF whitespace: NUL, tab, line feed, form feed, carriage return and space.
        return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
    }

    private static bool IsDelimiter(byte c)
    {
        return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '/' || c == '%';
    }
}

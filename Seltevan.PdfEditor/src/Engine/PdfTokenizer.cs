using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// One lexical token of PDF syntax. Value holds names without the slash and with #xx decoded,
/// literal strings unescaped, hex strings as their digits only, numbers and keywords as written,
/// one char per byte (Latin-1).
/// </summary>
internal readonly struct PdfToken
{
    public PdfTokenType Type { get; }
    public string Value { get; }

    public PdfToken(PdfTokenType type, string value)
    {
        Type = type;
        Value = value;
    }

    public override string ToString() => Type switch
    {
        PdfTokenType.Name => "Name /" + Value,
        PdfTokenType.String => "String (" + Value + ")",
        PdfTokenType.HexString => "HexString <" + Value + ">",
        PdfTokenType.Eof => "Eof",
        _ => Type + " " + Value,
    };
}

/// <summary>
/// PDF lexer over a byte array. After a token, Position is just past its last byte;
/// whitespace and comments are skipped before a token, never after it.
/// </summary>
internal sealed class PdfTokenizer
{
    // Byte classes: 1 = whitespace, 2 = delimiter, 0 = regular.
    private static readonly byte[] CharClass = BuildCharClass();

    private readonly byte[] _data;
    private char[] _buf = new char[256];
    private int _len;

    // The last token lexed, keyed by the position it was lexed from, so a PeekToken followed
    // by NextToken lexes once.
    private int _cacheStart = -1;
    private int _cacheEnd;
    private PdfToken _cached;

    public PdfTokenizer(byte[] data, int position = 0)
    {
        _data = data;
        Position = position;
    }

    public int Position { get; set; }
    public int Length => _data.Length;
    public byte[] Data => _data;

    /// <summary>Returns the next token without consuming it.</summary>
    public PdfToken PeekToken()
    {
        int start = Position;
        var token = NextToken();
        Position = start;
        return token;
    }

    public PdfToken NextToken()
    {
        int start = Position;
        if (start == _cacheStart)
        {
            Position = _cacheEnd;
            return _cached;
        }
        var token = Lex();
        _cacheStart = start;
        _cacheEnd = Position;
        _cached = token;
        return token;
    }

    public void SkipWhitespaceAndComments()
    {
        var d = _data;
        int i = Position;
        while (i < d.Length)
        {
            byte b = d[i];
            if (CharClass[b] == 1) i++;
            else if (b == (byte)'%')
            {
                while (i < d.Length && d[i] != (byte)'\r' && d[i] != (byte)'\n') i++;
            }
            else break;
        }
        Position = i;
    }

    public byte[] ReadStreamBytes(int start, int length) => _data.AsSpan(start, length).ToArray();

    /// <summary>Moves Position just past the next occurrence of keyword, or to the end.</summary>
    public void SkipToAfterKeyword(string keyword)
    {
        int idx = _data.AsSpan(Position).IndexOf(Encoding.ASCII.GetBytes(keyword));
        Position = idx < 0 ? _data.Length : Position + idx + keyword.Length;
    }

    private PdfToken Lex()
    {
        SkipWhitespaceAndComments();
        var d = _data;
        int p = Position;
        if (p >= d.Length) return new PdfToken(PdfTokenType.Eof, string.Empty);

        switch (d[p])
        {
            case (byte)'/': return ReadName(p + 1);
            case (byte)'(': return ReadLiteralString(p + 1);
            case (byte)'<':
                if (p + 1 < d.Length && d[p + 1] == (byte)'<')
                {
                    Position = p + 2;
                    return new PdfToken(PdfTokenType.DictStart, "<<");
                }
                return ReadHexString(p + 1);
            case (byte)'>':
                if (p + 1 < d.Length && d[p + 1] == (byte)'>')
                {
                    Position = p + 2;
                    return new PdfToken(PdfTokenType.DictEnd, ">>");
                }
                Position = p + 1;
                return new PdfToken(PdfTokenType.Keyword, ">");
            case (byte)'[':
                Position = p + 1;
                return new PdfToken(PdfTokenType.ArrayStart, "[");
            case (byte)']':
                Position = p + 1;
                return new PdfToken(PdfTokenType.ArrayEnd, "]");
            case (byte)'{':
            case (byte)'}':
            case (byte)')':
                // No token kind of their own: PostScript braces and a stray ')' are one-char keywords.
                Position = p + 1;
                return new PdfToken(PdfTokenType.Keyword, ((char)d[p]).ToString());
        }
        return ReadRegular(p);
    }

    /// <summary>A run of regular bytes: a number, true/false/null, or a keyword.</summary>
    private PdfToken ReadRegular(int start)
    {
        var d = _data;
        int end = start;
        while (end < d.Length && CharClass[d[end]] == 0) end++;
        Position = end;
        string text = Encoding.Latin1.GetString(d, start, end - start);

        int i = start;
        if (d[i] == (byte)'+' || d[i] == (byte)'-') i++;
        int digits = 0, dots = 0;
        for (; i < end; i++)
        {
            if (d[i] >= (byte)'0' && d[i] <= (byte)'9') digits++;
            else if (d[i] == (byte)'.') dots++;
            else break;
        }
        if (i == end && digits > 0 && dots <= 1)
            // Integers too long for a long are read as reals.
            return new PdfToken(dots == 1 || digits > 18 ? PdfTokenType.Real : PdfTokenType.Integer, text);

        return text switch
        {
            "true" or "false" => new PdfToken(PdfTokenType.Boolean, text),
            "null" => new PdfToken(PdfTokenType.Null, text),
            _ => new PdfToken(PdfTokenType.Keyword, text),
        };
    }

    private PdfToken ReadName(int i)
    {
        var d = _data;
        _len = 0;
        while (i < d.Length && CharClass[d[i]] == 0)
        {
            byte b = d[i++];
            if (b == (byte)'#' && i + 1 < d.Length)
            {
                int hi = Hex(d[i]), lo = Hex(d[i + 1]);
                if (hi >= 0 && lo >= 0)
                {
                    b = (byte)((hi << 4) | lo);
                    i += 2;
                }
            }
            Put(b);
        }
        Position = i;
        return new PdfToken(PdfTokenType.Name, new string(_buf, 0, _len));
    }

    /// <summary>Reads a literal string after its '('; an unterminated one ends at the data's end.</summary>
    private PdfToken ReadLiteralString(int i)
    {
        var d = _data;
        _len = 0;
        int depth = 1;
        while (i < d.Length)
        {
            byte b = d[i++];
            if (b == (byte)'(') depth++;
            else if (b == (byte)')')
            {
                if (--depth == 0) break;
            }
            else if (b == (byte)'\r')
            {
                // An end of line in the string (CR, LF or CRLF) reads as a single LF.
                if (i < d.Length && d[i] == (byte)'\n') i++;
                b = (byte)'\n';
            }
            else if (b == (byte)'\\')
            {
                if (i >= d.Length) break;
                b = d[i++];
                switch (b)
                {
                    case (byte)'n': b = (byte)'\n'; break;
                    case (byte)'r': b = (byte)'\r'; break;
                    case (byte)'t': b = (byte)'\t'; break;
                    case (byte)'b': b = (byte)'\b'; break;
                    case (byte)'f': b = (byte)'\f'; break;
                    case (byte)'\r':
                        // Backslash before an end of line continues the string on the next line.
                        if (i < d.Length && d[i] == (byte)'\n') i++;
                        continue;
                    case (byte)'\n':
                        continue;
                    default:
                        if (b >= (byte)'0' && b <= (byte)'7')
                        {
                            int v = b - '0';
                            for (int k = 0; k < 2 && i < d.Length && d[i] >= (byte)'0' && d[i] <= (byte)'7'; k++)
                                v = v * 8 + (d[i++] - '0');
                            b = (byte)v;
                        }
                        // Any other escaped byte, '(' ')' '\' included, stands for itself.
                        break;
                }
            }
            Put(b);
        }
        Position = i;
        return new PdfToken(PdfTokenType.String, new string(_buf, 0, _len));
    }

    /// <summary>Reads a hex string after its '&lt;', keeping only the hex digits.</summary>
    private PdfToken ReadHexString(int i)
    {
        var d = _data;
        _len = 0;
        while (i < d.Length && d[i] != (byte)'>')
        {
            if (Hex(d[i]) >= 0) Put(d[i]);
            i++;
        }
        Position = i < d.Length ? i + 1 : i;
        return new PdfToken(PdfTokenType.HexString, new string(_buf, 0, _len));
    }

    private void Put(byte b)
    {
        if (_len == _buf.Length) Array.Resize(ref _buf, _buf.Length * 2);
        _buf[_len++] = (char)b;
    }

    private static int Hex(byte b)
    {
        if (b >= (byte)'0' && b <= (byte)'9') return b - '0';
        if (b >= (byte)'a' && b <= (byte)'f') return b - 'a' + 10;
        if (b >= (byte)'A' && b <= (byte)'F') return b - 'A' + 10;
        return -1;
    }

    private static byte[] BuildCharClass()
    {
        var t = new byte[256];
        foreach (byte b in new byte[] { 0, 9, 10, 12, 13, 32 }) t[b] = 1;
        foreach (char c in "()<>[]{}/%") t[c] = 2;
        return t;
    }
}

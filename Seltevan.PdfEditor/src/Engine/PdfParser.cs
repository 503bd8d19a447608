using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// PDF object parser. Converts tokens into PdfObj tree.
    /// </summary>
    internal class PdfParser
    {
        private readonly PdfTokenizer _tokenizer;

        public PdfParser(PdfTokenizer tokenizer)
        {
            _tokenizer = tokenizer;
        }

        /// <summary>Parse a single PDF object starting at current tokenizer position.</summary>
        public PdfObj ParseObject()
        {
            var token = _tokenizer.NextToken();
            return ParseFromToken(token);
        }

        private PdfObj ParseFromToken(PdfToken token)
        {
            switch (token.Type)
            {
                case PdfTokenType.Integer:
                    long num = long.Parse(token.Value, CultureInfo.InvariantCulture);
                    // Could be: integer first in a "num num R" triple
                    if (_tokenizer.PeekToken().Type == PdfTokenType.Integer)
                    {
                        // Save position so it can be restored if this is not a reference
                        int checkpoint = _tokenizer.Position;
                        var secondToken = _tokenizer.NextToken(); // gen number candidate
                        var thirdToken = _tokenizer.PeekToken(); // should be R keyword
                        if (thirdToken.Type == PdfTokenType.Keyword && thirdToken.Value == "R")
                        {
                            _tokenizer.NextToken(); // consume R
                            // The generation is parsed only once the R is confirmed; the object
                            // number is cast down from long to int.
                            int gen = int.Parse(secondToken.Value, CultureInfo.InvariantCulture);
                            return new PdfRef((int)num, gen);
                        }
                        // Not a reference — restore position so second token is seen independently
                        _tokenizer.Position = checkpoint;
                    }
                    return new PdfInt(num);

                case PdfTokenType.Real:
                    return new PdfReal(double.Parse(token.Value, CultureInfo.InvariantCulture));

                case PdfTokenType.Name:
                    return new PdfName(token.Value);

                case PdfTokenType.String:
                    // The string token is taken to be already unescaped and Latin-1 decoded by the
                    // tokenizer.
                    return new PdfStr(token.Value); // isHex = false

                case PdfTokenType.HexString:
                    return new PdfStr(token.Value, isHex: true);

                case PdfTokenType.Boolean:
                    return new PdfBool(token.Value == "true");

                case PdfTokenType.Null:
                    return PdfNull.Instance;

                case PdfTokenType.ArrayStart:
                    return ParseArray();

                case PdfTokenType.DictStart:
                    return ParseDict();

                case PdfTokenType.Keyword:
                    // Other keywords are returned as PdfName
                    return new PdfName(token.Value);

                default:
                    throw new InvalidOperationException($"Unexpected token: {token}");
            }
        }

        private PdfArray ParseArray()
        {
            var items = new List<PdfObj>();
            while (true)
            {
                var peek = _tokenizer.PeekToken();
                if (peek.Type == PdfTokenType.ArrayEnd)
                {
                    _tokenizer.NextToken();
                    break;
                }
                // End of file before ']' or '>>' gives back what was parsed, so truncated input
                // does not loop forever.
                if (peek.Type == PdfTokenType.Eof)
                    break;
                items.Add(ParseObject());
            }
            return new PdfArray(items);
        }

        private PdfDict ParseDict()
        {
            var dict = new PdfDict();
            while (true)
            {
                var peek = _tokenizer.PeekToken();
                if (peek.Type == PdfTokenType.DictEnd)
                {
                    _tokenizer.NextToken();
                    break;
                }
                if (peek.Type == PdfTokenType.Eof)
                    break;
                var key = _tokenizer.NextToken(); // name token
                // Keys must be names; any other token fails here instead of turning the dictionary
                // into bad data.
                if (key.Type != PdfTokenType.Name)
                    throw new InvalidOperationException($"Expected name key in dict, got: {key}");
                var value = ParseObject();
                dict.Set(key.Value, value);
            }
            return dict;
        }

        /// <summary>
        /// Parse an indirect object body: after "N G obj" has been consumed,
        /// parse the dict/array/etc. If followed by "stream", parse stream data.
        /// </summary>
        public PdfObj ParseIndirectObjectBody()
        {
            var obj = ParseObject(); // dict or array or scalar or ref

            // Skip whitespace/comments after parsing the body object
            _tokenizer.SkipWhitespaceAndComments();
            var peek = _tokenizer.PeekToken();
            if (peek.Type == PdfTokenType.Keyword && peek.Value == "stream")
            {
                _tokenizer.NextToken(); // consume "stream"

                // After "stream": LF or CRLF, then data
                int dataStart = _tokenizer.Position;
                // Skip the EOL after "stream"
                if (dataStart < _tokenizer.Length && _tokenizer.Data[dataStart] == 0x0D) dataStart++;
                if (dataStart < _tokenizer.Length && _tokenizer.Data[dataStart] == 0x0A) dataStart++;
                _tokenizer.Position = dataStart;

                var dict = obj as PdfDict ?? throw new InvalidOperationException("Stream object must have a dictionary");

                // Use a direct /Length if present, otherwise scan for endstream
                int length = 0;
                // Only a direct integer /Length counts; an indirect /Length falls back to scanning
                // for endstream.
                if (dict.Get("Length") is PdfInt li) length = (int)li.Value;

                byte[] data;
                // A zero, negative or overrunning length also switches to the scan.
                if (length > 0 && dataStart + length <= _tokenizer.Length)
                {
                    data = _tokenizer.ReadStreamBytes(dataStart, length);
                    _tokenizer.Position = dataStart + length;
                }
                else
                {
                    // Fallback: scan for "endstream"
                    data = ScanForEndstream(dataStart);
                }

                // Consume "endstream"
                _tokenizer.SkipToAfterKeyword("endstream");

                return new PdfStream(dict, data) { DataOffset = dataStart };
            }
            else if (peek.Type == PdfTokenType.Keyword && peek.Value == "endobj")
            {
                _tokenizer.NextToken(); // consume endobj
            }

            return obj;
        }

        private byte[] ScanForEndstream(int start)
        {
            // Scan bytes for "endstream" (after stripping trailing EOL before it)
            byte[] needle = Encoding.ASCII.GetBytes("endstream");
            byte[] endobj = Encoding.ASCII.GetBytes("endobj");
            int i = start;
            var data = _tokenizer.Data;

            // Find an "endstream" that is followed by "endobj" (or the end of the data).
            while (i + needle.Length <= data.Length)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (data[i + j] != needle[j]) { match = false; break; }
                }
                if (match)
                {
                    int end = i;
                    // Check what follows: after endstream could be whitespace then endobj.
                    int afterEnd = i + needle.Length;
                    while (afterEnd < data.Length &&
                           (data[afterEnd] == (byte)' ' || data[afterEnd] == (byte)'\r' ||
                            data[afterEnd] == (byte)'\n' || data[afterEnd] == (byte)'\t'))
                        afterEnd++;

                    bool followedByEndobj = false;
                    if (afterEnd + endobj.Length <= data.Length)
                    {
                        bool m2 = true;
                        for (int j = 0; j < endobj.Length; j++)
                            if (data[afterEnd + j] != endobj[j]) { m2 = false; break; }
                        if (m2) followedByEndobj = true;
                    }
                    else
                    {
                        // Too few bytes left for "endobj" counts as a match, which lets a stream
                        // cut off at the end of the file be read.
                        followedByEndobj = true; // near end of file
                    }

                    if (followedByEndobj)
                    {
                        // A single end-of-line (CRLF, LF or CR) before endstream is trimmed.
                        if (end > start && data[end - 1] == (byte)'\n')
                            end--;
                        if (end > start && data[end - 1] == (byte)'\r')
                            end--;
                        var result = new byte[end - start];
                        Buffer.BlockCopy(data, start, result, 0, result.Length);
                        return result;
                    }
                }
                i++;
            }

            // Last resort fallback: return remaining bytes
            var remaining = new byte[data.Length - start];
            Buffer.BlockCopy(data, start, remaining, 0, remaining.Length);
            return remaining;
        }
    }
}

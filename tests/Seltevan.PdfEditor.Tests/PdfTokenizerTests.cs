/*
 * Checks the low-level PDF lexer and the object parser on hand-written byte strings decoded as
 * Latin1. Literal string tests fix the unescaping rules and the exact Position where each token
 * ends. Parser tests cover name and hex-string escapes, indirect references, and where stream data
 * starts and stops. Tok is the common entry point that turns source text into a PdfTokenizer.
 */
using System.Text;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor.Tests;

public class PdfTokenizerTests
{
    private static PdfTokenizer Tok(string s) => new(Encoding.Latin1.GetBytes(s));

    [Theory]
    [InlineData("(a(b)c) x", "a(b)c")]
    [InlineData(@"(\(\)\\\n\t\q) x", "()\\\n\tq")]
    [InlineData(@"(\101\7\0053) x", "A\u0007\u00053")]
    [InlineData("(a\\\r\nb\r\nc\rd) x", "ab\nc\nd")]
    public void LiteralStringIsUnescapedAndEndsAtItsParenthesis(string src, string expected)
    {
        var tok = Tok(src);
        var t = tok.NextToken();
        Assert.Equal(PdfTokenType.String, t.Type);
        Assert.Equal(expected, t.Value);
        // The token ends right after the closing parenthesis, before the trailing " x".
        Assert.Equal(src.Length - 2, tok.Position);
    }

    [Theory]
    [InlineData("(abc")]
    [InlineData("(abc\\")]
    public void UnterminatedStringEndsAtDataEnd(string src)
    {
        var tok = Tok(src);
        Assert.Equal("abc", tok.NextToken().Value);
        // An unterminated string runs to the end of the data, and the next token is Eof.
        Assert.Equal(src.Length, tok.Position);
        Assert.Equal(PdfTokenType.Eof, tok.NextToken().Type);
    }

    [Fact]
    public void NamesAndHexStringsDecodeThroughParser()
    {
        // In the name, #20 decodes to a space and #2f to a slash. The hex string skips whitespace,
        // and its odd last digit "4" is read as 0x40.
        var dict = (PdfDict)new PdfParser(Tok("<</A#20B#2f <41 4\n2 4>>>")).ParseObject();
        var str = (PdfStr)dict.Get("A B/")!;
        Assert.True(str.IsHex);
        Assert.Equal(new byte[] { 0x41, 0x42, 0x40 }, str.GetBytes());
        Assert.Equal("AB@", str.DecodeText());
    }

    [Fact]
    public void PeekDoesNotConsumeAndReferencesParse()
    {
        var tok = Tok("[1 2 0 R 3]");
        tok.NextToken();
        Assert.Equal("1", tok.PeekToken().Value);
        // Position stays at 1, just past '[', because peeking does not consume the token.
        Assert.Equal(1, tok.Position);
        Assert.Equal(PdfTokenType.Integer, tok.NextToken().Type);

        var arr = (PdfArray)new PdfParser(Tok("[1 2 0 R 3]")).ParseObject();
        // "2 0 R" comes back as a single reference item, not three numbers.
        Assert.Equal(new[] { "1", "2 0 R", "3" }, arr.Items.Select(i => i.ToPdfString()));
    }

    [Fact]
    public void StreamDataStartsAfterKeywordEol()
    {
        var tok = Tok("<</Length 3>> stream\r\nabc\r\nendstream endobj");
        var s = (PdfStream)new PdfParser(tok).ParseIndirectObjectBody();
        // The CRLF after the keyword "stream" is not part of the data, and a direct /Length 3
        // reads exactly "abc".
        Assert.Equal("abc"u8.ToArray(), s.RawData);
        // An indirect /Length makes the parser scan for endstream; only the one EOL before it is cut.
        var scanned = (PdfStream)new PdfParser(Tok("<</Length 9 0 R>> stream\nab\n\n\r\nendstream endobj")).ParseIndirectObjectBody();
        Assert.Equal("ab\n\n"u8.ToArray(), scanned.RawData);
    }
}

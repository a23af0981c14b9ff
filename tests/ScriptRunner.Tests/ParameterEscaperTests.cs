/*
 * Checks that escaping puts a backtick before PowerShell-special characters according to quote
 * state. Single-quoted text is left alone, double-quoted text has only $ and backtick escaped, and
 * null or blank input passes through unchanged.
 */
using PowerShellScriptRunner;
using Xunit;

namespace ScriptRunner.Tests
{
    public class ParameterEscaperTests
    {
        [Theory]
        [InlineData("-a b;c$d", "-a b`;c`$d")]
        [InlineData("-a 'x;$y\"z'", "-a 'x;$y\"z'")]
        [InlineData("-a \"x;$y`z\" ;", "-a \"x;`$y``z\" `;")]
        [InlineData("a`\"b;", "a``\"b;")]
        [InlineData("-A:\"x y\" -B:z c:d", "-A:\"x y\" -B:z c`:d")]
        [InlineData("--x -y", "-`-x -y")]
        [InlineData("  ", "  ")]
        [InlineData(null, null)]
        public void EscapesByQuoteState(string input, string expected)
        {
            Assert.Equal(expected, ParameterEscaper.Escape(input));
        }
    }
}

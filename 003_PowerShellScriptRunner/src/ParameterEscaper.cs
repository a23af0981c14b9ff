/*
 * Escapes a raw PowerShell parameter string in one pass, character by character, putting a
 * backtick before any character PowerShell would otherwise read as syntax. A three-state machine
 * tracks whether the walk is outside quotes, inside single quotes or inside double quotes, and
 * each state has its own escape rule. The state changes only after the current character has been
 * judged and written. The whole pass runs in the constructor, so GetEscapedParameters only returns
 * the finished buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Lordalix.Logging;


namespace PowerShellScriptRunner
{
    public class ParameterEscaper
    {
        private const char Backtick = '`';
        private const char SingleQuote = '\'';
        private const char DoubleQuote = '"';
        private const char hyphen = '-';

        private enum EscapingState
        {
            OutsideQuotes,
            InsideSingleQuote,
            InsideDoubleQuote
        }

        /// <summary>
        /// Null, empty or whitespace-only input is returned unchanged and no escaper is built.
        /// </summary>
        public static string Escape(string parameters)
        {
            if (!String.IsNullOrWhiteSpace(parameters))
            {
                var escaper = new ParameterEscaper(parameters);
                return escaper.GetEscapedParameters();
            }
            return parameters;
        }
        
        private readonly string powershellParameters;
        private char currentChar;
        private char previousChar;
        private EscapingState state;

        private readonly StringBuilder escapedParameters = new StringBuilder();
        /// <summary>
        /// Outside quotes each of these characters gets a backtick in front, so a;b becomes a`;b
        /// and $x becomes `$x.
        /// </summary>
        private readonly List<char> CharsToEscapeOutsideQuotes = new List<char> { ';','$','<','>','{','}','|','#','`','&','.','+',':','@','\\', '(', ')' };
        /// <summary>
        /// Inside double quotes only variable expansion and the backtick itself are neutralised, so
        /// "a$b" becomes "a`$b".
        /// </summary>
        private readonly List<char> CharsToEscapeInsideDoubleQuotes = new List<char> { '$', '`' };

        public ParameterEscaper(string powershellParameters = "")
        {
            this.powershellParameters = powershellParameters;
            EscapeParameters();
        }

        public string GetEscapedParameters()
        {
            return escapedParameters.ToString();
        }

        private void EscapeParameters()
        {
            // Order matters here. NeedsEscape sees the state left by the previous character, so an
            // opening quote is judged as unquoted text: quotes are in neither list, so the quote
            // passes through and only then switches the state. previousChar is set last, so the
            // double-hyphen check compares against the prior input character.
            foreach (var item in powershellParameters)
            {
                currentChar = item;
                if (NeedsEscape())
                {
                    escapedParameters.Append(Backtick);
                }
                escapedParameters.Append(currentChar);
                UpdateState();
                previousChar = currentChar;
            }
        }

        private bool NeedsEscape()
        {
            switch (state)
            {
                case EscapingState.OutsideQuotes:
                    return NeedsEscapeOutsideQuotes();
                case EscapingState.InsideDoubleQuote:
                    return NeedsEscapeInsideDoubleQuotes();
                case EscapingState.InsideSingleQuote:
                    // Single-quoted text is literal in PowerShell, so nothing between single
                    // quotes is changed.
                    return false;
                default:
                    throw new InvalidOperationException("unknown escaping state");
            }
        }

        private void UpdateState()
        {
            switch (state)
            {
                case EscapingState.OutsideQuotes:

                    if (currentChar == DoubleQuote) { state = EscapingState.InsideDoubleQuote; return; }
                    if (currentChar == SingleQuote) { state = EscapingState.InsideSingleQuote; return; }
                    break;

                case EscapingState.InsideDoubleQuote:
                    if (currentChar == DoubleQuote) { state = EscapingState.OutsideQuotes; return; }
                    break;

                case EscapingState.InsideSingleQuote:
                    if (currentChar == SingleQuote) { state = EscapingState.OutsideQuotes; return; }
                    break;

                default:
                    throw new InvalidOperationException("unknown escaping state");
            }
        }

        private bool NeedsEscapeOutsideQuotes()
        {
            // A colon that ends a parameter name binds the value to it, so "-key:value" stays as typed.
            if (currentChar == ':' && Regex.IsMatch(escapedParameters.ToString(), @"(^|\s)-\w+$")) { return false; }
            if (CharsToEscapeOutsideQuotes.Contains(currentChar)) { return true; }
            // The second of two adjacent hyphens is escaped, so -- becomes -`-.
            if (currentChar == hyphen && previousChar == hyphen) { return true; }

            return false;
        }

        private bool NeedsEscapeInsideDoubleQuotes()
        {
            if (CharsToEscapeInsideDoubleQuotes.Contains(currentChar)) { return true; }

            return false;
        }
    }
}

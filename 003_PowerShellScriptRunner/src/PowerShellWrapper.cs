/*
 * Runs a PowerShell script file in its own PowerShell instance and collects what it produced.
 * RunScript builds one statement that calls the script by its quoted full path with the
 * parameters, escaped unless told otherwise. The statement folds streams 2 to 6 into the output
 * and then emits the exit code as the last object. After Invoke, that last object is parsed into
 * ScriptExitCode and removed, the rest becomes ResultMessages, and HadErrors copies the instance's
 * flag. Error records raised during the run are also appended to AdditionalErrorMessages by an
 * event handler.
 */
using Lordalix.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;


namespace PowerShellScriptRunner
{
    public class PowerShellWrapper
    {
        private readonly PowerShell _ps;
        private readonly Logger _logger = new Logger();

        public bool HadErrors;
        public string AdditionalErrorMessages = "";
        public string ResultMessages = "";
        public int ScriptExitCode;

        public PowerShellWrapper()
        {
            _ps = PowerShell.Create();
            _ps.Streams.Error.DataAdded += ErrorEventHandler;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the PowerShell instance and its error
        /// handler exist before the given logger replaces the default one.
        /// </summary>
        public PowerShellWrapper(Logger logger) : this()
        {
            _logger = logger;
        }

        private void ErrorEventHandler(object sender, DataAddedEventArgs e)
        {
            var eventOutput = _ps.Streams.Error[e.Index].ToString();

            if (!string.IsNullOrWhiteSpace(eventOutput))
            {
                // Error messages are joined with no separator between them.
                AdditionalErrorMessages += eventOutput;
            }
        }

        public int RunScript(string scriptPath, string parameters = "", bool escapeParams = true)
        {
            var invokeStatement = GetInvokeStatement(scriptPath, parameters, escapeParams);

            _ps.AddScript(invokeStatement);
            var writeOutputMessages = _ps.Invoke().ToList();
            ScriptExitCode = ExtractScriptExitCode(writeOutputMessages);
            ResultMessages = ConvertResultMessages(writeOutputMessages);
            HadErrors = _ps.HadErrors;

            return ScriptExitCode;
        }

        private string GetInvokeStatement(string scriptPath, string parameters, bool escapeParams)
        {
            // A missing script fails here, before anything is invoked.
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException(scriptPath);
            }

            var escapedScriptPath = GetPsEscapedPath(scriptPath);
            _logger.Debug("Received Script Path: " + scriptPath);
            _logger.Debug("Escaped Script Path: " + escapedScriptPath);

            var escapedParameters = escapeParams ? ParameterEscaper.Escape(parameters) : parameters;

            return ConcatenateStatement(escapedParameters, escapedScriptPath);
        }

        /// <summary>
        /// The full path is called as a single-quoted literal, so no character in it is read as
        /// code. "C:\My (x)\it's.ps1" becomes "& 'C:\My (x)\it''s.ps1'".
        /// </summary>
        private static string GetPsEscapedPath(string scriptPath)
        {
            scriptPath = CodeGeneration.EscapeSingleQuotedStringContent(Path.GetFullPath(scriptPath));

            return "& '" + scriptPath + "'";
        }

        private static string GetPsEscapedParameter(string parameters)
        {
            var escaper = new ParameterEscaper(parameters);

            return escaper.GetEscapedParameters();
        }

        private string ConcatenateStatement(string parameters, string escapedScriptPath)
        {
            // With the path C:\s.ps1 and the parameters -a `$x, the statement reads & 'C:\s.ps1'
            // -a `$x 2>&1 3>&1 4>&1 5>&1 6>&1;if (...). The exit-code expression therefore runs
            // after the script and its value is the last output object. An unset $LASTEXITCODE is
            // reported as 0.
            const string outputStreamCapturing= "2>&1 3>&1 4>&1 5>&1 6>&1;";
            const string exitCodeCapturing = "if ($LASTEXITCODE -ne $null){ $LASTEXITCODE } else { 0 };";
            return escapedScriptPath + " " + parameters + " " + outputStreamCapturing + exitCodeCapturing;
        }

        private int ExtractScriptExitCode(List<PSObject> writeOutputMessages)
        {
            var lastOutputMessage = writeOutputMessages.Last();
            // This step removes the exit code from the list, so it must run before
            // ConvertResultMessages. If the last object is not an integer, int.Parse throws.
            writeOutputMessages.RemoveAt(writeOutputMessages.Count - 1);

            return int.Parse(lastOutputMessage.ToString());
        }

        private string ConvertResultMessages(List<PSObject> writeOutputMessages)
        {
            var messages = "";
            foreach (var message in writeOutputMessages)
            {
                // Each output object becomes one line, and the final Trim drops the trailing
                // newline and any outer whitespace.
                messages += message + Environment.NewLine;
            }
            return messages.Trim();
        }
    }
}

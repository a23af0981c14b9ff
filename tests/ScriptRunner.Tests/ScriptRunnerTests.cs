/*
 * Runs the built ScriptRunner through dotnet on small PowerShell scripts written to a shared temp
 * directory. It checks parameter escaping, how exit codes pass through, that a failed run with a
 * zero code becomes 2, and the messages for help, a missing script and a bad argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScriptRunner.Tests
{
    public class ScriptRunnerTests
    {
        /// <summary>
        /// Created once for the class and used as every run's working directory. Its name contains
        /// a space, so paths built from it need quoting.
        /// </summary>
        private static readonly string Dir = Directory.CreateTempSubdirectory("script runner").FullName;

        private static string Script(string name, string body)
        {
            var path = Path.Combine(Dir, name);
            File.WriteAllText(path, body);
            return path;
        }

        /// <summary>
        /// ArgumentList passes each argument as its own item, with no shell quoting to add. The
        /// output is all of stdout followed by all of stderr, not interleaved.
        /// </summary>
        private static (int code, string output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScriptRunner.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void RunsScriptWithEscapedParametersAndReturnsItsExitCode()
        {
            // The script name contains parentheses, an apostrophe, an ampersand, $ and ;. The
            // debug log shows the path run through the call operator inside single quotes, with
            // the apostrophe doubled.
            var script = Script("echo (1) it's & $x;.ps1", "param([string]$Name, [int]$Code)\nWrite-Output \"Name=$Name\"\nWrite-Warning 'careful'\nexit $Code");
            var log = Path.Combine(Dir, "debug.log");
            // A bare file name is resolved against the working directory Dir. The script's exit
            // code of 3 becomes the runner's own exit code.
            var (code, output) = Run("-script=" + Path.GetFileName(script), "-params=-Name a;b$c(1+2) -Code 3", "-debug=" + log);
            Assert.Equal(3, code);
            Assert.Contains("Name=a;b$c(1+2)", output);
            Assert.Contains("careful", output);
            Assert.Contains("Escaped Script Path: & '" + script.Replace("'", "''") + "'", File.ReadAllText(log));
        }

        [Fact]
        public void EscapedQuotesAndColonsBindLiteralValuesAndRunNothingElse()
        {
            var script = Script("values.ps1", "param([string]$A, [string]$B)\nWrite-Output \"A=[$A] B=[$B]\"");
            var (code, output) = Run("-script=" + script, "-params=-A x`\"a\"; Write-Output INJECTED1");
            Assert.Equal(0, code);
            // The escaped quote makes "x`a;" one literal value, and the would-be command only
            // binds its first word to B. The words after it are never run.
            Assert.Equal("A=[x`a;] B=[Write-Output]", output.Trim());
            (code, output) = Run("-script=" + script, "-params=-A:\"x y\" -B:z");
            // The -Name:value form binds values the same way, including a quoted value with a
            // space.
            Assert.Equal("A=[x y] B=[z]", output.Trim());
        }

        [Fact]
        public void UnescapedParametersAreEvaluated()
        {
            var script = Script("name.ps1", "param([string]$Name)\nWrite-Output \"Name=$Name\"");
            // With escaping off, (1+2) is evaluated by PowerShell and binds as 3.
            var (code, output) = Run("-script=" + script, "-params=-Name (1+2)", "-escape=False");
            Assert.Equal(0, code);
            Assert.Contains("Name=3", output);
        }

        [Fact]
        public void ZeroExitCodeWithErrorsGivesTwo()
        {
            var script = Script("error.ps1", "param([int]$Code)\nWrite-Output 'ran'");
            var log = Path.Combine(Dir, "error.log");
            // "abc" cannot become an int, so the script body never runs. PowerShell reports the
            // error with a zero exit code, which the runner turns into 2 and writes to the log.
            var (code, output) = Run("-script=" + script, "-params=-Code abc", "-debug=" + log);
            Assert.Equal(2, code);
            Assert.DoesNotContain("ran", output);
            Assert.Contains("returned an error state. Error Message: Cannot process argument transformation on parameter 'Code'", File.ReadAllText(log));
        }

        [Fact]
        public void HelpMissingScriptAndBadArgument()
        {
            // No arguments prints usage and exits with 2.
            var (code, output) = Run();
            Assert.Equal(2, code);
            Assert.Contains("-script=<value>", output);

            (code, output) = Run("-script=" + Path.Combine(Dir, "missing.ps1"));
            Assert.Equal(2, code);
            // A missing script file is reported as an internal error that names the exception
            // type, with exit code 2.
            Assert.Contains("An internal error has occurred.", output);
            Assert.Contains("FileNotFoundException", output);

            (code, output) = Run("-script=x.ps1", "-escape=maybe");
            Assert.NotEqual(0, code);
            // An -escape value that is not a boolean is rejected with a nonzero exit code.
            Assert.Contains("Invalid value for -escape", output);
        }
    }
}

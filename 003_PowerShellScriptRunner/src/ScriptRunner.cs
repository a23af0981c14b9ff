/*
 * Command-line entry point. It parses the arguments, runs the given script through
 * PowerShellWrapper, prints the script's output and ends the process with the script's exit code.
 * Exit code 2 marks a usage request, an internal failure, or a script that returned 0 while
 * PowerShell reported errors.
 */
using Lordalix.Config;
using Lordalix.Logging;
using System;
using System.Globalization;
using System.Threading;


namespace PowerShellScriptRunner
{
	class ScriptRunner
	{
		public enum Escape {False = 0, True = 1}

		static void Main(string[] args)
		{
			// Both the current thread and new threads use the invariant UI culture, so localized
			// text produced during the run does not depend on the machine's language.
			CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
			Config config = ParseScriptRunnerArgs(args);
			var scriptPath = config["Script"] as string;
			var parameters = config["Parameter"] as string;
			var debugPath = config["Debug"] as string;

		    // Escaping stays on unless the escape option was given. Its value is read as the
		    // Escape enum, and only True keeps escaping.
		    var escapeParams = true;
		    if (config["EscapeParams"] != null)
		    {
		       escapeParams = ((Escape)config["EscapeParams"]) == Escape.True;
		    }

		    var logger = GetLogger(debugPath);
			logger.Debug(Environment.NewLine + "Run Script: " + scriptPath);

			try
			{
				var wrapper = new PowerShellWrapper(logger);
				wrapper.RunScript(scriptPath, parameters, escapeParams);
				Console.WriteLine(wrapper.ResultMessages);
				// A nonzero script code is passed through unchanged; only a zero code combined
				// with an error state becomes 2.
				if (wrapper.ScriptExitCode == 0 & wrapper.HadErrors)
				{
					logger.Debug("Script exit code was 0, but execution of the script returned an error state. Error Message: " + wrapper.AdditionalErrorMessages);
					Environment.Exit(2);
				}
				Environment.Exit(wrapper.ScriptExitCode);
			}
			catch (Exception e)
			{
				logger.Debug("An internal error has occurred. " + e);
				Console.WriteLine("An internal error has occurred.");
				Console.WriteLine(e.ToString());
				Environment.Exit(2);
			}
		}

	    private static Logger GetLogger(string debugPath)
	    {
	        return !String.IsNullOrWhiteSpace(debugPath) 
	            ? new Logger(debugPath) 
	            : new Logger();
	    }

	    private static Config ParseScriptRunnerArgs(string[] args)
	    {
	        var config = Config.Instance;
	        config.Items.Add(new ConfigItem("Script", "script", "Path to PowerShell script", true));
	        config.Items.Add(new ConfigItem("Parameter", "params", "Parameters for PowerShell script. Example: -key \"value\" | -key:\"value\" | \"text\""));
	        config.Items.Add(new ConfigItemEnum<Escape>("EscapeParams", "escape", "Do not escape provided Powershell parameter. Options: True(default) | False"));
	        config.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log"));
	        // With no arguments the help text is printed and the process exits with 2. A parse
	        // failure is raised as an ArgumentException carrying the parser's message.
	        if (args.Length == 0)
	        {
	            Console.WriteLine("This tool provides a possibility to execute PowerShell scripts without logging the parameter in the eventLog.");
	            Console.WriteLine(config.getHelpText());
	            Environment.Exit(2);
	        }
	        else
	        {
	            if (!config.parseArguments(args, out var configError))
	            {
	                throw new ArgumentException(configError);
	            }
	        }

	        return config;
	    }
    }
}

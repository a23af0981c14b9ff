using System;
using System.IO;
using System.Text;
using Lordalix.Config;
using Lordalix.Logging;
using NetApp.Manage;

namespace NetAppUtils
{
    public static class Utils
    {
        /// <summary>
        /// Convert 
        /// </summary>
        public static T Convert<T>(string value)
        {
            // Uses "[undefined]" as the field name so a failed conversion still produces a
            // readable error message.
            return Convert<T>(value, "[undefined]");
        }

        /// <summary>
        /// Convert string to the given type T
        /// </summary>
        /// <typeparam name="T">The type to convert to</typeparam>
        /// <param name="value">The value that will be converterd</param>
        /// <param name="fieldName">An additional field parameter naming the field in the error message</param>
        /// <returns>The converted value</returns>
        public static T Convert<T>(string value, string fieldName)
        {
            try
            {
                // Works only for types that expose a public static Parse(string); for any other T,
                // GetMethod returns null and the call fails, which surfaces as the conversion
                // error below.
                return (T)typeof(T).GetMethod("Parse", new System.Type[] { typeof(string) }).Invoke(null, new object[] { value });
            }
            catch (Exception)
            {
                // Every failure, whether a null value, a bad format, an overflow or a type without
                // Parse, is rewritten into one message and the original exception is not attached.
                throw new Exception(string.Format("CONVERSION FAILED - failed to convert value \"{0}\" of field \"{1}\" to \"{2}\".", value, fieldName, typeof(T).Name));
            }
        }

        /// <summary>
        /// Looks for the history file, if it doesnt find one it creates it and also creates the directory
        /// </summary>
        public static SensorSetting findCounterHistory(string path, string fileName)
        {
            try
            {
                //try finding the file
                if (Directory.Exists(path) && File.Exists(path + fileName + ".xml"))
                {
                    // The file name is appended directly to path, so path must already end with a
                    // directory separator.
                    return new SensorSetting(path, fileName);
                }
                else
                {
                    // CreateDirectory does nothing if the directory already exists, so this branch
                    // also covers a directory that exists without the file.
                    Directory.CreateDirectory(path);
                    SensorSetting settings = new SensorSetting(path, fileName);
                    // A new file holds only the declaration and an empty Counters root, so later
                    // lookups find no counters until AddCounter runs.
                    settings.CreateFile();

                    return settings;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed creating new counter file", ex);
            }
        }

        /// <summary>
        /// Writes the given text into the given textfile, if the file doesnt exist, it creates one
        /// </summary>
        public static void WriteDebug(string path, string text)
        {
            try
            {
                // File exists, or create it if it doesnt exist
                if (File.Exists(path))
                {
                    var sb = new StringBuilder();
                    // Uses local time with "\n" line endings, and the text gets no trailing
                    // newline, so callers must end it themselves to keep the separator on its own
                    // line.
                    sb.AppendFormat("Date {0} \n", DateTime.Now);
                    sb.AppendFormat("=========================================== \n");
                    sb.Append(text);
                    sb.AppendFormat("=========================================== \n");

                    // AppendAllText also creates a missing file, so both branches give the same
                    // result apart from the overwrite.
                    File.AppendAllText(path, sb.ToString());
                }
                else
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat("Date {0} \n", DateTime.Now);
                    sb.AppendFormat("=========================================== \n");
                    sb.Append(text);
                    sb.AppendFormat("=========================================== \n");
                    File.WriteAllText(path, sb.ToString());
                }

            }
            catch (Exception ex)
            {
                // Any IO failure is reported as a log-file creation error, even when the file
                // already existed.
                throw new Exception("Could not create log-file.", ex);
            }
        }

        /// <summary>
        /// Extends long with a FromUnixTime function
        /// </summary>
        public static DateTime FromUnixTime(this long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Seconds are counted from the epoch in UTC, so the result has Kind Utc; for example,
            // 86400 gives 1970-01-02 00:00 UTC.
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// Extends the normal DateTime with a ToUnixTime function
        /// </summary>
        public static long ToUnixTime(this DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Local or unspecified times are converted to UTC first, and fractional seconds are
            // rounded by Convert.ToInt64, so 1.5 s gives 2.
            return System.Convert.ToInt64((date.ToUniversalTime() - epoch).TotalSeconds);
        }

        /// <summary>
        /// Creates a "normal" logger, or if the config item debug is set, a logger writing to the debug log file (".txt" replaced by ".log")
        /// </summary>
        public static Logger CreateLogger(Config cfg)
        {
            if (cfg["debug"] != null)
            {
                // Only the first occurrence matters in a path like "x.txt", which becomes "x.log";
                // a path without ".txt" is used unchanged.
                return new Logger((cfg["debug"] as string).Replace(".txt", ".log"), true);
            }
            return new Logger(null, false);
        }

        /// <summary>
        /// Load the config for the program
        /// </summary>
        public static void LoadConfig(string[] args)
        {
            string err = "";

            Config cfg = Config.Instance;
            cfg.Items.Add(new ConfigItem("Host", "host", "The host address of the server", true));
            cfg.Items.Add(new ConfigItem("User", "user", "The user to login", true));
            cfg.Items.Add(new ConfigItem("Password", "password", "The password for login", true));
            // Values outside 1 to 65535 are bounded by the config item's Minimum and Maximum.
            cfg.Items.Add(new ConfigItemInteger("Port", "port", "The port of the server", 443) { Minimum = 1, Maximum = 65535});
            cfg.Items.Add(new ConfigItemInteger("HTTPS", "https", "Use secure connection via HTTPS", 1));
            cfg.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));
            cfg.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log", false));
            cfg.Items.Add(new ConfigItem("Cache", "cache", "Path to cache directory" ,false));
            cfg.Items.Add(new ConfigItem("SensorID", "sensorid", "The ID of the sensor", true));

            // Any parse problem is reported through err, and a non-empty err aborts startup with
            // an exception.
            cfg.parseArguments(args, out err);
            if (err != "")
            {
                throw new Exception(String.Format("Invalid arguments: {0}", err));
            }
        }

        /// <summary>
        /// Returns a custom error message based on the type of the exception and logs it if needed.
        /// </summary>
        public static string HandleException(Exception e, Logger log)
        {
            string error;
            // The order of checks decides the message, so a more specific exception type must be
            // tested before its base type.
            if (e is TimeoutException)
            {
                error = "Request timed out";
            } 
            else if (e is NaAuthException)
            {
                error = "Authentication errror";
            }
            else if (e is NaApiFailedException)
            {
                error = "API call failed";
            }
            else if (e is NaProtocolException)
            {
                error = "Protocol error";
            }
            else
            {
                error = String.Format("Error: {0}", e.Message);
            }
            if (log != null)
            {
                // The log records both the short category and the original message, while the
                // caller receives only the short category.
                log.Error(String.Format("{0}: {1}", error, e.Message));
                if (e.InnerException != null)
                {
                    log.Error(String.Format("Inner exception: {0}", e.InnerException.Message));
                }
            }
            return error;
        }
    }
}

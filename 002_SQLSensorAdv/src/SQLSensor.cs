/*
 * Gathers the arguments into a case-insensitive dictionary, runs SqlConnector.RunFromCmdLine with
 * it, and prints any exception as an error answer.
 */
using System;
using System.Collections.Generic;
using Lordalix.Xml;

namespace SQLSensorAdv
{
    /// <summary>
    /// Start of the sensor: turns -key=value arguments into the parameters SqlConnector reads.
    /// </summary>
    class SQLSensor
    {
        static void Main(string[] args)
        {
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in args)
            {
                // Only leading '-' characters are removed. The split happens at the first '=', so
                // a value may itself contain '='. An argument with no '=' gets "", and a repeated
                // key keeps its last value.
                var pair = arg.TrimStart('-').Split(new[] { '=' }, 2);
                parameters[pair[0].ToLowerInvariant()] = pair.Length > 1 ? pair[1] : "";
            }
            try
            {
                SqlConnector.RunFromCmdLine(parameters);
            }
            catch (Exception e)
            {
                // The exception message becomes the error text, written to standard output.
                new Prtg(e.Message, true).Print();
            }
        }
    }
}

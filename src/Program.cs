/*
 * The command-line entry point builds a GranularExtractor from the arguments and calls Execute on
 * it. Success sets exit code 0. Any exception is printed to standard error and logged to the
 * "Audio Build" event log together with the arguments, and the exit code is set to -1.
 */
using System;
using System.Diagnostics;

using audAssetBuilderCommon;

namespace audGranularExtractor
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                GranularExtractor buildBase = new GranularExtractor(args);
                buildBase.Execute();
                Environment.ExitCode = 0;
            }
            catch (System.Exception ex)
            {
                Console.Error.WriteLine(ex.ToString());
                string arguments = "";
                // Rebuilds the command line, with a space after each argument, so the log entry
                // shows how the tool was invoked.
                for (int i = 0; i < args.Length; i++)
                {
                    arguments += args[i] + " ";
                }
                EventLog.WriteEntry("Audio Build", "GranularExtractor: " + arguments + " - " + ex);
                Environment.ExitCode = -1;
            }
        }
    }
}

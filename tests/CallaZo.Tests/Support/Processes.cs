/*
 * Locates built programs in the test output directory and runs them under Mono with every standard
 * stream redirected. It waits for exit and returns the exit code with stdout and stderr joined.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CallaZo.Tests.Support
{
    /// <summary>Runs the built programs under Mono as the README does.</summary>
    public static class Processes
    {
        public static string Built(string fileName)
        {
            // Built outputs sit beside the test assembly, so the program path comes from the
            // AppDomain base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public static ProcessStartInfo Mono(string program, string args)
        {
            // Only the program path is quoted, so it survives spaces; args are passed on exactly
            // as given.
            return new ProcessStartInfo("mono", "\"" + Built(program) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
        }

        /// <summary>Runs to the end and returns the exit code and what it printed.</summary>
        public static (int ExitCode, string Output) Run(string program, string args)
        {
            using (Process process = Process.Start(Mono(program, args)))
            {
                // Closing stdin gives the child end-of-input at once rather than leaving it
                // waiting for input.
                process.StandardInput.Close();
                // Stdout is read to its end before stderr, and the two are joined in that order,
                // not interleaved.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}

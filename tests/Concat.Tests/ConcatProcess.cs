/*
 * Runs the built interpreter in a child dotnet process and returns everything it wrote. Script
 * puts program text in a temp file, and Run and RunScript choose the arguments. RunDll then starts
 * the process, feeds standard input and joins standard output with standard error.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Concat.Tests
{
    /// <summary>
    /// Starts the built interpreter as a user does: `dotnet Concat.dll` with a script given by
    /// full path and standard input that ends in `exit`.
    /// </summary>
    static class ConcatProcess
    {
        public static readonly string Root = findRoot();
        /// <summary>
        /// Static initializers run in text order, so Root must stay above this line.
        /// </summary>
        public static readonly string Dll = Path.Combine(Root, "src", "bin", "Debug", "Concat.dll");

        static string findRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries until a folder holds src/Concat.csproj. If no folder
            // does, dir becomes null past the root and this throws.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Concat.csproj")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string Script(string text)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cct");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Standard output, then standard error.
        /// </summary>
        public static string Run(string input, params string[] args)
        {
            return RunDll(Dll, input, args);
        }

        public static string RunScript(string script, string input = null)
        {
            // Without input the script runs alone on empty input. With input, -repl makes the REPL
            // read that input after the script.
            return input == null ? Run("", Script(script)) : Run(input, Script(script), "-repl");
        }

        public static string RunDll(string dll, string input, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(dll);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing input gives the program end of input, which ends the REPL as exit would.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                // After 60 seconds the whole process tree is killed.
                if (!process.WaitForExit(60000))
                    process.Kill(true);
                // Windows line ends become \n so expected strings need only \n.
                return (output.Result + error.Result).Replace("\r\n", "\n");
            }
        }
    }
}

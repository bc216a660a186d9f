using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace LanteVio.Utils
{
    public static class Executer
    {
        public static string BuildArgument(bool quotes, params string[] arguments)
        {
            string ret = "";
            foreach (string arg in arguments)
            {
                if (!string.IsNullOrEmpty(ret))
                    ret += " ";
                if (quotes)
                    ret += "\"" + EscapeArgument(arg) + "\"";
                else
                    ret += arg;
            }
            return ret;
        }

        /// <summary>
        /// Follows the Windows command-line rules: backslashes before a quote or the closing quote
        /// are doubled, and a quote gets one extra backslash. For example a\"b becomes a\\\"b.
        /// Mono on Unix splits the command line by shell rules instead, where every backslash and
        /// quote inside double quotes takes a backslash.
        /// </summary>
        private static string EscapeArgument(string arg)
        {
            if (arg == null)
                return "";
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return arg.Replace("\\", "\\\\").Replace("\"", "\\\"");
            StringBuilder ret = new StringBuilder();
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                ret.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                ret.Append(c);
                backslashes = 0;
            }
            // The trailing backslashes are doubled because BuildArgument appends a closing quote.
            ret.Append('\\', backslashes * 2);
            return ret.ToString();
        }

        private static Process Start(string executable, string directory, bool redirectStdOut, bool redirectStdErr, params string[] arguments)
        {
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                throw new DirectoryNotFoundException(directory);
            ProcessStartInfo startInfo = new ProcessStartInfo(executable);
            if (!string.IsNullOrEmpty(directory))
                startInfo.WorkingDirectory = directory;
            startInfo.Arguments = BuildArgument(true, arguments);
            startInfo.RedirectStandardOutput = redirectStdOut;
            startInfo.RedirectStandardError = redirectStdErr;
            // UseShellExecute must be false for output redirection to work.
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        public static int Execute(string executable, string directory, params string[] arguments)
        {
            using Process p = Start(executable, directory, false, false, arguments);
            p.WaitForExit();
            return p.ExitCode;
        }

        public static int Execute(string executable, string directory, out string output, params string[] arguments)
        {
            using Process p = Start(executable, directory, true, false, arguments);
            // Output is read to the end before waiting, so a full pipe cannot block the child
            // while the parent waits.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        public static int Execute(string executable, string directory, out string output, out string error, params string[] arguments)
        {
            using Process p = Start(executable, directory, true, true, arguments);
            // Standard error is read on its own task, so neither pipe can fill up and block the child.
            var stderr = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            error = stderr.Result;
            return p.ExitCode;
        }
    }
}

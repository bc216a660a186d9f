/*
 * Both entry points pass "exe args" as one command line to /bin/sh -c, so the shell interprets any
 * quoting, redirection and variables in args. Run returns the started process with its outputs
 * redirected. The RunAndGetOutput pair hand back what Executer.Execute captured.
 */
using System.Diagnostics;

namespace LanteVio.Utils
{
	/// <summary>
	/// Runs a program with an argument string written in shell quoting, through /bin/sh -c.
	/// </summary>
	public static class ApplicationStream
	{
		public static Process Run(string exe, string args)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh");
			startInfo.Arguments = Executer.BuildArgument(true, "-c", exe + " " + args);
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;
			startInfo.UseShellExecute = false;
			// Both streams are redirected, so the caller must read them; a process that fills an
			// unread pipe blocks.
			return Process.Start(startInfo);
		}

		public static string RunAndGetOutput(string exe, string args)
		{
			string stderr;
			return RunAndGetOutputs(exe, args, out stderr);
		}

		public static string RunAndGetOutputs(string exe, string args, out string stderr)
		{
			string output;
			Executer.Execute("/bin/sh", null, out output, out stderr, "-c", exe + " " + args);
			return output;
		}
	}
}

// Stand-in for the xUnit 1 console that the xUnit step (003) runs; no registry serves it. It takes
// the xUnit 1 command line, <assembly> [config] [/noshadow] /nunit <report> [/xml <file>]
// [/html <file>], turns exactly those option words into the served console's -noshadow, -nunit,
// -xml and -html, leaves every other argument as it is, and hands on to the console of the
// xunit.runner.console package (tools/netcoreapp2.0/xunit.console.dll, copied beside this program
// and run by dotnet with major roll-forward). Its output and exit code pass through.
namespace xUnitConsole
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;

	public static class Program
	{
		private static readonly string[] OptionWords = { "/noshadow", "/nunit", "/xml", "/html" };

		public static int Main(string[] args)
		{
			var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
			var console = Path.Combine(AppContext.BaseDirectory, "xunit", "xunit.console.dll");
			foreach (string argument in new[] { "exec", "--roll-forward", "Major", console }
				.Concat(args.Select(arg => OptionWords.Contains(arg) ? "-" + arg.Substring(1) : arg)))
			{
				startInfo.ArgumentList.Add(argument);
			}

			using (var process = Process.Start(startInfo))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}

// Stand-in for the build-automation host that loads the plug-in steps. The host itself is not on
// this machine and is not rebuilt: this program only does the host's part for these steps. It
// reads a project file (see README.md), creates each step, hands it the host's contexts and runs
// it, printing what the steps log.
namespace RentaRel.Host
{
	using System;
	using System.IO;

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: dotnet run --project stubs/Host -- <project.xml>");
				return 2;
			}

			return Run(args[0], Console.Out, project => Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				project.Stop();
			});
		}

		/// <summary>
		/// Loads and runs a project file: 0 when every step succeeded, 1 when one failed, 2 when
		/// the file cannot be read.
		/// </summary>
		public static int Run(string projectFile, TextWriter output, Action<Project> started = null)
		{
			Project project;
			try
			{
				project = Project.Load(projectFile, output);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException
				|| e is FormatException || e is TypeLoadException || e is InvalidDataException)
			{
				output.WriteLine("Cannot read project file: " + e.Message);
				return 2;
			}

			started?.Invoke(project);
			return project.Run() ? 0 : 1;
		}
	}
}

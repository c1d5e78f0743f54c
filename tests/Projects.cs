using System.IO;
using System.Linq;
using System.Security;
using RentaRel.Host;

namespace RentaRel.Tests
{
	/// <summary>
	/// Writes a project file and runs it through the stand-in host, as a user runs it.
	/// </summary>
	public static class Projects
	{
		/// <summary>
		/// A file in the output of a project of this repository, built in the configuration of the tests.
		/// </summary>
		public static string Built(string project, string file)
		{
			string output = System.AppContext.BaseDirectory.TrimEnd('/');
			string configuration = Path.GetFileName(Path.GetDirectoryName(output));
			return Path.GetFullPath(Path.Combine(output, "../../../..", project, "bin", configuration, "net10.0", file));
		}

		public static (int Code, string Output) Run(string body, System.Action<Project> started = null)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<Project>" + body + "</Project>");
			var output = new StringWriter();
			int code = Program.Run(path, output, started);
			return (code, output.ToString());
		}

		/// <summary>
		/// An &lt;Action&gt; element; each property is "Name=value", typed Integer or Boolean when the
		/// value reads as one. A later property of the same name replaces an earlier one.
		/// </summary>
		public static string Step(string type, string description, params string[] properties)
		{
			return "<Action Class=\"" + type + "\" Description=\"" + description + "\">"
				+ string.Concat(properties.GroupBy(p => p.Substring(0, p.IndexOf('='))).Select(p => Property(p.Last()))) + "</Action>";
		}

		public static string Property(string property)
		{
			string name = property.Substring(0, property.IndexOf('='));
			string value = property.Substring(name.Length + 1);
			string type = int.TryParse(value, out _) ? "Integer" : bool.TryParse(value, out _) ? "Boolean" : "String";
			return "<Property Name=\"" + name + "\" Type=\"" + type + "\">" + SecurityElement.Escape(value) + "</Property>";
		}
	}
}

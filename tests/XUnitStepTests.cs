using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;
using static RentaRel.Tests.Projects;

namespace RentaRel.Tests
{
	public class XUnitStepTests
	{
		[Theory]
		[InlineData(false, 1, "en-US")]
		[InlineData(true, 0, "de-DE")]
		public void RunsTheConsoleAndPublishesTheCounts(bool ignoreFailure, int expectedCode, string culture)
		{
			string options = "<Options Category=\"Testing Tools\" Name=\".Net Testing Tools\"><Property Name=\"xUnitConsolePath\">"
				+ Built("stubs/xUnitConsole", "xUnitConsole") + "</Property></Options>";
			CultureInfo previous = CultureInfo.CurrentCulture;
			// The counts must come out as the same plain digits under a German culture too.
			CultureInfo.CurrentCulture = new CultureInfo(culture);
			(int code, string output) = (0, null);
			try
			{
				(code, output) = Run(options + Step("RentaRel.DotNetUnitTesting.xUnitAction, RentaRel", "Sample run",
					"AssemblyFile=" + Built("tests/SampleTests", "SampleTests.dll"), "NoShadowCopying=true", "ConfigFilePath=",
					"XmlReportPath=", "HtmlReportPath=", "IgnoreFailure=" + ignoreFailure));
			}
			finally
			{
				// Restored even if Run throws, so other tests keep the previous culture.
				CultureInfo.CurrentCulture = previous;
			}

			// With IgnoreFailure=true the failing sample test leaves the exit code at 0.
			Assert.Equal(expectedCode, code);
			Assert.Contains("Metric Unit_Tests/Test_Run_Name = Sample run", output);
			Assert.Contains("Metric Unit_Tests/Tests_Successful = 2", output);
			Assert.Contains("Metric Unit_Tests/Tests_Failed = 1", output);
			Assert.Contains("Metric Unit_Tests/Tests_Not_Run = 1", output);
			// Only checks that the run time is a plain integer within a sane range.
			Assert.InRange(int.Parse(Regex.Match(output, "Tests_Run_Time = (\\d+)").Groups[1].Value), 0, 60000);
			Assert.Contains("<FBUnitTestResult Name=\"SampleTests.Sample.Fails\"", output);
		}
	}
}

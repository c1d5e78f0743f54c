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
			CultureInfo previous = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo(culture);
			try
			{
				Runs(ignoreFailure, expectedCode);
			}
			finally
			{
				CultureInfo.CurrentCulture = previous;
			}
		}

		private static void Runs(bool ignoreFailure, int expectedCode)
		{
			string options = "<Options Category=\"Testing Tools\" Name=\".Net Testing Tools\"><Property Name=\"xUnitConsolePath\">"
				+ Built("stubs/xUnitConsole", "xUnitConsole") + "</Property></Options>";
			var (code, output) = Run(options + Step("RentaRel.DotNetUnitTesting.xUnitAction, RentaRel", "Sample run",
				"AssemblyFile=" + Built("tests/SampleTests", "SampleTests.dll"), "NoShadowCopying=true", "ConfigFilePath=",
				"XmlReportPath=", "HtmlReportPath=", "IgnoreFailure=" + ignoreFailure));
			Assert.Equal(expectedCode, code);
			Assert.Contains("Metric Unit_Tests/Test_Run_Name = Sample run", output);
			Assert.Contains("Metric Unit_Tests/Tests_Successful = 2", output);
			Assert.Contains("Metric Unit_Tests/Tests_Failed = 1", output);
			Assert.Contains("Metric Unit_Tests/Tests_Not_Run = 1", output);
			Assert.InRange(int.Parse(Regex.Match(output, "Tests_Run_Time = (\\d+)").Groups[1].Value), 0, 60000);
			Assert.Contains("<FBUnitTestResult Name=\"SampleTests.Sample.Fails\"", output);
		}
	}
}

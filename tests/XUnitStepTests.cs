using Xunit;
using static RentaRel.Tests.Projects;

namespace RentaRel.Tests
{
	public class XUnitStepTests
	{
		[Theory]
		[InlineData(false, 1)]
		[InlineData(true, 0)]
		public void RunsTheConsoleAndPublishesTheCounts(bool ignoreFailure, int expectedCode)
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
			Assert.Contains("Metric Unit_Tests/Tests_Not_Run = 0", output);
			Assert.Contains("<FBUnitTestResult Name=\"SampleTests.Sample.Fails\"", output);
		}
	}
}

using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RentaRel.CustomActionApi;
using Xunit;
using static RentaRel.Tests.Projects;

namespace RentaRel.Tests
{
	/// <summary>
	/// Reports what BaseAction's calls give, then succeeds, fails, throws or waits for an abort as
	/// its Mode property says.
	/// </summary>
	public class ProbeStep : StandardAction
	{
		/// <summary>
		/// Set when a "wait" probe enters its wait loop, so the test calls Stop only once the step
		/// is running. It is static and nothing here resets it.
		/// </summary>
		public static readonly ManualResetEventSlim Waiting = new ManualResetEventSlim();
		/// <summary>
		/// Written by the OnTerminate handler and polled by the wait loop in Execute. It is
		/// volatile because in StopAbortsTheRunningStep the stop comes from another thread.
		/// </summary>
		private volatile bool _terminated;

		public ProbeStep()
		{
			OnTerminate += (sender, e) => _terminated = true;
		}

		public override void Validate()
		{
			// An empty Name fails validation with "This property is required" (see
			// StandardStepFailures).
			ValidateNonEmptyProperty("Name");
		}

		public override bool Execute()
		{
			// The project gives Count=1, but the log must show count=5. That proves SetProperty
			// writes through to what GetProperty reads.
			SetProperty("Count", 5);
			SendMessage("alias={0} name={1} option={2} count={3}", GetPropertyAlias("Name"), ExpandProperty("Name"),
				GetOptionString("Tools", "Paths", "Tool"), GetProperty("Count"));
			SendMessage("filesets={0} found={1} sets={2} build={3} found={4}", GetFileSets().Length, GetFileSet("Sources")?.Name,
				GetPropertySets().Length, GetPropertySets("Build").Length, GetPropertySet("Release")?.Name);
			// Any other Mode, such as "ok", falls through and the step succeeds.
			switch (GetString("Mode"))
			{
				case "fail":
					return false;
				case "throw":
					throw new ActionException("thrown");
				case "wait":
					Waiting.Set();
					// Waits at most 100 × 50 ms = 5 s. Without an abort it logs terminated=False
					// and still succeeds.
					for (int i = 0; i < 100 && !_terminated; i++)
					{
						Thread.Sleep(50);
					}
					// Execute then returns true, yet the project fails. Host RunSteps also
					// requires that no stop was signalled.
					SendMessage("terminated={0}", _terminated);
					break;
			}
			return true;
		}
	}

	/// <summary>
	/// Logs the command line built with each quoting, then runs /bin/sh -c with its Script.
	/// </summary>
	public class ShellStep : ExecuteProgramAction
	{
		public override void Validate()
		{
		}

		/// <summary>
		/// Tests using this step need a Unix shell at /bin/sh.
		/// </summary>
		public override string GetExecutablePath()
		{
			return "/bin/sh";
		}

		public override bool GetCommandLine(CommandLineBuilder commandLine)
		{
			// The expected log is "none a b single 'a' double \"a\" auto a auto \"a b\" ''". None
			// leaves the space unquoted, AutoDouble quotes only "a b", and the empty AutoSingle
			// value gives ''.
			commandLine.AddArgument("none", "a b", Quoting.None);
			commandLine.AddArgument("single", "a", Quoting.Single);
			commandLine.AddArgument("double", "a", Quoting.Double);
			commandLine.AddArgument("auto", "a", Quoting.AutoDouble);
			commandLine.AddArgument("auto", "a b", Quoting.AutoDouble);
			commandLine.AddArgument("", Quoting.AutoSingle);
			SendMessage("built: " + commandLine);
			// Cleared so only the -c script reaches the shell; the arguments above are only
			// logged.
			commandLine.Clear();
			commandLine.AddArgument("-c", GetString("Script"), Quoting.Double);
			return true;
		}

		/// <summary>
		/// Each output line is logged with its type, which the test expects as StandardOut or
		/// StandardErr.
		/// </summary>
		public override void OnOutput(string output, OutputType type)
		{
			SendMessage(type + ": " + output);
		}
	}

	public class ApiTests
	{
		/// <summary>
		/// An assembly-qualified name, resolved by Type.GetType in the host's LoadStep.
		/// </summary>
		private const string Probe = "RentaRel.Tests.ProbeStep, Tests";
		/// <summary>
		/// Declares two property sets, one of type Build and one of type Site. So GetPropertySets()
		/// gives 2 and GetPropertySets("Build") gives 1, matching the probe's log.
		/// </summary>
		private const string Declarations = "<Variable Name=\"WHO\">world</Variable><Options Category=\"Tools\" Name=\"Paths\">"
			+ "<Property Name=\"Tool\">/bin/tool</Property></Options><FileSet Name=\"Sources\" />"
			+ "<PropertySet Name=\"Release\" Type=\"Build\" /><PropertySet Name=\"Deploy\" Type=\"Site\" />";

		[Fact]
		public void StandardStepReadsItsPropertiesOptionsAndSets()
		{
			// The Name property carries the alias Target, and %WHO% expands to world.
			var (code, output) = Run(Declarations + "<Action Class=\"" + Probe + "\"><Property Name=\"Name\" Alias=\"Target\">"
				+ "hello %WHO%</Property>" + Property("Count=1") + Property("Mode=ok") + "</Action>");
			Assert.Equal(0, code);
			Assert.Contains("[Info] alias=Target name=hello world option=/bin/tool count=5", output);
			Assert.Contains("[Info] filesets=1 found=Sources sets=2 build=1 found=Release", output);
		}

		/// <summary>
		/// Each case gives the Name property, one expected line and an optional Mode. Every case
		/// must end with exit code 1.
		/// </summary>
		[Theory]
		[InlineData("Name=", "Validation error in Name: This property is required")]
		[InlineData("Name=%NOPE%", "[Error] Failed to expand Name : Invalid Expression : Variable not defined: NOPE")]
		[InlineData("Name=x", "[Error] thrown", "Mode=throw")]
		[InlineData("Name=x", "Step failed: probe", "Mode=fail")]
		public void StandardStepFailures(string name, string expected, string mode = "Mode=ok")
		{
			var (code, output) = Run(Declarations + Step(Probe, "probe", name, "Count=1", mode));
			Assert.Equal(1, code);
			Assert.Contains(expected, output);
			Assert.Contains("Step failed: probe", output);
		}

		[Fact]
		public void MissingOptionsAreAnError()
		{
			// Without Declarations, the probe's lookup of the Tools/Paths options fails during
			// Execute.
			var (code, output) = Run(Step(Probe, "probe", "Name=x", "Count=1", "Mode=ok"));
			Assert.Equal(1, code);
			Assert.Contains("[Error] Options object not found. Category \"Tools\", Name \"Paths\"", output);
		}

		[Fact]
		public void StopAbortsTheRunningStep()
		{
			// Run calls the callback before the project runs. The task waits for the probe to
			// reach its wait loop, then calls Stop from another thread.
			var (code, output) = Run(Declarations + Step(Probe, "probe", "Name=x", "Count=1", "Mode=wait"),
				project => Task.Run(() => ProbeStep.Waiting.Wait()).ContinueWith(t => project.Stop()));
			Assert.Equal(1, code);
			Assert.Contains("[Info] terminated=True", output);
		}

		[Fact]
		public void ProgramStepQuotesRunsAndInterpretsItsExitCode()
		{
			// The script writes one line to each stream and exits 3, which fails the project. The
			// last assertion shows that exit 0 succeeds.
			var (code, output) = Run(Step("RentaRel.Tests.ShellStep, Tests", "shell", "Script=echo out; echo err >&2; exit 3"));
			Assert.Contains("[Info] built: none a b single 'a' double \"a\" auto a auto \"a b\" ''", output);
			Assert.Contains("[Info] StandardOut: out", output);
			Assert.Contains("[Info] StandardErr: err", output);
			Assert.Contains("Exit code: 3", output);
			Assert.Equal(1, code);
			Assert.Equal(0, Run(Step("RentaRel.Tests.ShellStep, Tests", "shell", "Script=exit 0")).Code);
		}

		[Fact]
		public void LoopRunsItsChildrenOncePerLine()
		{
			// Lines holds a, b and %LAST%, which expands to c. Each line is set into LINE, and the
			// child probe is named by it.
			string loop = "<Variable Name=\"LAST\">c</Variable><Action Class=\"RentaRel.Examples.LinesIterator, LinesIterator\" Variable=\"LINE\">"
				+ Property("Lines=a\\nb\\n%LAST%") + Step(Probe, "probe %LINE%", "Name=%LINE%", "Count=1", "Mode=ok") + "</Action>";
			var (code, output) = Run(Declarations + loop);
			Assert.Equal(0, code);
			Assert.Contains("Variable LINE = a", output);
			Assert.Contains("name=b", output);
			Assert.Contains("Variable LINE = c", output);
			// Removing the Variable attribute makes the run fail.
			Assert.Equal(1, Run(loop.Replace(" Variable=\"LINE\"", "")).Code);
		}

		[Fact]
		public void UnreadableProjectFile()
		{
			// An unloadable class and malformed XML are both caught by Program.Run's exception
			// filter, giving 2.
			Assert.Equal(2, Run("<Action Class=\"No.Such, Type\" />").Code);
			Assert.Equal(2, Run("<Unclosed>").Code);
		}

		[Fact]
		public void UnitTestStepPublishesTheReportsCounts()
		{
			// Points the console path at the fake-xunit.sh script in the working directory.
			string options = "<Options Category=\"Testing Tools\" Name=\".Net Testing Tools\"><Property Name=\"xUnitConsolePath\">"
				+ Path.GetFullPath("fake-xunit.sh") + "</Property></Options>";
			var (code, output) = Run(options + Step("RentaRel.DotNetUnitTesting.xUnitAction, RentaRel", "Unit run", "AssemblyFile=a.dll",
				"NoShadowCopying=true", "ConfigFilePath=", "XmlReportPath=", "HtmlReportPath=", "IgnoreFailure=false"));
			Assert.Equal(1, code);
			// The assembly is quoted, NoShadowCopying=true adds /noshadow, and a quoted report
			// path follows /nunit.
			Assert.Contains("Running: " + Path.GetFullPath("fake-xunit.sh") + " \"a.dll\" /noshadow /nunit \"", output);
			Assert.Contains("Metric Unit_Tests/Test_Run_Name = Unit run", output);
			Assert.Contains("Metric Unit_Tests/Tests_Successful = 1", output);
			Assert.Contains("Metric Unit_Tests/Tests_Failed = 1", output);
			Assert.Contains("Metric Unit_Tests/Tests_Not_Run = 1", output);
			Assert.Contains("Metric Unit_Tests/Tests_Run_Time = 1512", output);
			Assert.Contains("<Message>boom</Message>", output);
			Assert.Contains("Name=\"A.Fail\" Time=\"1500\"", output);
		}
	}
}

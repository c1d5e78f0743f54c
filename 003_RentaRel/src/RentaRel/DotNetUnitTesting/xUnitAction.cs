/*
 * Drives the xUnit console runner for one test assembly and converts its NUnit-format report into
 * an FBUnitTestRun for the base class to publish. GetCommandLine builds the arguments, picks a
 * temporary report path and records a start time in two fields. InterpretUnitTestResults later
 * reads that file, deletes it and rebuilds per-test records. Because those fields are shared
 * across the two calls, GetCommandLine must run before results are interpreted. The runner path
 * comes from global options, while the other settings are per-action properties.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using RentaRel.CustomActionApi;
using SolviRia.FinalBuilderServer.ServerAPI;

namespace RentaRel.DotNetUnitTesting
{
    public class xUnitAction : BaseUnitTestAction
    {
        /// <summary>
        /// Category and name locate the global options entry that holds the console path.
        /// </summary>
        private const string Option_Category = "Testing Tools";
        private const string Option_Name = ".Net Testing Tools";
        private const string OptionProperty_xUnitConsolePath = "xUnitConsolePath";

        private const string Property_AssemblyFile = "AssemblyFile";
        private const string Property_NoShadow = "NoShadowCopying";
        private const string Property_ConfigFile = "ConfigFilePath";
        private const string Property_XmlReportFile = "XmlReportPath";
        private const string Property_HtmlReportFile = "HtmlReportPath";

        /// <summary>
        /// Set just before the run, then moved forward by each test's duration to give every result
        /// a start and end time.
        /// </summary>
        private DateTime _executionStarted;
        /// <summary>
        /// Chosen in GetCommandLine and read, then deleted, in InterpretUnitTestResults.
        /// </summary>
        private string _temporaryOutputFilePath;

        public string xUnitConsolePath
        {
            get
            {
                return GetOptionString(Option_Category, Option_Name, OptionProperty_xUnitConsolePath);
            }
        }

        public string AssemblyFile
        {
            get
            {
                return GetString(Property_AssemblyFile);
            }
            set
            {
                SetProperty(Property_AssemblyFile, value);
            }
        }

        public bool NoShadowCopying
        {
            get
            {
                return (bool)GetProperty(Property_NoShadow);
            }
            set
            {
                SetProperty(Property_NoShadow, value);
            }
        }

        public string ConfigFilePath
        {
            get
            {
                return GetString(Property_ConfigFile);
            }
            set
            {
                SetProperty(Property_ConfigFile, value);
            }
        }
        
        public string XmlReportFile
        {
            get
            {
                return GetString(Property_XmlReportFile);
            }
            set
            {
                SetProperty(Property_XmlReportFile, value);
            }
        }
        
        public string HtmlReportFile
        {
            get
            {
                return GetString(Property_HtmlReportFile);
            }
            set
            {
                SetProperty(Property_HtmlReportFile, value);
            }
        }

		/// <summary>
		/// Arguments go in this order: assembly, optional config file, /noshadow, the /nunit
		/// report, then the optional /xml and /html reports. The method always returns true.
		/// </summary>
		public override bool GetCommandLine(CommandLineBuilder commandLine)
        {
            commandLine.AddArgument(AssemblyFile, Quoting.Double);

            if (!string.IsNullOrEmpty(ConfigFilePath))
            {
                commandLine.AddArgument(ConfigFilePath, Quoting.Double);
            }

            if (NoShadowCopying)
            {
                commandLine.AddArgument("/noshadow");
            }

            // GetTempFileName creates an empty file at the path, so the file exists even if the
            // runner writes no report. Loading that empty file raises XmlException, and the
            // no-results branch is taken.
            _temporaryOutputFilePath = Path.GetTempFileName();
            // This NUnit-format report is the one parsed afterwards, whatever is requested with
            // /xml or /html.
            commandLine.AddArgument("/nunit", _temporaryOutputFilePath, Quoting.Double);

            if (!string.IsNullOrEmpty(XmlReportFile))
            {
                commandLine.AddArgument("/xml", XmlReportFile, Quoting.Double);
            }
            
            if (!string.IsNullOrEmpty(HtmlReportFile))
            {
                commandLine.AddArgument("/html", HtmlReportFile, Quoting.Double);
            }

            // The clock is read when the command line is built, not when the process starts.
            _executionStarted = DateTime.Now;
            
            return true;
        }
        
        public override string GetExecutablePath()
        {
            return xUnitConsolePath;
        }
        
        /// <summary>
        /// Both checks run independently, so a missing console path and a missing assembly are both
        /// reported. The first error goes to the global options, the second to the AssemblyFile
        /// property.
        /// </summary>
        public override void Validate()
        {
            if (string.IsNullOrEmpty(xUnitConsolePath))
            {
                SendOptionsValidationError("The xUnit Console path has not been specified in the global options.");
            }

            if (string.IsNullOrEmpty(AssemblyFile))
            {
                SendValidationError(Property_AssemblyFile, "The path to the assembly which to test has not been specified.");
            }
        }

        protected override FBUnitTestRun InterpretUnitTestResults()
        {
            // A missing file, for example when GetCommandLine never ran, yields null and nothing
            // is published.
            if (File.Exists(_temporaryOutputFilePath))
            {
                FBUnitTestRun testRun = new FBUnitTestRun();
                int totalPassed = 0;
                int totalFailed = 0;
                int totalRun = 0;
                int totalNotRun = 0;
                long totalDuration = 0;

                XmlDocument document = new XmlDocument();
                // With no resolver, external resources referenced by the report are not fetched
                // during Load.
                document.XmlResolver = null;

                try
                {
                    document.Load(_temporaryOutputFilePath);
                }
                catch (XmlException)
                {
                    SendMessage("No unit test results available.", MessageType.Information);
                    return null;
                }
                finally
                {
                    // The temporary report is deleted whether Load succeeds or throws; exceptions
                    // other than XmlException still propagate after this.
                    File.Delete(_temporaryOutputFilePath);
                }

                // Matches test-case elements at any depth. With none, Results is an empty array
                // and all totals stay zero.
                XmlNodeList nodes = document.SelectNodes("//test-case");
                testRun.Results = new FBUnitTestResult[nodes.Count];
                
                for (int i = 0; i < nodes.Count; i++)
                {
                    testRun.Results[i] = new FBUnitTestResult();

                    XmlNode node = nodes[i];
                    FBUnitTestResult result = testRun.Results[i];
                    // The name and executed attributes must be present: a missing one gives a
                    // NullReferenceException, and a value that is not "True" or "False"
                    // (case-insensitive) makes Boolean.Parse throw. A case that was not run, such
                    // as a skipped one, has no success attribute and counts as unsuccessful.
                    result.Name = node.Attributes["name"].Value;
                    result.Executed = Boolean.Parse(node.Attributes["executed"].Value);
                    result.Result = node.Attributes["success"] != null && Boolean.Parse(node.Attributes["success"].Value);

                    // Each case lands in exactly one bucket: executed and successful counts as
                    // passed, executed otherwise as failed, and not executed as not run. TotalRun
                    // therefore equals passed plus failed.
                    if (result.Executed)
                    {
                        if (result.Result)
                        {
                            totalPassed++;
                        }
                        else
                        {
                            totalFailed++;
                        }
                        totalRun++;
                    }
                    else
                    {
                        totalNotRun++;
                    }
                    
                    try
                    {
                        // Seconds are converted to milliseconds, for example "0.0125" becomes
                        // 12.5, which rounds to 12 because decimal rounding is to even.
                        // The report writes a dot as the decimal separator whatever the culture;
                        // a missing attribute falls to 0.
                        result.Time = (long)Math.Round(decimal.Parse(node.Attributes["time"].Value, CultureInfo.InvariantCulture) * 1000);
                    }
                    catch
                    {
                        // Any exception while reading the time, such as a non-numeric value, gives
                        // a zero duration rather than stopping the parse.
                        result.Time = 0;
                    }

                    totalDuration += result.Time;

                    // Results are laid end to end. Starting at 10:00:00.000 with times 12 and 30,
                    // the first case spans .000 to .012 and the second .012 to .042.
                    result.StartTime = _executionStarted;
                    _executionStarted = _executionStarted.AddMilliseconds(result.Time);
                    result.EndTime = _executionStarted;

                    // Not-run cases also have Result false, so their failure details are looked up
                    // too; absent nodes leave Message and StackTrace null.
                    if (!result.Result)
                    {
                        XmlNode errorMessageNode = node.SelectSingleNode("failure/message");
                        XmlNode stackTraceNode = node.SelectSingleNode("failure/stack-trace");

                        if (errorMessageNode != null)
                        {
                            result.Message = errorMessageNode.InnerText;
                        }
                        
                        if (stackTraceNode != null)
                        {
                            result.StackTrace = stackTraceNode.InnerText;
                        }
                    }
                }
                
                testRun.TotalDuration = totalDuration;
                testRun.TotalFailed = totalFailed;
                testRun.TotalNotRun = totalNotRun;
                testRun.TotalPassed = totalPassed;
                testRun.TotalRun = totalRun;
                // The action's description becomes the run name, which the base class sends as the
                // Test_Run_Name metric.
                testRun.Name = Context.Action.Description;

                return testRun;
            }
            return null;
        }
    }
}

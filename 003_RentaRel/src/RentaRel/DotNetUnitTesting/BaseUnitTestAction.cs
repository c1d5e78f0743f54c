/*
 * Runs a unit test program through the inherited program-execution action, then turns its results
 * into server metrics. InterpretResult first asks the subclass hook InterpretUnitTestResults for a
 * parsed test run and publishes it when one is returned. Only after that does it decide success
 * from the exit code and the IgnoreFailure flag.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using RentaRel.CustomActionApi;
using SolviRia.FinalBuilderServer.ServerAPI;

namespace RentaRel.DotNetUnitTesting
{
    public abstract class BaseUnitTestAction : ExecuteProgramAction
    {
        private const string Property_IgnoreFailure = "IgnoreFailure";

        public bool IgnoreFailure
        {
            get
            {
                // Unboxes the stored property, so it must hold a bool.
                return (bool) GetProperty(Property_IgnoreFailure);
            }
            set
            {
                SetProperty(Property_IgnoreFailure, value);
            }
        }

        /// <summary>
        /// Results are published even when the run fails. A nonzero exit code such as 1 with
        /// IgnoreFailure true still returns true.
        /// </summary>
        public override bool InterpretResult(int resultCode)
        {
            PublishResults(InterpretUnitTestResults());
            
            if ((resultCode != 0) && (!IgnoreFailure))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// The default yields null, which makes PublishResults send nothing.
        /// </summary>
        protected virtual FBUnitTestRun InterpretUnitTestResults()
        {
            return null;
        }

        private void PublishResults(FBUnitTestRun testRun)
        {
            if (testRun == null)
            {
                return;
            }

            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FBUnitTestRun));
                serializer.Serialize(memoryStream, testRun);
                // Serialize leaves the position at the end, so without this rewind ReadToEnd would
                // return an empty string.
                memoryStream.Seek(0, SeekOrigin.Begin);
                
                using (StreamReader reader = new StreamReader(memoryStream))
                {
                    string testResults = reader.ReadToEnd();
                    // Drops everything up to and including the first line break, so the leading
                    // line of the serialized output is not sent.
                    testResults = testResults.Substring(testResults.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
                    Context.SendStringMetric("Unit_Tests", "Test_Results", testResults);
                }
            }

            Context.SendStringMetric("Unit_Tests", "Test_Run_Name", testRun.Name);
            Context.SendIntegerMetric("Unit_Tests", "Tests_Successful", testRun.TotalPassed);
            Context.SendIntegerMetric("Unit_Tests", "Tests_Failed", testRun.TotalFailed);
            Context.SendIntegerMetric("Unit_Tests", "Tests_Not_Run", testRun.TotalNotRun);
            // TotalDuration is a long sum of milliseconds and is narrowed to int here.
            Context.SendIntegerMetric("Unit_Tests", "Tests_Run_Time", (int) testRun.TotalDuration);
        }
    }
}

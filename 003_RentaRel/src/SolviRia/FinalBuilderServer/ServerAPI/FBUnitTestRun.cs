/*
 * Aggregates one test run's totals as serialized attributes and its per-case results as a nested
 * array, and offers a filter over those results.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace SolviRia.FinalBuilderServer.ServerAPI
{
    [Serializable]
    public class FBUnitTestRun
    {
        public FBUnitTestRun()
        {
        }

        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }
        
        [XmlAttribute]
        public int TotalRun 
        { 
            get; 
            set; 
        }

        [XmlAttribute]
        public int TotalNotRun 
        { 
            get; 
            set; 
        }

        [XmlAttribute]
        public int TotalPassed 
        { 
            get; 
            set; 
        }

        [XmlAttribute]
        public int TotalFailed 
        { 
            get; 
            set; 
        }

        [XmlAttribute]
        public long TotalDuration 
        { 
            get; 
            set; 
        }

        public FBUnitTestResult[] Results 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Copies Results into a new list and removes entries whose Result differs, so the stored
        /// array is untouched. FilterResults(false) returns failed and not-run cases alike. A null
        /// Results makes the List constructor throw ArgumentNullException.
        /// </summary>
        public FBUnitTestResult[] FilterResults(bool result)
        {
            List<FBUnitTestResult> list = new List<FBUnitTestResult>(Results);
            list.RemoveAll(delegate(FBUnitTestResult r) { return (r.Result != result); });
            
            return list.ToArray();
        }
    }
}

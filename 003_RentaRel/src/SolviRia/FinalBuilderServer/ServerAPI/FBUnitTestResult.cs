/*
 * Holds one test case's outcome for XML serialization. The scalar properties become attributes,
 * while Message and StackTrace, lacking XmlAttribute, become child elements.
 */
using System;
using System.Xml.Serialization;

namespace SolviRia.FinalBuilderServer.ServerAPI
{
    [Serializable]
    public class FBUnitTestResult
    {
        public FBUnitTestResult()
        {
        }

        [XmlAttribute]
        public string Name 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Duration in milliseconds, as filled in by xUnitAction.
        /// </summary>
        [XmlAttribute]
        public long Time 
        { 
            get; 
            set; 
        }
        
        [XmlAttribute]
        public DateTime StartTime 
        { 
            get; 
            set; 
        }

        [XmlAttribute]
        public DateTime EndTime 
        { 
            get; 
            set; 
        }

        [XmlAttribute]
        public bool Executed 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// True only for a passing case; a case that was not run stays false.
        /// </summary>
        [XmlAttribute]
        public bool Result 
        { 
            get; 
            set; 
        }

        public string Message 
        { 
            get; 
            set; 
        }

        public string StackTrace 
        { 
            get; 
            set; 
        }
    }
}

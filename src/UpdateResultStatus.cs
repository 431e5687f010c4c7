/*
 * Serializes as a Root XML element holding three result strings, WinResult, SosResult and
 * WreResult, with None and Unknown offered as shared status values.
 */
using System;
using System.Xml.Serialization;

namespace utilities
{
    [Serializable()]
    [XmlRoot("Root")]
    public class UpdateResultStatus
    {

        public const string StatusNone = "None";
        public const string StatusUnknown = "Unknown";

        [XmlElement("WinResult")]
        public string WinAppStatus;

        [XmlElement("SosResult")]
        public string SosStatus;

        [XmlElement("WreResult")]
        public string WinreStatus;
    }
}

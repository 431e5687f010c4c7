/*
 * Flattens an XML diagnostic log into text made of name=value lines. DiagsLog.Parse walks the
 * children of the element it is given: it writes the top-level values itself and hands the
 * ePSA_Data and BIOS_Data elements to the nested EpsaData and BiosData objects, which in turn hand
 * LogData to a LogData object. Each object collects its lines in its own ret field. A parent
 * appends the child's ret only after the child's Parse returns, so lines come out in document
 * order, with each key prefixed by its section path. A few values are also kept in fields for
 * direct access.
 */
using System;
using System.Xml;

namespace Evrivex
{
    /// <summary>
    /// One parsed log: the flat text in ret, LogNum, and the two section objects, which the
    /// constructor creates so Parse can be called at once.
    /// </summary>
    public class DiagsLog
    {
        // Element names.
        public const string N_ROOT = "SupportAssistPrebootDiagnosticLog";
        /// <summary>
        /// Matching in every Parse is by exact, case-sensitive XmlNode.Name, and the same constant
        /// is reused as the last segment of the output key.
        /// </summary>
        public const string N_SCHEMA = "Schema";
        public const string N_LOGTIMESTAMP = "LogTimeStamp";
        public const string N_LOGNUMBER = "LogNumber";
        /// <summary>
        /// Elements with this name and BIOS_Data are not turned into a line themselves; their
        /// children are parsed by the section objects.
        /// </summary>
        public const string N_EPSADATA = "ePSA_Data";
        public const string N_BIOSDATA = "BIOS_Data";
        public const string N_DEVICE = "Device";
        public const string N_LOGDATA = "LogData";
        public const string N_MEMRXCOUNT = "MemRxCount";
        public const string N_DIMMIDENTIFIER = "DimmIdentifier";
        public const string N_DIMMMANUFACTURER = "DimmManufacturer";
        public const string N_RESULT = "Result";
        public const string N_RETCODE = "ReturnCode";
        public const string N_DEVTESTED = "DevicesTested";
        public const string N_EPSAFULLVERSION = "ePSAFullVersion";
        public const string N_EPSAINVOCATIONCOUNT = "ePSAInvocationCount";
        public const string N_QRCODEURL = "QRCodeURL";
        public const string N_EPSALOGTIMESTAMP = "ePSALogTimeStamp";
        public const string N_EPSAVERSION = "ePSAVersion";
        public const string N_VALIDCODE = "ValidationCode";
        public const string N_ERRCODE = "ErrorCode";
        /// <summary>
        /// Matched in both LogData and BiosData, so it can appear as two different keys, one under
        /// each prefix.
        /// </summary>
        public const string N_ERRMSG = "ErrorMessage";
        /// <summary>
        /// Matched in both LogData and EpsaData, giving EpsaData.LogData.MemRxHealed and
        /// EpsaData.MemRxHealed as separate keys.
        /// </summary>
        public const string N_MEMRXHEALED = "MemRxHealed";
        public const string N_ERRCAT = "ErrorCategory";
        public const string N_FLAGS = "Flags";
        public const string N_FRU = "FRU_String";
        public const string N_SOSAVAIL = "SOS_Available";
        public const string N_TIMEOUTSEC = "TimeOutSeconds";
        public const string N_OSBOOTFAILCOUNT = "OSBootFailCount";

        //format string for each key/value pair: name=value\n
        public static readonly string KVFMT = "{0}={1}" + Environment.NewLine;

        //string containing name value pair for all strings contained in this log.
        public string ret = string.Empty;

        // For easier syntax access:
        // member elements
        public string LogNum = string.Empty;

        /// <summary>
        /// Innermost section; its keys start with EpsaData.LogData, so they read as a path below
        /// the ePSA_Data section.
        /// </summary>
        public class LogData
        {
            //prefix string for all key names in this object.
            protected const string pref = "EpsaData.LogData";

            /// <summary>
            /// Appended to and never cleared, so calling Parse a second time adds a second copy of
            /// the lines.
            /// </summary>
            public string ret = string.Empty; //string containing name value pair for all strings contained in this log.

            public LogData()
            {
            }

            /// <summary>
            /// Visits only the direct children of parent; a child that has sub-elements is not
            /// descended into, and its InnerText joins the text of all its descendants with no
            /// separator.
            /// </summary>
            public void Parse(XmlNode parent)
            {
                foreach (XmlNode node in parent.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case N_EPSALOGTIMESTAMP:
                            // For <ErrorCode>5</ErrorCode> this appends
                            // "EpsaData.LogData.ErrorCode=5" followed by Environment.NewLine.
                            ret += string.Format(KVFMT,
                                    pref + "." + N_EPSALOGTIMESTAMP,
                                    node.InnerText);
                            break;

                        case N_EPSAVERSION:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_EPSAVERSION,
                                    node.InnerText);
                            break;

                        case N_ERRCODE:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_ERRCODE,
                                    node.InnerText);
                            break;

                        case N_VALIDCODE:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_VALIDCODE,
                                    node.InnerText);
                            break;

                        case N_ERRMSG:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_ERRMSG,
                                    node.InnerText);
                            break;

                        case N_MEMRXHEALED:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_MEMRXHEALED,
                                    node.InnerText);
                            break;

                        default:
                            // Unrecognised names produce no line. Non-element children such as
                            // comments also arrive here, under names like #comment.
                            LogWrapper.Logger.Debug("Unknown node: " + node.Name);
                            break;
                    }
                } //end foreach children loop
            }
        }

        /// <summary>
        /// Middle section: it turns its own simple children into EpsaData.* lines and passes the
        /// LogData child to the logData object.
        /// </summary>
        public class EpsaData
        {
            //prefix string for all key names in this object.
            protected const string pref = "EpsaData";

            public LogData logData = null;

            public string EpsaFullVersion = string.Empty;//epsaFullVersion member is outside Logdata element.

            public string ret = string.Empty; //string containing name value pair for all strings contained in this log.

            /// <summary>
            /// logData must exist before Parse runs, because the LogData case calls it without a
            /// null check.
            /// </summary>
            public EpsaData()
            {
                logData = new LogData();
            }

            public void Parse(XmlNode parent)
            {
                foreach (XmlNode node in parent.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case N_DEVTESTED:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_DEVTESTED,
                                    node.InnerText);
                            break;

                        case N_LOGDATA:
                            // Parse runs before the append, so the LogData lines appear in ret at
                            // the place where the LogData element stands among its siblings.
                            logData.Parse(node);
                            ret += logData.ret;
                            break;

                        case N_EPSAFULLVERSION:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_EPSAFULLVERSION,
                                    node.InnerText);
                            // Kept in a field as well as in ret. If the element repeats, ret gets
                            // every value, but the field keeps only the last one.
                            EpsaFullVersion = node.InnerText;
                            break;

                        case N_EPSAINVOCATIONCOUNT:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_EPSAINVOCATIONCOUNT,
                                    node.InnerText);
                            break;

                        case N_SCHEMA:
                            // The prefix keeps this key apart from the top-level Schema line that
                            // DiagsLog.Parse writes without a prefix.
                            ret += string.Format(KVFMT,
                                    pref + "." + N_SCHEMA,
                                    node.InnerText);
                            break;

                        case N_RESULT:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_RESULT,
                                    node.InnerText);
                            break;

                        case N_RETCODE:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_RETCODE,
                                    node.InnerText);
                            break;

                        case N_QRCODEURL:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_QRCODEURL,
                                    node.InnerText);
                            break;

                        case N_MEMRXHEALED:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_MEMRXHEALED,
                                    node.InnerText);
                            break;

                        case N_MEMRXCOUNT:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_MEMRXCOUNT,
                                    node.InnerText);
                            break;

                        case N_DIMMIDENTIFIER:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_DIMMIDENTIFIER,
                                    node.InnerText);
                            break;

                        case N_DIMMMANUFACTURER:
                            ret += string.Format(KVFMT,
                                    pref + "." + N_DIMMMANUFACTURER,
                                    node.InnerText);
                            break;

                        default:
                            LogWrapper.Logger.Debug("Unknown node: " + node.Name);
                            break;
                    }
                } //End foreach children
            }
        }

        /// <summary>
        /// Section holding the values from BIOS_Data, written under the BiosData prefix;
        /// ErrorCategory is also kept in ErrCat.
        /// </summary>
        public class BiosData
        {
            public enum Flag
            {
                BIOS_FL_SOS_AVAILABLE = 0,
                BIOS_FL_DBAR_AVAILABLE = 1,
                BIOS_FL_DISABLE_IN_SETUP = 2,
                BIOS_FL_SHUTDOWN = 3
            }

            public string ErrCat = string.Empty;

            /// <summary>
            /// Plays the same role as the pref constants in the other sections, but it is an
            /// instance field.
            /// </summary>
            protected string pref = "BiosData";
            //prefix string for all key names in this object.

            public string ret = string.Empty; //string containing name value pair for all strings contained in this log.

            public BiosData()
            {
            }

            public void Parse(XmlNode parent)
            {
                foreach (XmlNode node in parent.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case N_ERRCAT:
                            // Stored first so the field and the written line carry the same text;
                            // with repeated elements the field ends up holding the last value.
                            ErrCat = node.InnerText;

                            ret += string.Format(KVFMT,
                                        pref + "." + N_ERRCAT,
                                        ErrCat);
                            break;

                        case N_ERRMSG:
                            ret += string.Format(KVFMT,
                                        pref + "." + N_ERRMSG,
                                        node.InnerText);
                            break;

                        case N_FLAGS:
                            ret += string.Format(KVFMT,
                                        pref + "." + N_FLAGS,
                                        node.InnerText);
                            break;

                        case N_FRU:
                            ret += string.Format(KVFMT,
                                        pref + "." + N_FRU,
                                        node.InnerText);
                            break;

                        case N_SOSAVAIL:
                            ret += string.Format(KVFMT,
                                        pref + "." + N_SOSAVAIL,
                                        node.InnerText);
                            break;

                        case N_TIMEOUTSEC:
                            ret += string.Format(KVFMT,
                                        pref + "." + N_TIMEOUTSEC,
                                        node.InnerText);
                            break;

                        case N_OSBOOTFAILCOUNT:
                            ret += string.Format(KVFMT,
                                        pref + "." + N_OSBOOTFAILCOUNT,
                                        node.InnerText);
                            break;

                        default:
                            LogWrapper.Logger.Debug("Unknown node: " + node.Name);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Both are created by the constructor and filled only by Parse; their ret text is also
        /// copied into this object's ret.
        /// </summary>
        public EpsaData epsaData = null;
        public BiosData biosData = null;

        public DiagsLog()
        {
            epsaData = new EpsaData();
            biosData = new BiosData();
        }

        /// <summary>
        /// Returns the collected lines. The text is empty before Parse runs, or when no child of
        /// the parsed element was recognised.
        /// </summary>
        public override string ToString()
        {
            return ret;
        }

        /// <summary>
        /// Expects the root element. Top-level keys get no prefix, e.g.
        /// &lt;LogNumber&gt;7&lt;/LogNumber&gt; gives "LogNumber=7" plus a newline.
        /// </summary>
        public void Parse(XmlNode parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                switch (node.Name)
                {
                    case N_SCHEMA:
                        ret += string.Format(KVFMT, N_SCHEMA, node.InnerText);
                        break;

                    case N_LOGNUMBER:
                        // With several LogNumber elements, ret lists each one, but LogNum keeps
                        // only the last.
                        LogNum = node.InnerText;
                        ret += string.Format(KVFMT, N_LOGNUMBER, LogNum);
                        break;

                    case N_LOGTIMESTAMP:
                        ret += string.Format(KVFMT, N_LOGTIMESTAMP, node.InnerText);
                        break;

                    case N_EPSADATA:
                        // The section parses first and then its whole ret is appended, placing its
                        // lines where the section element appears in the document.
                        epsaData.Parse(node);
                        ret += epsaData.ret;
                        break;

                    case N_BIOSDATA:
                        biosData.Parse(node);
                        ret += biosData.ret;
                        break;

                    default:
                        LogWrapper.Logger.Debug("Unknown node: " + node.Name);
                        break;
                }
            } // End foreach children loop
        }
    }
}

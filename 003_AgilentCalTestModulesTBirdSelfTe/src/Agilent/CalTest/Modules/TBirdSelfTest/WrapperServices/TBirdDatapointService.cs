/*
 * Gives the framework self-test limits and temperature-compensation values, read from an XML
 * limits file beside the module assembly. The constructor sets the static file name and DUT driver
 * on a single shared SelfTestLimit instance and then loads it. Loading walks each test element and
 * stores its condition entries in string tables keyed "test:condition". It goes into nested fw,
 * model, board and option elements only when the DUT matches them. GetLimits and GetTempComp cast
 * the operation to TBirdSelfTestBase, take the first condition value as an int and look it up,
 * returning NaN when there is no entry. Because SelfTestLimit is a singleton with static settings,
 * every instance of this service shares the same tables and the DUT that was set last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBirdSelfTest.Measurements;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBirdSelfTest.WrapperServices
{
    /// <summary>
    /// The default datapoint service for T-Bird Self-Tests
    /// </summary>
    [DesignerCategory("Code")]
    internal class TBirdDatapointService : DatapointService
    {
        private const string SELFTEST_XML_LIMITS = "TbirdSelfTestLimits.xml";
        private SelfTestLimit m_limit;

        #region Datapoint service function

        /// <summary>
        /// Instantiates a new instance of the TBirdDatapointService class
        /// </summary>
        /// <param name="configurationService">Configuration service</param>
        /// <param name="dut">T-Bird DUT Driver</param>
        public TBirdDatapointService(IConfigurationService configurationService, TBirdDutDriver dut)
        {
            // The limits file ships beside the module assembly; its fw, model, board and option
            // filters are resolved against this DUT when the limits are loaded.
            SelfTestLimit.Filename = Path.Combine(Path.GetDirectoryName(typeof(TBirdDatapointService).Assembly.Location), SELFTEST_XML_LIMITS);
            // The instrument must be set before loadLimits, because the fw, model, board and
            // option elements query it while parsing.
            SelfTestLimit.Instrument = dut;
            m_limit = SelfTestLimit.getSelfTestLimit();
            m_limit.loadLimits();
        }

        #region Get Limits

        /// <summary>
        /// GetLimits
        /// </summary>
        public override void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit, out double upperLimit)
        {
            // The operation must be a TBirdSelfTestBase; any other object throws an
            // InvalidCastException.
            int OpNum = ((TBirdSelfTestBase)operation).OperationNumber;

            object[] Conditions = new object[conditions.Count];
            conditions.Values.CopyTo(Conditions, 0);

            // Only the first value in the dictionary's enumeration is used, and it must be a boxed
            // int. An empty dictionary makes this index throw.
            int condition = (int)Conditions[0];

            // The lookup key joins operation and condition, e.g. operation 101 with condition 2
            // looks up "101:2".
            bool isCondition = m_limit.limitExists(((TBirdSelfTestBase)operation).OperationNumber, condition);

            if (isCondition)
            {
                lowerLimit = m_limit.getLowerLimit(OpNum, condition);
                upperLimit = m_limit.getUpperLimit(OpNum, condition);
            }
            else
            {
                // When no entry exists, both limits are NaN instead of an exception.
                lowerLimit = Double.NaN;
                upperLimit = Double.NaN;
            }
        }

        /// <summary>
        /// GetTempComp
        /// </summary>
        /// <param name="operation">operation</param>
        /// <param name="conditions">conditions</param>
        /// <param name="target">target</param>
        /// <param name="tc">tc</param>
        /// <returns>true or false</returns>
        public override bool GetTempComp(object operation, Dictionary<string, object> conditions, ref double target, ref double tc)
        {
            int OpNum = ((TBirdSelfTestBase)operation).OperationNumber;

            object[] Conditions = new object[conditions.Count];
            conditions.Values.CopyTo(Conditions, 0);

            int condition = (int)Conditions[0];

            // The target is stored per test number, while tc is stored per test and condition. The
            // return value tells the caller whether compensation data was found.
            bool isCondition = m_limit.tempCompExists(((TBirdSelfTestBase)operation).OperationNumber, condition);

            if (isCondition)
            {
                target = m_limit.getTargetValue(OpNum);
                tc = m_limit.getTempCompValue(OpNum, condition);
            }
            else
            {
                target = Double.NaN;
                tc = Double.NaN;
            }

            return isCondition;
        }

        #endregion

        #endregion

        #region SelfTestLimit class
        /// <summary>
        /// Holds the parsed limits in one process-wide instance that getSelfTestLimit creates on
        /// first use. Filename and Instrument are static and shared by every caller.
        /// </summary>
        private class SelfTestLimit
        {
            /// <summary>
            /// The tables store the raw attribute strings, which are converted to double only on
            /// lookup. A non-numeric "l" value therefore loads without error and throws a
            /// FormatException only when that limit is read.
            /// </summary>
            private Hashtable m_lowerLimit = new Hashtable();
            private Hashtable m_upperLimit = new Hashtable();
            private Hashtable m_tempCompValue = new Hashtable();
            /// <summary>
            /// Keyed by test number alone, unlike the other three tables.
            /// </summary>
            private Hashtable m_targetValue = new Hashtable();

            private static string s_filename;
            private byte[] m_xmlString;
            private string m_limitRev;
            private static TBirdDutDriver s_instrument;
            private static SelfTestLimit theSelfTestLimit;

            private SelfTestLimit()
            {
                try
                {
                    m_xmlString = new byte[1];
                }
                catch
                {
                    m_xmlString = new byte[1];
                }
            }

            /// <summary>
            /// Returns the single instance, creating it on the first call.
            /// </summary>
            public static SelfTestLimit getSelfTestLimit()
            {
                if (theSelfTestLimit == null)
                {
                    theSelfTestLimit = new SelfTestLimit();
                }
                return theSelfTestLimit;
            }

            public static string Filename
            {
                set
                {
                    s_filename = value;
                }
            }

            public static TBirdDutDriver Instrument
            {
                set
                {
                    s_instrument = value;
                }
            }

            public string XmlLimits
            {
                get
                {
                    // ASCII conversion in both directions; any non-ASCII character in a value set
                    // here becomes '?'.
                    return Encoding.ASCII.GetString(m_xmlString, 0, m_xmlString.Length);
                }
                set
                {
                    m_xmlString = Encoding.ASCII.GetBytes(value);
                }
            }

            public string LimitRevision
            {
                get
                {
                    return m_limitRev;
                }
            }

            /// <summary>
            /// Throws when no file name has been set; a failed read falls through to parsing.
            /// </summary>
            public void loadLimits()
            {
                if (s_filename == null)
                    throw new Exception("Limits filename not set in class SelfTestLimit");

                try
                {
                    m_xmlString = File.ReadAllBytes(s_filename);
                }
                catch
                {
                    // A missing or unreadable file parses as invalid, which clears all limits.
                    m_xmlString = new byte[1];
                }

                readXmlLimitString();
            }

            /// <summary>
            /// Parses the given XML into the tables, then calls saveLimits, which throws if no file
            /// name has been set.
            /// </summary>
            public void updateLimits(string xmlString)
            {
                m_xmlString = Encoding.ASCII.GetBytes(xmlString);
                readXmlLimitString();
                saveLimits();
            }

            public void saveLimits()
            {
                if (s_filename == null)
                    throw new Exception("Limits filename not set in class SelfTestLimit");
            }

            private void readXmlLimitString()
            {
                MemoryStream memoryXml = new MemoryStream(m_xmlString);
                XmlDocument readXml = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities referenced
                // by the file.
                readXml.XmlResolver = null;
                string testNumber;
                double target;
                string message;

                try
                {
                    readXml.Load(memoryXml);
                    // The root element must have a "rev" attribute; if it is missing, a
                    // NullReferenceException lands in the catch below.
                    m_limitRev = readXml.DocumentElement.Attributes["rev"].Value;

                    // Only direct "test" children of the root are read; each needs "num" and
                    // "target" attributes, and target is parsed with the invariant culture, e.g.
                    // "1.5".
                    foreach (XmlNode test in (readXml.DocumentElement.SelectNodes("test")))
                    {
                        testNumber = test.Attributes["num"].Value;
                        target = Convert.ToDouble(test.Attributes["target"].Value, System.Globalization.CultureInfo.InvariantCulture);
                        getConditions(test, testNumber, target);
                    }
                }
                catch (Exception e)
                {
                    message = "An error occurred while reading the XML limit string.\n" + e.Message;
                    // Any failure empties all four tables, including entries from tests read
                    // before the error. A successful parse does not clear them first, so a reload
                    // keeps earlier keys that it doesn't overwrite.
                    m_limitRev = "Invalid Limits";
                    m_lowerLimit.Clear();
                    m_upperLimit.Clear();
                    m_targetValue.Clear();
                    m_tempCompValue.Clear();
                }
            }

            /// <summary>
            /// Called for each test element and again for each matching filter element, with the
            /// same test number and target, so conditions at any depth land under the same keys.
            /// </summary>
            private void getConditions(XmlNode node, string testNumbers, double target)
            {
                // A "num" attribute may list several tests separated by commas; any text after a
                // '|' is dropped from the key, e.g. "101,102" stores both "101" and "102".
                string[] testNumberList = testNumbers.Split(',');
                string condition;
                int[] currentFWRev, minFWRev;
                int i;
                bool flag;
                string bdData;
                string[] dataItem;
                XmlAttribute hwid, rev;

                // For any test number listed, get limits
                foreach (string testNumber in testNumberList)
                {
                    // The "R" format keeps the double exact through the round trip back in
                    // getTargetValue.
                    m_targetValue[testNumber.Split('|')[0]] = target.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

                    // Children are handled in document order and entries are assigned, not added.
                    // A later "cond" for the same key overwrites an earlier one, so conditions
                    // inside a matching filter that follows the defaults replace them.
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        switch (childNode.Name)
                        {
                            case "cond":
                                // Each "cond" needs num, l, h and tc. A missing attribute throws
                                // and makes readXmlLimitString empty every table.
                                condition = childNode.Attributes["num"].Value;
                                m_lowerLimit[testNumber.Split('|')[0] + ":" + condition] = childNode.Attributes["l"].Value;
                                m_upperLimit[testNumber.Split('|')[0] + ":" + condition] = childNode.Attributes["h"].Value;
                                m_tempCompValue[testNumber.Split('|')[0] + ":" + condition] = childNode.Attributes["tc"].Value;
                                break;
                            case "fw":
                                // Check minimum firmware revision before testing limits node
                                currentFWRev = new int[3];
                                minFWRev = new int[3];
                                // Compares three dot-separated numeric fields; a missing or
                                // non-numeric field on either side counts as 0.
                                for (i = 0; i < 3; i++)
                                {
                                    try
                                    {
                                        currentFWRev[i] = Convert.ToInt32((s_instrument.FWRev.Split('.')[i]));
                                    }
                                    catch
                                    {
                                        currentFWRev[i] = 0;
                                    }

                                    try
                                    {
                                        minFWRev[i] = Convert.ToInt32((childNode.Attributes["rev"].Value.Split('.')[i]));
                                    }
                                    catch
                                    {
                                        minFWRev[i] = 0;
                                    }
                                }

                                // The DUT's revision must be at least the minimum, e.g. DUT
                                // "1.20.3" against rev "1.19.0": major equal, minor 20 > 19, so
                                // the node is read. DUT "1.19.0" against "1.20" is not.
                                if (currentFWRev[0] > minFWRev[0])
                                    getConditions(childNode, testNumber, target);
                                else if ((currentFWRev[0] == minFWRev[0]) && (currentFWRev[1] > minFWRev[1]))
                                    getConditions(childNode, testNumber, target);
                                else if ((currentFWRev[0] == minFWRev[0]) && (currentFWRev[1] == minFWRev[1]) && (currentFWRev[2] >= minFWRev[2]))
                                    getConditions(childNode, testNumber, target);
                                break;
                            case "model":
                                // Needs an exact, case-sensitive match with the DUT's model
                                // number.
                                if (childNode.Attributes["name"].Value == s_instrument.ModelNumber)
                                {
                                    getConditions(childNode, testNumber, target);
                                }
                                break;
                            case "board":
                                flag = true;
                                string name = childNode.Attributes["name"].Value;
                                hwid = childNode.Attributes["hwid"];
                                rev = childNode.Attributes["rev"];

                                // Asks the instrument for the named board's data and strips the
                                // surrounding quotes. An empty reply skips this element, because
                                // the break leaves the switch.
                                s_instrument.WriteDevice("serv:prod:card:data? \"" + name + "\"");
                                bdData = s_instrument.ReadDevice();
                                bdData = bdData.Trim('"');

                                if (bdData == "")
                                {
                                    flag = false;
                                    break;
                                }

                                // Field 0 of the reply must be at least the "hwid" attribute as
                                // unsigned integers. The first character of field 4 must be at
                                // least that of "rev" in character order. Example: hwid="2",
                                // rev="B", field 0 "3" and field 4 starting with 'C' passes both
                                // checks. A non-numeric field 0, or fewer than five fields when
                                // rev is given, throws and invalidates the whole file.
                                dataItem = bdData.Split(',');

                                if (hwid != null)
                                {
                                    if (Convert.ToUInt32(dataItem[0]) < Convert.ToUInt32(hwid.Value))
                                        flag = false;
                                }

                                if (rev != null)
                                {
                                    if (dataItem[4][0] < rev.Value[0])
                                        flag = false;
                                }

                                if (flag == true)
                                    getConditions(childNode, testNumber, target);
                                break;
                            case "option":
                                // The element is read only when the DUT reports the named option
                                // as installed.
                                if (s_instrument.OptionPresent(childNode.Attributes["name"].Value))
                                {
                                    getConditions(childNode, testNumber, target);
                                }
                                break;
                        }
                    }
                }
            }

            public bool limitExists(int testNumber, int conditionNumber)
            {
                // Existence is checked against the lower-limit table. Since each "cond" fills the
                // lower, upper and tc tables together, the upper limit is normally present as
                // well.
                return m_lowerLimit.ContainsKey(testNumber + ":" + conditionNumber);
            }

            public bool tempCompExists(int testNumber, int conditionNumber)
            {
                return m_tempCompValue.ContainsKey(testNumber + ":" + conditionNumber);
            }

            public double getLowerLimit(int testNumber, int conditionNumber)
            {
                string key = testNumber.ToString() + ":" + conditionNumber.ToString();

                if (m_lowerLimit.ContainsKey(key))
                {
                    // The stored string is parsed with the invariant culture; a missing key gives
                    // NaN.
                    return Convert.ToDouble(m_lowerLimit[key], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return Double.NaN;
                }
            }

            public double getUpperLimit(int testNumber, int conditionNumber)
            {
                string key = testNumber.ToString() + ":" + conditionNumber.ToString();

                if (m_upperLimit.ContainsKey(key))
                {
                    return Convert.ToDouble(m_upperLimit[key], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return Double.NaN;
                }
            }

            public double getTempCompValue(int testNumber, int conditionNumber)
            {
                string key = testNumber.ToString() + ":" + conditionNumber.ToString();

                if (m_tempCompValue.ContainsKey(key))
                {
                    return Convert.ToDouble(m_tempCompValue[key], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return Double.NaN;
                }
            }

            /// <summary>
            /// The target is looked up by test number alone, so every condition of a test shares
            /// it.
            /// </summary>
            public double getTargetValue(int testNumber)
            {
                string key = testNumber.ToString();

                if (m_targetValue.ContainsKey(key))
                {
                    return Convert.ToDouble(m_targetValue[key], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    return Double.NaN;
                }
            }
        }

        #endregion
    }
}

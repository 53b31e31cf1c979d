/*
 * Reads debug settings from an XML file laid out as Root, then a named element, then a child
 * element carrying a "value" attribute. The caller's default comes back whenever the file, an
 * element or the attribute is missing. The string reader finds and parses the file, and the int
 * reader calls it and converts the text.
 */
namespace Dorbelio.GartaLin.Connectivity.IOServer {
    using System;
    using System.IO;
    using System.Xml;

    public class IoDebugSettings {
        // ReSharper disable once FieldCanBeMadeReadOnly.Local
        // ReSharper disable once InconsistentNaming
        private static string fileName = "_KtDebugSettings.xml";
        private static string basePath = AppDomain.CurrentDomain.BaseDirectory;
        private static string fullFileName = Path.Combine(basePath, fileName);

        public static int GetAttributeValueInt(string nodeName, string attributeName, int defaultValue) {
            int result = defaultValue;
            string readResult = GetAttributeValueString(nodeName, attributeName, string.Empty);
            if (readResult != string.Empty) {
                // TryParse leaves result at 0 on failure, so it is reset. For example, "abc" gives
                // defaultValue and "42" gives 42.
                if (!int.TryParse(readResult, out result)) {
                    result = defaultValue;
                }
            }

            return result;
        }

        public static string GetAttributeValueString(string nodeName, string attributeName, string defaultValue) {
            string result = defaultValue;

            // Any exception, such as malformed XML or an unreadable file, is swallowed, and the
            // default is returned.
            try {
                var fi = new FileInfo(fileName);
                if (!fi.Exists) {
                    // Looks first in the working directory. If the file is not there, the static
                    // field switches to the base-directory path, and every later call uses that
                    // path.
                    fileName = fullFileName;
                    fi = new FileInfo(fileName);
                }

                if (fi.Exists) {
                    var xmlDocument = new XmlDocument();
                    xmlDocument.Load(fileName);
                    XmlNode rootNode = xmlDocument.SelectSingleNode("Root");
                    if (rootNode != null) {
                        XmlNode node = rootNode.SelectSingleNode(nodeName);
                        if (node != null) {
                            XmlNode attributeNode = node.SelectSingleNode(attributeName);
                            if (attributeNode != null) {
                                foreach (XmlAttribute att in attributeNode.Attributes) {
                                    // Names are matched ignoring case. If both "Value" and "value"
                                    // exist, the last one read wins.
                                    string attributeCase = att.Name.ToLower();
                                    if (attributeCase == "value") {
                                        result = att.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception) {
            }

            return result;
        }
    }
}

using System.Xml.Linq;

namespace utilities
{
    /// <summary>
    /// Lenient LINQ to XML readers. Missing data is logged and returned as null or a default, never
    /// thrown.
    /// </summary>
    public static class XMLUtils
    {
        /// <summary>
        /// Get value in string by node tag
        /// </summary>
        /// <param name="baseElement">Element to parse the value node</param>
        /// <param name="nodeTag">Node tag used to get the element value</param>
        /// <returns>Value of the node</returns>
        public static string ParseElementNodeString(XElement baseElement, string nodeTag)
        {
            string strValue = null;

            // Only the first direct child with this tag is used. Value joins all of that child's
            // descendant text.
            XElement node = baseElement.Element(nodeTag);
            // Returns null when the child is missing, and an empty string when it exists but is
            // empty.
            if (node != null)
            {
                strValue = node.Value;
            }
            else
            {
                LogWrapper.Logger.Warn("This element hasn't sub node with tag:" + nodeTag + ", element:" + baseElement);
            }

            return strValue;
        }

        /// <summary>
        /// Parse attribute with bool value
        /// </summary>
        /// <param name="baseElement">element to dig into the attribute</param>
        /// <param name="attrTag">attribute tag</param>
        /// <param name="defaultValue">default value</param>
        /// <returns>Returns false if the attribute exists but is not a bool, else true</returns>
        public static bool ParseElementAttributeBool(XElement baseElement, string attrTag, bool defaultValue, out bool value)
        {
            bool retValue;

            XAttribute attr = baseElement.Attribute(attrTag);
            if (attr == null)
            {
                value = defaultValue;
                retValue = true;
            }
            else
            {
                // On a malformed value, TryParse leaves value false rather than defaultValue, and
                // the method returns false.
                retValue = bool.TryParse(attr.Value, out value);
                if (!retValue)
                {
                    LogWrapper.Logger.Error("This attribute should be bool! Tag:" + attrTag + ", baseElement:" + baseElement);
                }
            }

            return retValue;
        }
    }
}

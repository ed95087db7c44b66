// Stand-in for the host framework's XML helpers (cyviRix.Framework.Xml).
using System;
using System.Globalization;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.Framework.Xml
{
    public static class XmlExtensions
    {
        /// <summary>
        /// The value of the first element that the XPath finds from this node, converted to T (a string,
        /// a Guid, a DateTime or an enum by name); the default value where no element is found.
        /// </summary>
        public static T GetElementValue<T>(this XNode node, string xpath, T defaultValue)
        {
            XElement element = node.XPathSelectElement(xpath);
            if (element == null)
            {
                return defaultValue;
            }
            Type type = typeof(T);
            if (type == typeof(Guid))
            {
                return (T)(object)Guid.Parse(element.Value);
            }
            if (type == typeof(DateTime))
            {
                return (T)(object)DateTime.Parse(element.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, element.Value);
            }
            return (T)Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);
        }
    }
}

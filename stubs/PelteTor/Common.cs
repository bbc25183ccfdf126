// Stands in for the host program's common helpers: configuration reading, deep copy, conversions.
using System.Xml.Serialization;

namespace PelteTor.Common
{
    public static class mConfig
    {
        /// <summary>
        /// isFile true: value is a file's path; false: value is the XML text itself.
        /// </summary>
        public static T XmlRead<T>(string value, bool isFile)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (TextReader reader = isFile ? new StreamReader(value) : new StringReader(value))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        public static T Clone<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return XmlRead<T>(writer.ToString(), false);
            }
        }

        public static string GetRootPath()
        {
            return AppContext.BaseDirectory.TrimEnd('/', '\\');
        }
    }

    public static class AConvert
    {
        public static bool ToBoolean(object value)
        {
            return Convert.ToBoolean(value);
        }
    }
}

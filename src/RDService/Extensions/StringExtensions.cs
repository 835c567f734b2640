/*
 * Parses an XML string into T with a new XmlSerializer, for example text for PidOptions. A null
 * string throws from StringReader, and malformed or mismatched XML throws
 * InvalidOperationException.
 */
using System.IO;
using System.Xml.Serialization;

namespace QuasaVo.RDService.Extensions
{
    static class StringExtensions
    {
        internal static T Deserialize<T>(this string value)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (TextReader reader = new StringReader(value))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}

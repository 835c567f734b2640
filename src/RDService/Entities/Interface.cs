/*
 * XML Interface element with id and path attributes; both stay null, and unwritten, until set.
 */
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlRoot(ElementName = "Interface")]
    public sealed class Interface
    {
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "path")]
        public string Path { get; set; }

        internal Interface() { }
    }
}

/*
 * One name/value pair, serialized as a Param element carrying both as attributes, as repeated
 * under additional_info.
 */
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlRoot(ElementName = "Param")]
    public sealed class DeviceInfoParam
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "value")]
        public string Value { get; set; }

        internal DeviceInfoParam() { }
    }
}

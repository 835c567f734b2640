/*
 * Empty type that serializes as a bare KeepAliveInfo element with no content.
 */
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlType(TypeName = "KeepAliveInfo")]
    public sealed class KeepAliveInfo { internal KeepAliveInfo() { } }
}

/*
 * Describes a device as a DeviceInfo XML element, with its identifiers and codes as attributes,
 * free text as the element body and an optional additional_info child. AdditionalInfo wraps a list
 * so that each name/value entry serializes as a repeated Param element directly under
 * additional_info, with no extra wrapper.
 */
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlType(TypeName = "DeviceInfo")]
    public sealed class DeviceInfo
    {
        [XmlAttribute(AttributeName = "dpId")]
        public string DpId { get; set; }
        [XmlAttribute(AttributeName = "rdsId")]
        public string RdsId { get; set; }
        [XmlAttribute(AttributeName = "rdsVer")]
        public string RdsVer { get; set; }
        [XmlAttribute(AttributeName = "dc")]
        public string Dc { get; set; }
        [XmlAttribute(AttributeName = "mi")]
        public string Mi { get; set; }
        [XmlAttribute(AttributeName = "mc")]
        public string Mc { get; set; }
        [XmlAttribute(AttributeName = "error")]
        public string Error { get; set; }
        [XmlText]
        public string Value { get; set; }
        [XmlElement(ElementName = "additional_info")]
        public AdditionalInfo AdditionalInfo { get; set; }

        /// <summary>
        /// New instances start with fixed dpId, rdsId and rdsVer values and NA for dc, mi and mc,
        /// so these attributes are written even if never set; error, the text body and
        /// additional_info stay null and are left out.
        /// </summary>
        internal DeviceInfo()
        {
            this.DpId = "EXAMPLEDP.DEV";
            this.RdsId = "EXAMPLEDPL0.WIN.001";
            this.RdsVer = "1.0.3";
            this.Mi = this.Mc = this.Dc = "NA";
        }
    }
    [XmlRoot(ElementName = "additional_info")]
    public class AdditionalInfo
    {
        [XmlElement(ElementName = "Param")]
        public global::System.Collections.Generic.List<DeviceInfoParam> Parameters { get; set; }
    }
}

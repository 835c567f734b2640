/*
 * Groups a reset section and a keep-alive section into one XML-serializable object whose
 * parameterless constructor starts both with new default instances.
 */
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlType("ReInitInfo")]
    public sealed class ReInitInfo
    {
        public ResetInfo ResetInfo { get; set; }
        public KeepAliveInfo KeepAliveInfo { get; set; }

        internal ReInitInfo() : this(new ResetInfo(), new KeepAliveInfo()) { }

        /// <summary>
        /// Stores both arguments unchanged, so null values remain null.
        /// </summary>
        internal ReInitInfo(ResetInfo resetInfo, KeepAliveInfo keepAliveInfo)
        { 
            this.ResetInfo = resetInfo;
            this.KeepAliveInfo = keepAliveInfo;
        }
    }
}

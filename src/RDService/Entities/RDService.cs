/*
 * Models the RDService XML element that advertises service state and endpoints. XmlSerializer
 * writes Status and Info as attributes and each Interface entry as its own Interface element. Each
 * constructor call sets the two texts through SetStatus and lists two interfaces: CAPTURE at
 * /rd/capture and DEVICEINFO at /rd/info. ResetInfo and RotateKeysInfo are empty XML types with no
 * members.
 */
using QuasaVo.Uidai;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlRoot(ElementName = "RDService")]
    public sealed class RDService
    {
        [XmlElement(ElementName = "Interface")]
        public List<Interface> Interface { get; set; }

        [XmlAttribute(AttributeName = "status")]
        public string Status { get; set; }

        [XmlAttribute(AttributeName = "info")]
        public string Info { get; set; }

        /// <summary>
        /// With no argument the status is Ready, so a bare instance reports READY.
        /// </summary>
        internal RDService() : this(ValviVioStatus.Ready)
        {
        }

        internal RDService(ValviVioStatus status)
        {
            SetStatus(status);

            // A new list is built on every construction, so each instance advertises the same two
            // endpoints whatever status it was given.
            this.Interface = new List<Entities.Interface>
            {
                new Entities.Interface() {
                    Id = "CAPTURE",
                    Path = "/rd/capture"
                },
                new Entities.Interface () {
                    Id = "DEVICEINFO",
                    Path = "/rd/info"
                }
            };
        }

        /// <summary>
        /// Maps the status enum to the status attribute text and a matching info text.
        /// NotInitialized and NotReady both give NOTREADY. A value outside the four named members
        /// falls to default and leaves both properties unchanged.
        /// </summary>
        internal void SetStatus(ValviVioStatus status)
        {
            switch (status)
            {
                case ValviVioStatus.Ready:
                    this.Status = "READY";
                    this.Info = "QuasaVo OneTouch L0 RDService for UIDAI AADHAAR";
                    break;
                case ValviVioStatus.NotInitialized:
                case ValviVioStatus.NotReady:
                    this.Status = "NOTREADY";
                    this.Info = "No device or service is not ready";
                    break;
                case ValviVioStatus.Used:
                    this.Status = "USED";
                    this.Info = "Other capture process is in progress";
                    break;
                default:
                    break;
            }
        }
    }

    [XmlType(TypeName = "ResetInfo")]
    public sealed class ResetInfo
    {
        internal ResetInfo()
        {
        }
    }

    [XmlType(TypeName = "RotateKeysInfo")]
    public sealed class RotateKeysInfo
    {
        internal RotateKeysInfo()
        {
        }
    }
}

/*
 * Holds a read-only snapshot of service and device state. The constructor sets every value once
 * and the setters are private, so a changed state needs a new instance.
 */
namespace QuasaVo.RDService.Entities
{
    internal class ServiceStatus
    {
        public string Status
        {
            get;
            private set;
        }

        public bool HasDevice
        {
            get;
            private set;
        }

        public string DeviceSerialNumber
        {
            get;
            private set;
        }

        public string DeviceModel
        {
            get;
            private set;
        }

        public string DeviceCode
        {
            get;
            private set;
        }

        public string DeviceStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// The parameter order differs from the assignment order: deviceStatus comes third, before
        /// model, serial number and code. Positional callers must follow this signature, not the
        /// order of the properties.
        /// </summary>
        public ServiceStatus(string status, bool hasDevice, string deviceStatus, string deviceModel, string deviceSerialNumber, string deviceCode)
        {
            this.Status = status;
            this.HasDevice = hasDevice;
            this.DeviceModel = deviceModel;
            this.DeviceSerialNumber = deviceSerialNumber;
            this.DeviceCode = deviceCode;
            this.DeviceStatus = deviceStatus;
        }
    }
}

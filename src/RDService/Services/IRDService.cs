using QuasaVo.RDService.Entities;
using QuasaVo.Uidai;

namespace QuasaVo.RDService.Services
{
    internal interface IRDService
    {
        void Initialize();

        ValviVioStatus Status
        {
            get;
        }

        void Terminate();

        void Subscribe(ValviVioEventEventHandler eventHandler);

        ReInitInfo ReInitialize();

        ResetInfo Reset();

        RotateKeysInfo RotateKeys();

        KeepAliveInfo KeepAlive();

        DeviceInfo GetDeviceInfo();

        /// <summary>
        /// Takes the raw PID options text. Status reports the ValviVioStatus that
        /// RDService.SetStatus maps to READY, NOTREADY or USED.
        /// </summary>
        PidData Capture(string pidOptions);
    }
}

/*
 * Declares a service that can be started and stopped, with IsRunning telling which state it is in.
 */
namespace QuasaVo.RDService.Services
{
    internal interface IRDServiceEventService
    {
        bool IsRunning { get; }

        void Start();

        void Stop();
    }
}

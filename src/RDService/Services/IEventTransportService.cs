/*
 * Declares a channel that sends Event objects, reports whether it is connected and accepts an
 * EventReceived subscriber.
 */
using QuasaVo.RDService.Entities;

namespace QuasaVo.RDService.Services
{
    internal interface IEventTransportService
    {
        bool IsConnected { get; }

        void Subscribe(EventReceived eventReceived);

        void Send(Event e);
    }
}

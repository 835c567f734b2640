/*
 * Defines the callback signature and argument type that a transport uses to hand each received
 * Event to its subscribers.
 */
using System;

namespace QuasaVo.RDService.Services
{
    internal delegate void EventReceived(object sender, EventReceivedEventArgs args);

    internal class EventReceivedEventArgs : EventArgs
    {
        public Entities.Event Event { get; }

        public EventReceivedEventArgs(Entities.Event ev)
        {
            Event = ev;
        }
    }
}

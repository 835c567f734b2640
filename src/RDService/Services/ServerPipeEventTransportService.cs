/*
 * Carries events as JSON strings over a named server pipe. Each string received is deserialized
 * into an Event and passed to subscribers, and Send serializes an Event and writes it to the pipe.
 * A client connection sets IsConnected and raises a Connected event. When the pipe closes, it is
 * disposed and a new pipe with the same name is created for the next client. Send logs and
 * swallows write failures.
 */
using System;
using log4net;
using Newtonsoft.Json;
using QuasaVo.RDService.Entities;
using QuasaVo.RDService.IO;

namespace QuasaVo.RDService.Services
{
    internal class ServerPipeEventTransportService : IEventTransportService
    {
        private event EventReceived EventReceivedEventHandler;

        private readonly string _pipeName;

        private ServerPipe _serverPipe;
        private readonly ILog _log;

        public ServerPipeEventTransportService(string pipeName)
        {
            _pipeName = pipeName;
            _log = LogManager.GetLogger(typeof(ServerPipeEventTransportService));

            IsConnected = false;
            _serverPipe = CreatePipe(_pipeName);
        }

        public bool IsConnected { get; private set; }

        private ServerPipe CreatePipe(string pipeName)
        {
            var serverPipe = new ServerPipe(pipeName, p => p.StartStringReaderAsync());
            serverPipe.Connected += ServerPipeOnConnected;
            serverPipe.DataReceived += ServerPipeOnDataReceived;
            serverPipe.PipeClosed += ServerPipeOnPipeClosed;
            return serverPipe;
        }

        /// <summary>
        /// IsConnected is cleared before the pipe is replaced, so callers that check it stop
        /// sending until a new client connects.
        /// </summary>
        private void ServerPipeOnPipeClosed(object sender, EventArgs eventArgs)
        {
            _log.Info("Pipe closed");
            IsConnected = false;
            _serverPipe?.Dispose();
            _serverPipe = null;

            _serverPipe = CreatePipe(_pipeName);
        }

        private void ServerPipeOnDataReceived(object sender, PipeEventArgs pipeEventArgs)
        {
            // Text that is not valid Event JSON throws here; this handler does not catch it.
            var e = JsonConvert.DeserializeObject<Entities.Event>(pipeEventArgs.String);
            EventReceivedEventHandler?.Invoke(this, new EventReceivedEventArgs(e));
        }

        private void ServerPipeOnConnected(object sender, EventArgs eventArgs)
        {
            _log.Info("Pipe connected");
            IsConnected = true;
            // The Connected event carries no message; it lets subscribers push their initial state
            // as soon as a client attaches.
            EventReceivedEventHandler?.Invoke(this, new EventReceivedEventArgs(new Entities.Event(EventType.Information, EventAction.Connected)));
        }

        public void Subscribe(EventReceived eventReceived)
        {
            EventReceivedEventHandler += eventReceived;
        }

        public void Send(Entities.Event e)
        {
            try
            {
                var eventMessage = JsonConvert.SerializeObject(e);
                _serverPipe.WriteString(eventMessage);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
            }
        }
    }
}

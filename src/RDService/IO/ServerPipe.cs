using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QuasaVo.RDService.IO
{
    /// <summary>
    /// Server end of a named pipe. Each instance waits for one client, raises Connected, then hands
    /// itself to the reader callback.
    /// </summary>
    class ServerPipe : BasePipe
    {
        protected NamedPipeServerStream ServerPipeStream;
        public event EventHandler<EventArgs> Connected;
        protected string PipeName { get; set; }

        public ServerPipe(string pipeName, Action<BasePipe> asyncReaderStart)
        {
            AsyncReaderStart = asyncReaderStart;
            PipeName = pipeName;

            // Local users may read and write the pipe, but cannot create new instances of it, change
            // its permissions or take ownership.
            var security = new PipeSecurity();
            var builtinUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var owner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var pipeRightsRWX = PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes
                        | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes
                        | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions;

            security.AddAccessRule(new PipeAccessRule(builtinUsers, pipeRightsRWX, AccessControlType.Allow));
            // Creator owner and LocalSystem get full control, so the service account can still
            // manage the pipe.
            security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Message mode keeps each write as one message. The instance limit allows more servers
            // under the same name, and Asynchronous backs the Begin/End calls.
            // Off Windows a pipe takes neither a PipeSecurity nor message mode, so there the same
            // pipe opens in byte mode without the ACL; BasePipe frames each message itself.
            ServerPipeStream = Environment.OSVersion.Platform != PlatformID.Win32NT
                ? new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024)
                : new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message,
                PipeOptions.Asynchronous, 1024, 1024, security);

            PipeStream = ServerPipeStream;

            // Waiting starts in the constructor, so Connected can fire as soon as a client
            // arrives.
            ServerPipeStream.BeginWaitForConnection(PipeConnected, null);
        }

        protected void PipeConnected(IAsyncResult ar)
        {
            // A pipe closed while waiting, or a failed wait, ends here: neither Connected nor the
            // reader start runs.
            try
            {
                ServerPipeStream.EndWaitForConnection(ar);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return;
            }
            // Connected always fires before reading begins.
            Connected?.Invoke(this, new EventArgs());
            AsyncReaderStart(this);
        }
    }
}

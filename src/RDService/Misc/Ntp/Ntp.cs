/*
 * Asks an SNTP server for the time with a single UDP exchange. GetTime builds a client-mode
 * NtpPacket stamped with the current UTC time and sends it. It then waits up to Timeout for one
 * reply, which it wraps in an NtpResponse.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace QuasaVo.RDService.Misc.Ntp
{
    /// <summary>
    /// SNTP client: one client request to the host's UDP port 123 and its answer.
    /// </summary>
    internal class Ntp
    {
        private const int NtpPort = 123;

        private readonly string _host;

        public Ntp(string host)
        {
            _host = host;
        }

        public int VersionNumber { get; set; } = 4;

        /// <summary>
        /// Receive timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 5000;

        public NtpResponse GetTime()
        {
            using (var client = new UdpClient(_host, NtpPort))
            {
                // Without this, Receive below would block indefinitely; with it, an answer that
                // comes too late ends in a SocketException.
                client.Client.ReceiveTimeout = Timeout;
                var request = new NtpPacket
                {
                    VersionNumber = VersionNumber,
                    Mode = NtpMode.Client,
                    TransmitTimestamp = NtpTimestamp.FromDateTime(DateTime.UtcNow)
                };
                var data = request.ToBytes();
                client.Send(data, data.Length);

                IPEndPoint remote = null;
                var answer = client.Receive(ref remote);
                var packet = NtpPacket.FromBytes(answer, NtpTimestamp.FromDateTime(DateTime.UtcNow));
                // A server copies the client's transmit timestamp into its originate field. This
                // check therefore rejects a reply that is not in server mode or that answers a
                // different request.
                if (packet.Mode != NtpMode.Server || packet.OriginateTimestamp != request.TransmitTimestamp)
                {
                    throw new InvalidOperationException($"{_host} sent no answer to this request");
                }
                return new NtpResponse(packet);
            }
        }
    }
}

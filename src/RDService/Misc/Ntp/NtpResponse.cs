/*
 * Wraps an NTP packet, exposing its stratum and the clock offset ((receive - originate) +
 * (transmit - destination)) / 2.
 */
namespace QuasaVo.RDService.Misc.Ntp
{
    class NtpResponse
    {
        internal NtpResponse(NtpPacket packet)
        {
            this.Packet = packet;
        }

        public NtpPacket Packet { get; private set; }

        public int Stratum => this.Packet.Stratum;

        public NtpTimestampDifference TimeOffset =>
            (this.Packet.ReceiveTimestamp - this.Packet.OriginateTimestamp +
             (this.Packet.TransmitTimestamp - this.Packet.DestinationTimestamp)).Halve();
    }
}

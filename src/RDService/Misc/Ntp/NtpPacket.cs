/*
 * Encodes and decodes the NTP header and does the fixed-point time arithmetic around it. NtpPacket
 * puts its fields at fixed byte offsets. NtpTimestamp converts between DateTime and the big-endian
 * 64-bit wire value. Subtracting two timestamps gives an NtpTimestampDifference, which can be
 * summed, halved and converted to DateTime ticks.
 */
using System;

namespace QuasaVo.RDService.Misc.Ntp
{
    /// <summary>
    /// The 48-byte NTP header; DestinationTimestamp is not sent but taken when the packet arrives.
    /// </summary>
    internal class NtpPacket
    {
        public const int Size = 48;

        public NtpLeapIndicator LeapIndicator { get; set; }
        public int VersionNumber { get; set; }
        public NtpMode Mode { get; set; }
        public int Stratum { get; set; }
        public NtpTimestamp ReferenceTimestamp { get; set; }
        public NtpTimestamp OriginateTimestamp { get; set; }
        public NtpTimestamp ReceiveTimestamp { get; set; }
        public NtpTimestamp TransmitTimestamp { get; set; }
        public NtpTimestamp DestinationTimestamp { get; set; }

        public byte[] ToBytes()
        {
            var data = new byte[Size];
            // Packs the leap indicator into the top two bits, the version into bits 3 to 5 and the
            // mode into the low three. For leap 0, version 4 and a mode of 3, the byte is (4 << 3)
            // | 3 = 35. VersionNumber must stay within 0 to 7, or it spills into the leap bits.
            data[0] = (byte)(((int)LeapIndicator << 6) | (VersionNumber << 3) | (int)Mode);
            data[1] = (byte)Stratum;
            // Bytes 2 to 15 stay zero on the way out, and FromBytes does not read them back.
            ReferenceTimestamp.Write(data, 16);
            OriginateTimestamp.Write(data, 24);
            ReceiveTimestamp.Write(data, 32);
            TransmitTimestamp.Write(data, 40);
            return data;
        }

        public static NtpPacket FromBytes(byte[] data, NtpTimestamp destinationTimestamp)
        {
            // Longer datagrams are accepted, and any bytes past 48 are ignored.
            if (data.Length < Size)
            {
                throw new FormatException($"An NTP packet has {Size} bytes, not {data.Length}");
            }
            return new NtpPacket
            {
                LeapIndicator = (NtpLeapIndicator)(data[0] >> 6),
                VersionNumber = (data[0] >> 3) & 7,
                Mode = (NtpMode)(data[0] & 7),
                Stratum = data[1],
                ReferenceTimestamp = NtpTimestamp.Read(data, 16),
                OriginateTimestamp = NtpTimestamp.Read(data, 24),
                ReceiveTimestamp = NtpTimestamp.Read(data, 32),
                TransmitTimestamp = NtpTimestamp.Read(data, 40),
                DestinationTimestamp = destinationTimestamp
            };
        }
    }

    /// <summary>
    /// Seconds since 1900-01-01 UTC in 32.32 fixed point, as NTP sends them.
    /// </summary>
    internal struct NtpTimestamp : IEquatable<NtpTimestamp>
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly ulong _value;

        public NtpTimestamp(ulong value)
        {
            _value = value;
        }

        public static NtpTimestamp FromDateTime(DateTime utc)
        {
            var ticks = (ulong)(utc - Epoch).Ticks;
            // Whole seconds go into the upper 32 bits, and the sub-second ticks are scaled to a
            // fraction of 2^32. For example, 1.5 s after the epoch is 15,000,000 ticks: 1 << 32
            // plus 5,000,000 × 2^32 / 10,000,000 = 2^31. Shifting left drops any seconds beyond 32
            // bits, so the value wraps.
            return new NtpTimestamp(((ticks / TimeSpan.TicksPerSecond) << 32) |
                                    ((ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond);
        }

        public static NtpTimestamp Read(byte[] data, int offset)
        {
            ulong value = 0;
            for (var i = 0; i < 8; i++)
            {
                // Assembles the eight bytes most significant first, which is the network byte
                // order.
                value = (value << 8) | data[offset + i];
            }
            return new NtpTimestamp(value);
        }

        public void Write(byte[] data, int offset)
        {
            for (var i = 0; i < 8; i++)
            {
                // Mirrors Read by writing the highest byte first.
                data[offset + i] = (byte)(_value >> (56 - 8 * i));
            }
        }

        /// <summary>
        /// The signed difference, right across the wrap of the 64-bit value.
        /// </summary>
        public static NtpTimestampDifference operator -(NtpTimestamp a, NtpTimestamp b) =>
            new NtpTimestampDifference((long)(a._value - b._value));

        /// <summary>
        /// Compares the raw 64-bit values; Ntp uses this to match a reply's originate timestamp
        /// against its own transmit timestamp.
        /// </summary>
        public static bool operator ==(NtpTimestamp a, NtpTimestamp b) => a._value == b._value;

        public static bool operator !=(NtpTimestamp a, NtpTimestamp b) => a._value != b._value;

        public bool Equals(NtpTimestamp other) => _value == other._value;

        public override bool Equals(object obj) => obj is NtpTimestamp other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();
    }

    /// <summary>
    /// A signed span in NTP's 32.32 fixed-point seconds.
    /// </summary>
    internal struct NtpTimestampDifference
    {
        private readonly long _value;

        public NtpTimestampDifference(long value)
        {
            _value = value;
        }

        public static NtpTimestampDifference operator +(NtpTimestampDifference a, NtpTimestampDifference b) =>
            new NtpTimestampDifference(a._value + b._value);

        /// <summary>
        /// Integer division truncates toward zero, so at most one 2^-32 second step is lost.
        /// </summary>
        public NtpTimestampDifference Halve() => new NtpTimestampDifference(_value / 2);

        /// <summary>
        /// Divides the fixed-point value by 2^32 to get seconds, then scales to 100 ns ticks. For
        /// example, a difference of 2^31 is 0.5 s, or 5,000,000 ticks.
        /// </summary>
        public long ToTicks() => (long)Math.Round(_value * (double)TimeSpan.TicksPerSecond / 4294967296.0);
    }
}

/*
 * Pipe event data holding either a string or a byte buffer with a count; the members set by the
 * other constructor stay null or zero.
 */
using System;

namespace QuasaVo.RDService.IO
{
    class PipeEventArgs : EventArgs
    {
        public byte[] Data { get; protected set; }
        public int Length { get; protected set; }
        public string String { get; protected set; }

        public PipeEventArgs(string value) => String = value;

        public PipeEventArgs(byte[] data, int length)
        {
            Data = data;
            Length = length;
        }
    }
}

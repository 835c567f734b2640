using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace QuasaVo.RDService.IO
{
    /// <summary>
    /// Text messages over a pipe stream, each one a 4-byte little-endian length and that many
    /// UTF-8 bytes, so a message keeps its bounds in byte mode as well as in message mode.
    /// </summary>
    abstract class BasePipe : IDisposable
    {
        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;

        protected PipeStream PipeStream;
        protected Action<BasePipe> AsyncReaderStart;

        private readonly object _writeLock = new object();

        /// <summary>
        /// Reads messages until the other end goes, raising DataReceived with each message's text,
        /// then PipeClosed.
        /// </summary>
        public void StartStringReaderAsync()
        {
            Task.Run(() =>
            {
                try
                {
                    byte[] message;
                    while ((message = ReadMessage()) != null)
                    {
                        DataReceived?.Invoke(this, new PipeEventArgs(Encoding.UTF8.GetString(message)));
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                PipeClosed?.Invoke(this, EventArgs.Empty);
            });
        }

        public void WriteString(string value)
        {
            var data = Encoding.UTF8.GetBytes(value);
            lock (_writeLock)
            {
                PipeStream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                PipeStream.Write(data, 0, data.Length);
                PipeStream.Flush();
            }
        }

        public void Dispose()
        {
            PipeStream?.Dispose();
        }

        private byte[] ReadMessage()
        {
            var length = ReadExactly(4);
            return length == null ? null : ReadExactly(BitConverter.ToInt32(length, 0));
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = PipeStream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }
    }
}

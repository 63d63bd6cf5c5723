using System;
using System.IO;
using System.Text;

namespace UCCNotify.UCCCore
{
    /// <summary>
    /// Writes text to the hub's pipe: a two-byte big-endian byte count, then the UTF-16 bytes.
    /// </summary>
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding = new UnicodeEncoding();

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
        }

        /// <summary>
        /// Returns the number of bytes written, length prefix included.
        /// </summary>
        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = Math.Min(outBuffer.Length, UInt16.MaxValue);
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return len + 2;
        }
    }
}

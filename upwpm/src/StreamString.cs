using System;
using System.IO;
using System.Text;
using System.Threading;

namespace upwpm
{
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Each message has a 4-byte little-endian length prefix followed by that many bytes of
        /// UTF-16 text. For example, "Done" is 8 bytes, so the prefix is 08 00 00 00.
        /// </summary>
        public string ReadString()
        {
            int len = 0;

            int x = 0;
            byte[] inBuffer = new byte[4];
            do
            {
                // The prefix may arrive over several reads. A read of nothing means that the peer
                // has closed the stream.
                int n = ioStream.Read(inBuffer, x, 4 - x);
                if (n < 1)
                {
                    throw new EndOfStreamException();
                }
                x += n;
                Thread.Sleep(0);
            } while (x < 4);

            len = BitConverter.ToInt32(inBuffer, 0);
            if (len < 0)
            {
                throw new InvalidDataException("Invalid message length.");
            }

            // Read needs to specify the number of bytes you want to read.
            // The buffer grows only with the data that actually arrives.
            using (MemoryStream received = new MemoryStream())
            {
                byte[] chunk = new byte[4096];
                int remaining = len;
                // If the stream ends early, the bytes received so far are decoded and returned as
                // a shorter string.
                while (remaining > 0)
                {
                    int n = ioStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (n <= 0)
                    {
                        break;
                    }
                    received.Write(chunk, 0, n);
                    remaining -= n;
                }

                return streamEncoding.GetString(received.GetBuffer(), 0, (int)received.Length);
            }
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;

            byte[] dst = BitConverter.GetBytes(len);
            // Write needs to know how many bytes you are going to send.
            ioStream.Write(dst, 0, dst.Length);
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            // The return value is the total number of bytes written: the payload plus the 4-byte
            // prefix.
            return outBuffer.Length + dst.Length;
        }
    }
}

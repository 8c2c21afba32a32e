/*
 * Reads a client's request through one 8 KB buffer. ReadHeadersAsync consumes bytes up to and
 * including the blank line that ends the headers. ReadExactlyAsync then takes a body of known
 * length, and WriteBufferedToAsync forwards whatever was read past that point. All three share
 * _offset and _count, so bytes pulled from the socket early are handed to the next call rather
 * than lost. No locking is shown, so calls are expected to run one after another.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WebBlocker.Filtering
{
    internal sealed class BufferedNetworkReader
    {
        private readonly NetworkStream _stream;
        private readonly byte[] _buffer = new byte[8192];
        /// <summary>
        /// Next unconsumed index in _buffer; _count is the number of valid bytes, and equal values
        /// mean the buffer is empty.
        /// </summary>
        private int _offset;
        private int _count;

        public BufferedNetworkReader(NetworkStream stream) { _stream = stream; }

        public async Task<byte[]> ReadHeadersAsync(int maximumBytes, CancellationToken cancellationToken)
        {
            using (MemoryStream headers = new MemoryStream())
            {
                // How much of CR LF CR LF has been seen so far, from 0 to 3.
                int matched = 0;
                // Checked before each byte, so the result is at most maximumBytes long; a limit of
                // zero or less throws at once.
                while (headers.Length < maximumBytes)
                {
                    if (_offset == _count)
                    {
                        _count = await _stream.ReadAsync(_buffer, 0, _buffer.Length, cancellationToken).ConfigureAwait(false);
                        _offset = 0;
                        if (_count == 0) { throw new EndOfStreamException("The client closed before sending complete headers."); }
                    }

                    byte value = _buffer[_offset++];
                    headers.WriteByte(value);
                    switch (matched)
                    {
                        case 0: matched = value == 13 ? 1 : 0; break;
                        // A CR after a CR stays in state 1, so "\r\r\n" still counts as a line
                        // end.
                        case 1: matched = value == 10 ? 2 : value == 13 ? 1 : 0; break;
                        case 2: matched = value == 13 ? 3 : 0; break;
                        // For "\r\n\r\n" the states go 1, 2, 3 and the terminator is returned with
                        // the headers; "\r\n\rX" resets to 0.
                        case 3: if (value == 10) { return headers.ToArray(); } matched = value == 13 ? 1 : 0; break;
                    }
                }
                throw new InvalidDataException("The request headers exceed the configured size limit.");
            }
        }

        public async Task<byte[]> ReadExactlyAsync(int length, CancellationToken cancellationToken)
        {
            byte[] result = new byte[length];
            // Buffered bytes are drained first and the rest is read straight into the result,
            // bypassing _buffer; a length of 0 returns an empty array without reading.
            int copied = ReadBuffered(result, 0, length);
            while (copied < length)
            {
                int read = await _stream.ReadAsync(result, copied, length - copied, cancellationToken).ConfigureAwait(false);
                if (read == 0) { throw new EndOfStreamException("The client closed before sending the request body."); }
                copied += read;
            }
            return result;
        }

        public async Task WriteBufferedToAsync(NetworkStream destination, CancellationToken cancellationToken)
        {
            // Copies only bytes already buffered and never reads more from the socket.
            int length = _count - _offset;
            if (length > 0)
            {
                await destination.WriteAsync(_buffer, _offset, length, cancellationToken).ConfigureAwait(false);
                // Marks them consumed so a second call sends nothing twice.
                _offset = _count;
            }
        }

        private int ReadBuffered(byte[] destination, int offset, int count)
        {
            int available = Math.Min(count, _count - _offset);
            if (available <= 0) { return 0; }
            Buffer.BlockCopy(_buffer, _offset, destination, offset, available);
            _offset += available;
            return available;
        }
    }
}

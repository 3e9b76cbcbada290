/*
 * Wraps a byte stream in a compressed packet layer, where each packet has a 7-byte header followed
 * by a payload that is either raw bytes or zlib data. Write and WriteByte only add bytes to an
 * in-memory cache. Flush splits the cache into chunks, compresses each chunk when that makes it
 * smaller, and writes each chunk with its header to the base stream. Read pulls one whole packet
 * at a time into inBuffer, inflating it if needed, and then hands out its bytes until they run
 * out. Seeking, Length and Position throw NotSupportedException.
 */
using System;
using System.IO.Compression;
using System.IO;

namespace MySql.Data.MySqlClient
{
    internal class CompressedStream : Stream
    {
        /// <summary>
        /// Carries the framed packets in both directions and is closed by Close.
        /// </summary>
        private Stream baseStream;
        /// <summary>
        /// Holds written bytes until Flush. During a send it is also reused to hold the current
        /// chunk.
        /// </summary>
        private MemoryStream cache;
        /// <summary>
        /// One-byte scratch array shared by ReadByte and WriteByte, so single-byte calls go through
        /// Read and Write.
        /// </summary>
        private byte[] localByte;
        /// <summary>
        /// Holds the current incoming packet after inflating. Only the first maxInPos bytes are
        /// valid, even when the array is larger.
        /// </summary>
        private byte[] inBuffer;
        /// <summary>
        /// Receives the 7-byte header of each incoming packet.
        /// </summary>
        private byte[] lengthBytes;
        /// <summary>
        /// Lets the inBuffer array be reused across packets while still allowing the garbage
        /// collector to reclaim it between them.
        /// </summary>
        private WeakReference inBufferRef;
        /// <summary>
        /// Read cursor into inBuffer. When inPos reaches maxInPos, the next Read fetches a new
        /// packet.
        /// </summary>
        private int inPos;
        private int maxInPos;
        private DeflateStream compInStream;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public CompressedStream(Stream baseStream)
        {
            // The caller keeps ownership of baseStream's lifetime until Close, which closes it.
            this.baseStream = baseStream;
            cache = new MemoryStream();
            localByte = new byte[1];
            lengthBytes = new byte[7];
            // Starts with no target, so the first PrepareNextPacket always allocates a buffer.
            inBufferRef = new WeakReference(null);
        }

        #region Stream Overrides

        public override bool CanRead
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
        }

        public override bool CanWrite
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
        }

        public override bool CanSeek
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return false; }
        }

        public override long Length
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                throw new NotSupportedException();
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                throw new NotSupportedException();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Close()
        {
            // Closes the base stream before the base Stream cleanup runs. Bytes still waiting in
            // the cache are not sent by this method.
            baseStream.Close();
            base.Close();
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int ReadByte()
        {
            // Read returns 0 only when count is 0 or the fetched packet has length 0, so a
            // zero-length packet makes this return -1.
            return Read(localByte, 0, 1) == 0 ? -1 : localByte[0];
        }

        public override bool CanTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Timeout properties pass straight through to the base stream, since all blocking
                // I/O happens there.
                return baseStream.CanTimeout;
            }
        }

        public override int ReadTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return baseStream.ReadTimeout;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                baseStream.ReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return baseStream.WriteTimeout;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                baseStream.WriteTimeout = value;
            }
        }

        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (InputDone())
                PrepareNextPacket();
            // A single call never spans two packets: with 10 bytes left in the packet and count
            // 100, it returns 10, and the next call fetches a new packet.
            int n = Math.Min(count, maxInPos - inPos);
            Array.Copy(inBuffer, inPos, buffer, offset, n);
            inPos += n;
            return n;
        }

        // header: 3-byte compressed length, sequence byte, 3-byte uncompressed length (0 when sent as is)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PrepareNextPacket()
        {
            ReadFromStream(lengthBytes, 0, 7);
            // The lengths are little-endian 24-bit values. Header bytes 0x1E,0x00,0x00 give a
            // compressed length of 30, and 0x50,0x00,0x00 in bytes 4 to 6 give an uncompressed
            // length of 80.
            int compressedLength = lengthBytes[0] | lengthBytes[1] << 8 | lengthBytes[2] << 16;
            int unCompressedLength = lengthBytes[4] | lengthBytes[5] << 8 | lengthBytes[6] << 16;
            // A zero uncompressed length marks a payload sent as is, so its stored length is also
            // its real length.
            int length = unCompressedLength == 0 ? compressedLength : unCompressedLength;
            inBuffer = inBufferRef.Target as byte[];
            // The cached array is reused when it is still alive and large enough. Otherwise a new
            // array is allocated and remembered weakly.
            if (inBuffer == null || inBuffer.Length < length)
            {
                inBuffer = new byte[length];
                inBufferRef.Target = inBuffer;
            }
            inPos = 0;
            // maxInPos bounds reads to this packet, so any leftover bytes from a larger reused
            // array are never returned.
            maxInPos = length;
            if (unCompressedLength == 0)
                ReadFromStream(inBuffer, 0, length);
            else
                ReadNextPacket(compressedLength);
        }

        // a zlib payload: a 2-byte header, the deflate data, a checksum that is not checked
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReadNextPacket(int length)
        {
            byte[] compressed = new byte[length];
            ReadFromStream(compressed, 0, length);
            // The offset of 2 skips the zlib header. DeflateStream stops at the end of the deflate
            // data, so the trailing checksum is never read.
            compInStream = new DeflateStream(new MemoryStream(compressed, 2, length - 2), CompressionMode.Decompress);
            // Loops because one Read from the inflater may return fewer bytes than asked. It
            // throws if the data ends before maxInPos bytes are produced.
            for (int read = 0, n; read < maxInPos; read += n)
                if ((n = compInStream.Read(inBuffer, read, maxInPos - read)) == 0)
                    throw new EndOfStreamException();
        }

        // null when compressing would not make the payload smaller
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private MemoryStream CompressCache()
        {
            // Payloads under 50 bytes are always sent uncompressed.
            if (cache.Length < 50)
                return null;
            var compressed = new MemoryStream();
            // leaveOpen is true so that disposing the ZLibStream, which finishes the zlib data,
            // leaves compressed readable for the size check and for sending.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                cache.WriteTo(zlib);
            return compressed.Length < cache.Length ? compressed : null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int ReadFromStream(byte[] buffer, int offset, int count)
        {
            // Keeps reading until exactly count bytes have arrived, because the base stream may
            // return fewer per call. A 0 return means the stream ended early, which raises
            // EndOfStreamException.
            for (int read = 0, n; read < count; read += n)
                if ((n = baseStream.Read(buffer, offset + read, count - read)) == 0)
                    throw new EndOfStreamException();
            return count;
        }

        // the first packet takes the sequence number of the first packet it carries; what passes its 3-byte
        // length goes in further packets, each numbered one more
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CompressAndSendCache()
        {
            byte[] data = cache.ToArray();
            byte sequence = data[3];
            // Splits the data into chunks of at most MySqlStream.MaxPayload bytes. With data of
            // twice that plus 10 bytes, three packets go out, numbered s, s+1 and s+2, where the
            // byte counter wraps past 255.
            for (int offset = 0; offset < data.Length; offset += MySqlStream.MaxPayload)
            {
                cache.SetLength(0);
                cache.Write(data, offset, Math.Min(MySqlStream.MaxPayload, data.Length - offset));
                MemoryStream compressed = CompressCache();
                // When compression does not help, the raw chunk is sent, and its
                // uncompressed-length field of 0 tells the reader so.
                MemoryStream payload = compressed ?? cache;
                int unCompressedLength = compressed == null ? 0 : (int)cache.Length;
                byte[] header = {
                    (byte)payload.Length, (byte)(payload.Length >> 8), (byte)(payload.Length >> 16), sequence++,
                    (byte)unCompressedLength, (byte)(unCompressedLength >> 8), (byte)(unCompressedLength >> 16) };
                baseStream.Write(header, 0, header.Length);
                payload.WriteTo(baseStream);
            }
            // Empties the cache, which still holds the last chunk, so the next Flush does not send
            // it again.
            cache.SetLength(0);
        }

        #region Stream Overrides

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Flush()
        {
            // An empty cache sends nothing, but the base stream is still flushed.
            if (cache.Length > 0)
                CompressAndSendCache();
            baseStream.Flush();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool InputDone()
        {
            // Both positions start at 0, so the first Read always fetches a packet.
            return inPos >= maxInPos;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void WriteByte(byte value)
        {
            localByte[0] = value;
            Write(localByte, 0, 1);
        }

        // writes are cached until Flush sends them as one packet
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Nothing reaches the base stream until Flush is called.
            cache.Write(buffer, offset, count);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}

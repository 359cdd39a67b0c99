/*
 * Presents a source stream as a read-only stream of its gzip-compressed form. Read pulls raw
 * chunks of up to 4096 bytes from the source and writes them through a GZipStream into a
 * MemoryStream. It serves the compressed bytes found there before pulling more. When the source
 * ends, closing the GZipStream flushes the last compressed bytes, and seeking, writing, length and
 * position are not supported.
 */
using System;
using System.IO;
using System.IO.Compression;

public class GZipStreamEx : Stream
        {
            Stream underlying;
            MemoryStream ms;
            GZipStream gs;
            /// <summary>
            /// Receives raw chunks read from underlying before they are compressed.
            /// </summary>
            byte[] decompressed;
            bool done;
            bool copydone;
            /// <summary>
            /// Count of valid compressed bytes in ms; each batch reuses ms from position 0, so
            /// bytes past msLength may be left over from a longer earlier batch, and ms.Length
            /// cannot be used.
            /// </summary>
            int msLength;
            /// <summary>
            /// Static, so it totals the bytes returned by every instance.
            /// </summary>
            static int size;

            public GZipStreamEx(Stream data)
            {
                this.underlying = data;
                ms = new MemoryStream(1024);
                // leaveOpen is true, so ms stays readable after gs is closed to flush its final
                // bytes.
                gs = new GZipStream(ms, CompressionMode.Compress, true);
                decompressed = new byte[4096];
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int readSoFar = 0;

                if (!copydone)
                {
                    // Compressed bytes left from the last batch are served before any more source
                    // data is read.
                    if (ms.Position < msLength)
                    {
                        int available = (int)(msLength - ms.Position);
                        readSoFar = ms.Read(buffer, offset, count <= available ? count : available);
                    }
                    else
                    {
                        int readCount = underlying.Read(decompressed, 0, decompressed.Length);
                        if (readCount == 0)
                        {
                            // The stream is finalized only once: closing gs writes its remaining
                            // output at ms position 0, and msLength records how much was written.
                            if (!done)
                            {
                                done = true;
                                ms.Position = 0;
                                gs.Close();
                                msLength = (int)ms.Position;
                                ms.Position = 0;
                            }
                            int available = msLength - (int)ms.Position;
                            readSoFar = ms.Read(buffer, offset, count <= available ? count : available);
                            // Once the final bytes are drained, copydone makes every later Read
                            // return 0.
                            copydone = (ms.Position == msLength);
                        }
                        else
                        {
                            ms.Position = 0;
                            gs.Write(decompressed, 0, readCount);
                            // GZipStream may buffer input without producing output, so it keeps
                            // feeding data until some compressed bytes appear in ms. When the
                            // source ends first, closing gs flushes what it holds into ms.
                            while (ms.Position == 0 && readCount > 0)
                            {
                                readCount = underlying.Read(decompressed, 0, decompressed.Length);
                                gs.Write(decompressed, 0, readCount);
                            }
                            if (readCount == 0)
                            {
                                done = true;
                                gs.Close();
                            }
                            msLength = (int)ms.Position;
                            ms.Position = 0;
                            int available = msLength - (int)ms.Position;
                            readSoFar = ms.Read(buffer, offset, count <= available ? count : available);
                        }
                    }
                }
                size += readSoFar;
                return readSoFar;
            }

            /// <summary>
            /// Disposing also disposes the source stream, which this object owns.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    gs.Dispose();
                    ms.Dispose();
                    underlying.Dispose();
                }
                base.Dispose(disposing);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotImplementedException();
            }

            public override void SetLength(long value)
            {
                throw new NotImplementedException();
            }

            public override void Flush()
            {
                // Nothing to do
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotImplementedException();
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Position
            {
                get
                {
                    throw new NotImplementedException();
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public override long Length
            {
                get { throw new NotImplementedException(); }
            }
        }

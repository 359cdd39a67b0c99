/*
 * Rebuilds a new stream from an old stream and a delta, using a decoder that matches
 * Differ.PatchReverseAnyway. After checking a 4-byte magic value, Generate reads one code byte at
 * a time. Codes 'A' to 'D' copy literal bytes from the delta, and codes 'E' to 'T' seek the old
 * stream and copy a range from it. Every number inside an instruction is 1, 2, 4 or 8 bytes wide,
 * chosen by the code and decoded by FromBytes. The constructor fixes the three streams, and
 * Generate writes to newData from that stream's current position.
 */
using System;
using System.IO;

public class BinaryDeltaReverse
    {
        Stream oldData;
        Stream delta;
        Stream newData;

        // Constructor
        public BinaryDeltaReverse(Stream oldData, Stream delta, Stream newData) 
        {
            this.oldData = oldData;
            this.delta = delta;
            this.newData = newData;
        }

        // Patch the old file using a delta.
        public void Generate() 
        {
            int code, len, l;
            long i;
            byte[] data = new byte[1000000];
            // Maps a width index 0 to 3 to a field width in bytes; for an insert the index is code
            // - 'A', so 'C' means a 4-byte length.
            byte[] bcnt = new byte[] { 1, 2, 4, 8 };

            // Read the header 
            if (delta.Read(data, 0, 4) < 4)
                throw new Exception("Delta file corrupt.");

            if (BitConverter.ToInt32(data, 0) != 1920139830)
                throw new Exception("Delta file corrupt.");

            while ((code = delta.ReadByte()) >= 0) 
            {
                // Any other byte, including a zero, matches neither branch and is skipped.
                if (code>='A' && code<='D')
                {
                    // insert

                    // Get length of data
                    len = bcnt[code - 'A'];
                    if (delta.Read(data, 0, len) < len)
                        throw new Exception("Delta file corrupt.");
                    i = (long)FromBytes(data, 0, len);

                    while (i > 0) 
                    {
                        // Chunks are capped at the 1,000,000-byte buffer, so a 2,500,000-byte
                        // insert asks for 1,000,000, then 1,000,000, then 500,000.
                        l = i > data.Length ? data.Length : (int)i;
                        if ((len = delta.Read(data, 0, l)) <= 0)
                            throw new Exception("Delta file corrupt.");
                        newData.Write(data, 0, len);
                        // A read may return fewer bytes than asked; only those are counted.
                        i -= len;
                    }
                }
                else if (code>='E' && code<='T')
                {
                    // copy
                    len = bcnt[(code-'E') >> 2];
                    // The upper bits of code - 'E' choose the offset width and the low two bits
                    // choose the length width; for 'J', 5 >> 2 = 1 and 5 & 3 = 1 give a 2-byte
                    // offset and a 2-byte length.
                    if (delta.Read(data, 0, len) < len)
                        throw new Exception("Delta file corrupt.");
                    long offset = (long)FromBytes(data, 0, len);
                
                    // Get length of data
                    len = bcnt[(code-'E') & 0x3];
                    if (delta.Read(data, 0, len) < len)
                        throw new Exception("Delta file corrupt.");
                    i = (long)FromBytes(data, 0, len);
                    oldData.Seek(offset, SeekOrigin.Begin);

                    // Now do the combine and copy the required data to the new file
                    while (i > 0) 
                    {
                        l = i > data.Length ? data.Length : (int)i;
                        // Old data that ends before the length is met throws, just as a truncated
                        // delta does.
                        if ((len = oldData.Read(data, 0, l)) <= 0)
                            throw new Exception("Delta file corrupt.");
                        newData.Write(data, 0, len);
                        i -= len;
                    }
                }
            }
        }

        // Convert bytes into unsigned numbers with upto 64bits
        private UInt64 FromBytes(byte[] data, int offset, int len)
        {
            UInt64 x = 0;

            // Any width other than 1, 2, 4 or 8 throws; the wider forms use BitConverter in the
            // machine's byte order.
            switch(len)
            {
                case 1:
                    x = data[offset];
                    break;
                case 2:
                    x = BitConverter.ToUInt16(data, offset);
                    break;
                case 4:
                    x = BitConverter.ToUInt32(data, offset);
                    break;
                case 8:
                    x = BitConverter.ToUInt64(data, offset);
                    break;
                default:
                    throw new Exception("Insufficient Bytes in the Array.");
            }
            return x;
        }
    }

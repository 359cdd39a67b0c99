/*
 * Implements a block-matching binary diff in stages that share this object's fields.
 * GenerateSignature cuts a stream into blocks and writes a weak checksum and an MD5 digest for
 * each. GenerateDelta loads those into a two-level table, and BinaryDeltaForward scans another
 * stream with a rolling checksum, emitting literal inserts and copies that AddData and AddCopy
 * encode, with contiguous copies merged. Patch replays a whole delta at once, while NextPatchPart,
 * after the two-stream constructor, returns rebuilt bytes one chunk per call through a resumable
 * state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

public partial class Differ
    {
        Stream oldData;
        Stream delta;

        Stream signature;
        Stream input;
        Stream output;

        /// <summary>
        /// Weak checksum maps to an inner table of MD5 digest to the byte offset of that block in
        /// the signed stream; the inner tables compare digests by content through DigestComparer.
        /// </summary>
        Dictionary<uint, Dictionary<byte[], UInt64>> hashtable;
        int blockLen;
        /// <summary>
        /// A copy instruction is held back in these fields so that a copy starting where it ends
        /// can extend it; AddData writes it out before any literal bytes.
        /// </summary>
        UInt64 pendingOffset;
        UInt64 pendingLen;
        bool pending = false;
        Stream newData;
        /// <summary>
        /// Bytes the current instruction still owes while NextPatchPart is in progress.
        /// </summary>
        long reverseDiffLength;
        /// <summary>
        /// Resume state for NextPatchPart: 86 until the header has been read, 85 when a new code
        /// byte is due, and otherwise the code of an instruction left unfinished because the
        /// caller's array filled up.
        /// </summary>
        int reverseDiffLoader = 86;
        /// <summary>
        /// Code of the current instruction; once it is 0 the end byte has been read and
        /// NextPatchPart returns 0.
        /// </summary>
        int reverseDiffCode = 86;
        /// <summary>
        /// Copy buffer used only when PatchReverseSetup spools an old stream that cannot seek.
        /// </summary>
        byte[] buffer = new byte[1024];

        private const int DEFAULT_BUFFER_SIZE = 8192;

        private sealed partial class RollingState
        {
            /// <summary>
            /// Running sum of (byte + 31), running sum of those sums, and the number of bytes fed
            /// in; Value uses only their low 16 bits.
            /// </summary>
            UInt64 sumA;
            UInt64 sumB;
            UInt64 count;

            public RollingState()
            {
                Clear();
            }

            public void Clear()
            {
                sumA = sumB = count = 0;
            }

            // Adds a byte at the end of the window, as adler32 does.
            public void Feed(byte b)
            {
                sumA += (UInt64)(b + 31);
                sumB += sumA;
                count++;
            }

            // Moves the window one byte on: byteIn enters at the end, byteOut leaves at the start.
            public void Dump(byte byteIn, byte byteOut)
            {
                // Wrapping does no harm because Value keeps only the low 16 bits, which modular
                // arithmetic preserves. The + 31 of byteIn and byteOut cancel in sumA, and
                // byteOut's (byteOut + 31) had entered sumB once for each of the count positions.
                unchecked
                {
                    sumA = sumA + byteIn - byteOut;
                    sumB = sumB - count * (UInt64)(byteOut + 31) + sumA;
                }
            }

            // Equals adler32 of the current window.
            public UInt64 Value()
            {
                return (sumA & 0xffff) + ((sumB & 0xffff) << 16);
            }
        }

        /// <summary>
        /// Compares the first 16 bytes, the MD5 length, so two distinct arrays holding the same
        /// digest match; the hash packs bytes 0, 4, 8 and 12.
        /// </summary>
        private sealed class DigestComparer : IEqualityComparer<byte[]>
        {
            public DigestComparer()
            {
            }

            public bool Equals(byte[] x, byte[] y)
            {
                for (int i = 0; i < 16; i++)
                {
                    if (x[i] != y[i])
                        return false;
                }
                return true;
            }

            public int GetHashCode(byte[] obj)
            {
                return obj[0] << 24 | obj[4] << 16 | obj[8] << 8 | obj[12];
            }
        }

        public Differ() 
        {
        }

        public Differ(Stream oldData, Stream delta)
        {
            this.oldData = oldData;
            this.delta = delta;
        }

        /// <summary>
        /// Closes oldData and delta as last set by the constructor, Patch or PatchReverseSetup,
        /// whose temporary copy is deleted when closed.
        /// </summary>
        public void CloseStreams()
        {
            oldData.Close();
            delta.Close();
        }

        // Generate a signature for the stream input, and write it to the stream signature
        public void GenerateSignature(Stream input, int blockLen, int strongSumLen, Stream signature)
        {
            // Reset the streams
            input.Position = 0;
            signature.Position = 0;
            
            // Force a minimum block length

            blockLen = (int)Math.Sqrt(blockLen);
            // The requested length becomes its square root, with 4096 as the floor: 100,000,000
            // gives 10,000, while 1,000,000 gives 1,000 and is raised to 4096.
            if (blockLen < 4096)
                blockLen = 4096;
            
            // Write the header
            signature.Write(BitConverter.GetBytes(1920139574), 0, 4);
            // The header is magic, block length and strongSumLen, 4 bytes each; GenerateDelta
            // rejects any strongSumLen other than 16, and each record here carries a 16-byte
            // digest.
            signature.Write(BitConverter.GetBytes(blockLen), 0, 4);
            signature.Write(BitConverter.GetBytes(strongSumLen), 0, 4);


            MD5 md5 = MD5.Create();

            uint rsum;
            int dataAvailable;
            int readCount;
            byte[] strongSum;
            byte[] buffer = new byte[blockLen];
            // Generate a checksum for each block until the input stream is empty.
            while (true) 
            {
                dataAvailable = 0;
                // Read may return fewer bytes than asked, so the block is filled until it is full
                // or the input ends; only the last block can be short.
                while (dataAvailable < blockLen) 
                {
                    readCount = blockLen - dataAvailable;
                    if ((readCount = input.Read(buffer, dataAvailable, readCount)) == 0)
                        break;
                    dataAvailable += readCount;
                }
                if (dataAvailable == 0)
                    break;
                
                rsum = adler32(buffer, dataAvailable);
                // Hashes only the bytes read, so a short final block leaves out the stale bytes of
                // the previous block.
                strongSum = md5.ComputeHash(buffer, 0, dataAvailable);

                // Save the signature
                signature.Write(BitConverter.GetBytes(rsum), 0, 4);
                // Each record is 20 bytes, a 4-byte weak sum followed by the digest, which matches
                // the 20-byte reads in GenerateDelta.
                signature.Write(strongSum, 0, 16);
            }

            // Reset the streams
            input.Position = 0;
            signature.Position = 0;
        }
 
        // Adler32 rolling checksum
        private uint adler32(byte[] buffer, int len)
        {
            int i;
            uint s1, s2;

            s1 = s2 = 0;
            unchecked
            {
                // Four bytes are handled per pass: s1 gains their (b + 31) values, and s2 gains
                // the four following s1 values, which is old s1 four times, the bytes weighted 4,
                // 3, 2 and 1, and 31 ten times. Stopping before len - 4 leaves at most 4 bytes for
                // the byte loop.
                for (i = 0; i < (len - 4); i += 4)
                {
                    s2 += (uint)(4 * (s1 + buffer[i]) + 3 * buffer[i + 1] + 2 * buffer[i + 2] + buffer[i + 3] + 10 * 31);
                    s1 += (uint)(buffer[i] + buffer[i + 1] + buffer[i + 2] + buffer[i + 3] + 4 * 31);
                }
                for (; i < len; i++)
                {
                    s1 += (uint)(buffer[i] + 31);
                    s2 += s1;
                }
            }
            // In uint, s2 << 16 drops s2's upper bits, so the result equals RollingState.Value's
            // masked form.
            return (s1 & 0xffff) + (s2 << 16);
        }
        
        // Generate a diff to make a file input look like the file represented by signature
        public void GenerateDelta(Stream input, Stream signature, Stream delta)
        {
            this.input = input;
            this.signature = signature;
            this.output = delta;
            input.Position = 0;
            output.Position = 0;

            byte[] buf = new byte[20];

            // File header
            if (signature.Read(buf, 0, 4) < 4)
                throw new Exception("Signature file corrupt.");
            // Must match the magic GenerateSignature writes.
            if (BitConverter.ToInt32(buf, 0) != 1920139574)
                throw new Exception("Signature file corrupt.");

            // Block length
            if (signature.Read(buf, 0, 4) < 4)
                throw new Exception("Signature file corrupt.");
            // Sets the blockLen field, which BinaryDeltaForward uses as its window size.
            blockLen = BitConverter.ToInt32(buf, 0);

            // Length of strong hash
            if (signature.Read(buf, 0, 4) < 4)
                throw new Exception("Signature file corrupt.");
            if (BitConverter.ToInt32(buf, 0) != 16)
                throw new Exception("Signature file corrupt.");

            // Prepare the hash of the new file

            hashtable = new Dictionary<uint, Dictionary<byte[], UInt64>>();

            int len;
            int readCount = 0;
            UInt64 filePos = 0;
            // Build the hashtable from the signature
            while (true) 
            {
                len = 0;
                // Collects one 20-byte record despite short reads; a clean end leaves len at 0,
                // and a partial record throws.
                while(true)
                {
                    if ((readCount = signature.Read(buf, len, 20 - len)) <= 0)
                        break;
                    len += readCount;

                    if (len == 20)
                        break;
                }
                
                // If we have nothing left to read, then exit the loop
                if (len == 0) 
                    break;
                if (len < 20)
                    throw new Exception("Invalid signature");

                uint rsum = BitConverter.ToUInt32(buf, 0);
                byte[] key = new byte[16];
                Array.Copy(buf, 4, key, 0, 16);

                // Add to hashtable
                Dictionary<byte[], UInt64> ht;
                // Blocks with equal weak sums share one inner table; an identical block later in
                // the stream overwrites the key, so the last offset wins.
                if (hashtable.TryGetValue(rsum, out ht))
                {
                    ht[key] = filePos;
                }
                else
                {
                    ht = new Dictionary<byte[], UInt64>(new DigestComparer());
                    ht[key] = filePos;
                    hashtable[rsum] = ht;
                }

                // Record k maps to offset k * blockLen, so with 4096-byte blocks the third record
                // maps to 8192.
                filePos += (UInt64)this.blockLen;
            }
            // Make the diff
            BinaryDeltaForward();
            input.Position=0;
            output.Position=0;
            new StreamReader(output, System.Text.Encoding.ASCII).ReadToEnd();
            output.Position=0;
        }

        private void BinaryDeltaForward()
        {
            // Input is worked through in 1,000,000-byte loads; bytes still unsettled at the end of
            // a load move to the front, and the next load appends after them.
            int blockSize = 1000000;
            int matchCount;
            int sum;
            var buffer = new byte[blockSize];
            uint adler32sum;
            byte[] strongSum;
            int remaining;
            int processed;
            int copied;
            int pendingPointer;

            RollingState adlerRollCheck = new RollingState(); 
            Dictionary<byte[], UInt64> block;
            MD5 md5 = MD5.Create();

            WriteDeltaHeader();

            sum = 0;
            matchCount = 0;
            do
            {
                // Read blocks until one is present in the hash table or we
                // have run out of input.
                copied = 0;
                // matchCount and the rolling sums carry across loads, and after the shift the
                // window starts at index 0, so pendingPointer restarts at 0.
                pendingPointer = 0;
                while (sum < blockSize)
                {
                    if ((copied = input.Read(buffer, sum, blockSize - sum)) <= 0)
                        break;
                    sum += copied;
                }

                remaining = 0;
                processed = 0;
                // Keeps the window plus one more byte inside the data, because a roll reads
                // buffer[remaining + blockLen]; at most blockLen bytes are left for the next load.
                while (remaining + blockLen < sum)
                {
                    // Generate the Adler32 checksum from the file
                    if (matchCount < blockLen)
                    {
                        // Until blockLen bytes have been fed in, each pass adds one byte to the
                        // window that starts at pendingPointer.
                        adlerRollCheck.Feed(buffer[pendingPointer + matchCount]);
                        matchCount++;
                    }
                    else
                    {
                        // Generate the checksum
                        adler32sum = (uint)adlerRollCheck.Value();

                        if (hashtable.TryGetValue(adler32sum, out block))
                        {
                            // A weak hit counts as a match only after the MD5 of the window
                            // confirms it.
                            strongSum = md5.ComputeHash(buffer, remaining, blockLen);
                            UInt64 offset;
                            if (block.TryGetValue(strongSum, out offset))
                            {
                                // Unmatched bytes since the last match go out first, so
                                // instructions stay in stream order.
                                if (remaining > processed)
                                    AddData(buffer, processed, (UInt64)(remaining-processed));

                                AddCopy(offset, (UInt64)blockLen);

                                remaining += blockLen;
                                processed = remaining;
                                // After a match the window restarts empty just past it, and the
                                // next blockLen passes refill the sums.
                                adlerRollCheck.Clear();
                                pendingPointer = processed;
                                matchCount = 0;
                            }

                        }
                        // Skipped after a match because matchCount is then 0; otherwise the window
                        // slides on by one byte.
                        if (matchCount == blockLen)
                        {
                            adlerRollCheck.Dump(buffer[remaining + blockLen], buffer[remaining]);
                            remaining++;
                        }
                    }
                }
                // Unmatched bytes before the window are written at the end of each load, while the
                // window's own bytes stay for the next load.
                if (remaining > processed)
                    AddData(buffer, processed, (UInt64)(remaining-processed));
                
                // For example, sum 1,000,000 and remaining 996,000 leave 4,000 bytes, which move
                // to the front.
                sum -= remaining;
                if (sum > 0)
                    Buffer.BlockCopy(buffer, remaining, buffer, 0, sum);
            }
            while (copied > 0);

            // Check for pending data
            if (sum > 0)
                this.AddData(buffer, 0, (UInt64)sum);
            WritePending();
        }

        private void WriteDeltaHeader()
        {
            // Writes the magic that PatchReverseAnyway and Patch_GetMagic check.
            output.Write(BitConverter.GetBytes(1920139830), 0, 4);
        }

        private void WritePending()
        {
            // GetBytes of a zero Int16 gives two zero bytes, and only the first is written: a code
            // byte of 0, which makes PatchReverseAnyway_ProcessOnce stop.
            output.Write(BitConverter.GetBytes((Int16)0), 0, 1);
        }

        private void AddData(byte[] data, int start, UInt64 len)
        { 
            // A held copy is written before the literal, so the instructions keep stream order.
            if (pending)
            {
                AddCopy(pendingOffset, pendingLen);
                pending = false;
            }

            byte code;
            // Insert codes 'A' to 'D' mean a 1-, 2-, 4- or 8-byte length; a 300-byte run needs 2
            // bytes, so it is written as 'B', two length bytes, then the data.
            int numCode = NumBytes(len);
            switch(numCode)
            {
                case 1:
                    code = (byte)'A';
                    break;
                case 2:
                    code = (byte)'B';
                    break;
                case 4:
                    code = (byte)'C';
                    break;
                case 8:
                    code = (byte)'D';
                    break;
                default:
                    throw new Exception("Bad code value for AddData()");
            }
            output.Write(BitConverter.GetBytes(code), 0, 1);
            // Writes the first numCode bytes of the 8-byte value, which FromBytes reads back with
            // the matching BitConverter call.
            output.Write(BitConverter.GetBytes(len), 0, numCode);
            output.Write(data, start, (int)len);
        }

        private void AddCopy(UInt64 offset, UInt64 len)
        {
            // Copies are held in the pending fields, and one that starts where the held copy ends
            // only lengthens it: offset 0 length 4096 followed by offset 4096 length 4096 becomes
            // offset 0 length 8192.
            if (!pending)
            {
                // Store the offset and length
                pending = true;
                pendingOffset = offset;
                pendingLen = len;
                return;
            }
            else
            {
                if (pendingOffset + pendingLen == offset)
                {
                    // Just extend the copy operation
                    pendingLen += len;
                    return;
                }
            }

            // Write the pending operation

            // Swap values so that pendingXXX can become new values.
            UInt64 tempOffset = offset, tempLen = len;
            // The held copy is written out and the new one is held in its place.
            offset = pendingOffset;
            len = pendingLen;
            pendingOffset = tempOffset;
            pendingLen = tempLen;

            int offsetCode = NumBytes(offset);
            int lenCode = NumBytes(len);
            byte code;
            // The code is 'E', 'I', 'M' or 'Q' by offset width, plus 0 to 3 by length width;
            // offset 300 and length 4096 both need 2 bytes, giving 'I' + 1 = 'J'.
            switch (offsetCode)
            {
                case 1:
                    code = (byte)'E';
                    break;
                case 2:
                    code = (byte)'I';
                    break;
                case 4:
                    code = (byte)'M';
                    break;
                case 8:
                    code = (byte)'Q';
                    break;
                default:
                    throw new Exception("Bad code value for AddCopy()");
            }

            switch(lenCode)
            {
                case 2:
                    code++;
                    break;
                case 4:
                    code += 2;
                    break;
                case 8:
                    code += 3;
                    break;
                default:
                    throw new Exception("Bad code value for AddCopy()");
                case 1:
                    // No change
                    break;
            }

            // Write the instruction
            output.Write(BitConverter.GetBytes(code), 0, 1);
            output.Write(BitConverter.GetBytes(offset), 0, offsetCode);
            output.Write(BitConverter.GetBytes(len), 0, lenCode);
        }

        private int NumBytes(UInt64 x)
        {
            // Returns the smallest of 1, 2, 4 or 8 bytes that holds x: 255 gives 1, 256 gives 2
            // and 70,000 gives 4.
            if ((x & 0xFFFFFFFFFFFFFF00) == 0)
                return 1;
            if ((x & 0xFFFFFFFFFFFF0000) == 0)
                return 2;
            if ((x & 0xFFFFFFFF00000000) == 0)
                return 4;

            return 8;
        }
            

        // Patch the old file using a delta.
        public void Patch(Stream oldData, Stream delta, Stream newData)
        {
            
            // Replaces the streams that CloseStreams and NextPatchPart also use.
            this.oldData = oldData;
            this.delta = delta;
            this.newData = newData;

            // Setup runs first, so an old stream that cannot seek is swapped for a seekable copy
            // before positions are reset.
            PatchReverseSetup();


            this.oldData.Position = 0;
            delta.Position = 0;
            newData.Position = 0;

            PatchReverseAnyway();

            // All three streams are rewound again so the caller can read the result from the
            // start.
            this.oldData.Position = 0;
            delta.Position = 0;
            newData.Position = 0;
        }

        private void PatchReverseSetup()
        {
            // If we can't seek lets create a temp file to make sure that we can
            if (!this.oldData.CanSeek)
            {
 
                string tempFileA = Path.GetTempFileName();

                // Spools the old stream into a temporary file opened with DeleteOnClose, so
                // closing it removes the file; the original stream is closed and this copy takes
                // its place.
                FileStream tempA = new FileStream(tempFileA, FileMode.Create, FileAccess.ReadWrite, FileShare.None, DEFAULT_BUFFER_SIZE, FileOptions.DeleteOnClose);

                int bytesRead;

                do
                {
                    bytesRead = this.oldData.Read(buffer, 0, buffer.Length);
                    tempA.Write(buffer, 0, bytesRead);
                }
                while (bytesRead > 0);

                tempA.Flush();
                this.oldData.Close();

                this.oldData = tempA;
            }
        }
        private void PatchReverseAnyway()
        {
            // Uses the same instruction loop as BinaryDeltaReverse.Generate: it reads the delta
            // from its current position to its end, and the zero end byte or any code outside 'A'
            // to 'T' is skipped.
            int len, l;
            long i;
            byte[] buf = new byte[1000000];
            byte[] bcnt = new byte[] { 1, 2, 4, 8 };

            // Read the header 
            if (delta.Read(buf, 0, 4) < 4)
                throw new Exception("Delta file corrupt.");
            int headerInt = BitConverter.ToInt32(buf, 0);

            if (headerInt != 1920139830)
                throw new Exception("Delta file corrupt.");

            int code;
            while ((code = delta.ReadByte()) >= 0)
            {
                if (code >= 'A' && code <= 'D')
                {
                    // insert

                    // Get length of data
                    len = bcnt[code - 'A'];
                    if (delta.Read(buf, 0, len) < len)
                        throw new Exception("Delta file corrupt.");
                    i = (long)FromBytes(buf, 0, len);

                    while (i > 0)
                    {
                        l = i > buf.Length ? buf.Length : (int)i;
                        if ((len = delta.Read(buf, 0, l)) <= 0)
                            throw new Exception("Delta file corrupt.");
                        newData.Write(buf, 0, len);
                        i -= len;
                    }
                }
                else if (code >= 'E' && code <= 'T')
                {
                    // copy
                    len = bcnt[(code - 'E') >> 2];
                    if (delta.Read(buf, 0, len) < len)
                        throw new Exception("Delta file corrupt.");
                    long offset = (long)FromBytes(buf, 0, len);

                    // Get length of data
                    len = bcnt[(code - 'E') & 0x3];
                    if (delta.Read(buf, 0, len) < len)
                        throw new Exception("Delta file corrupt.");
                    i = (long)FromBytes(buf, 0, len);
                    // Copy offsets are absolute positions in the old stream, hence the seek from
                    // its start.
                    oldData.Seek(offset, SeekOrigin.Begin);

                    // Now do the combine and copy the required data to the new file
                    while (i > 0)
                    {
                        l = i > buf.Length ? buf.Length : (int)i;
                        if ((len = oldData.Read(buf, 0, l)) <= 0)
                            throw new Exception("Delta file corrupt.");
                        newData.Write(buf, 0, len);
                        i -= len;
                    }
                }
            }
        }

        /// <summary>
        /// Fills array with up to arrayCount rebuilt bytes and resumes where the last call stopped;
        /// a result below arrayCount means the end byte was reached, and later calls return 0.
        /// PatchReverseSetup does nothing once oldData can seek.
        /// </summary>
        public int NextPatchPart(byte[] array, int arrayOffset, int arrayCount)
        {
            PatchReverseSetup();
            int result;
            if (reverseDiffCode == 0)
            {
                result = 0;
            }
            else
            {
                result = PatchReverseAnyway2Storage(array, arrayOffset, arrayCount);
            }
            return result;
        }

        private int
         PatchReverseAnyway2Storage(byte[] arrayFrom, int arrayOffset, int arrayCount)
        {
            int total = 0;
            // Only while the loader is still 86 is the header read; the first chunk taken replaces
            // that value.
            if (reverseDiffLoader == 86)
            {
                Patch_GetMagic();
            }
            // If each read returns all it asks, then with arrayCount 4096 and a 5000-byte insert
            // the first call reads 4096, leaves 904 owed and stores the code in reverseDiffLoader.
            // The next call resumes with 904 bytes, moves arrayOffset on by 904 and, with nothing
            // owed, sets 85 so the loop reads the next code.
            while (PatchReverseAnyway_ProcessOnce())
            {
                int read = Patch_Get(arrayFrom, arrayOffset, arrayCount);
                total += read;
                // A full array ends the call, and the loader records whether the next call reads a
                // new code (85) or resumes this one.
                if (read == arrayCount)
                {
                    this.reverseDiffLength -= read;
                    if (this.reverseDiffLength == 0)
                    {
                        this.reverseDiffLoader = 85;
                        break;
                    }
                    this.reverseDiffLoader = this.reverseDiffCode;
                    break;
                }
                else
                {
                    // A short read may leave part of the instruction, which the next loop pass
                    // resumes; the next code byte is read only once it is exhausted.
                    arrayOffset += read;
                    arrayCount -= read;
                    this.reverseDiffLength -= read;
                    this.reverseDiffLoader = (this.reverseDiffLength == 0) ? 85 : this.reverseDiffCode;
                }
            }
            return total;
        }

        private void Patch_GetMagic()
        {
            byte[] header = new byte[4];
            if (this.delta.Read(header, 0, header.Length) < header.Length)
            {
                throw new Exception("Delta file corrupt.");
            }
            int magic = BitConverter.ToInt32(header, 0);
            if (magic != 1920139830)
            {
                throw new Exception("Delta file corrupt.");
            }
        }

        private bool PatchReverseAnyway_ProcessOnce()
        {
            bool result = true;
            byte[] buf = new byte[128];
            byte[] bcnt = new byte[]
            {
            1,
            2,
            4,
            8
            };
            // With 85 or 86 a new code byte is due; a copy seeks oldData now, so the Patch_Get
            // calls that resume it read on from where the last one stopped.
            if (reverseDiffLoader == 85 || reverseDiffLoader == 86)
            {
                reverseDiffCode = this.delta.ReadByte();
                // Code 0 stops the loop in PatchReverseAnyway2Storage and makes every later
                // NextPatchPart call return 0.
                if (reverseDiffCode == 0)
                {
                    result = false;
                }
                else
                {
                    int len;
                    if (reverseDiffCode >= 65 && reverseDiffCode <= 68)
                    {
                        len = bcnt[reverseDiffCode - 65];
                        if (this.delta.Read(buf, 0, len) < len)
                        {
                            throw new Exception("Delta file corrupt.");
                        }
                        reverseDiffLength = (long)FromBytes(buf, 0, len);
                    }
                    else if (reverseDiffCode >= 69 && reverseDiffCode <= 84)
                    {
                        // Subtraction binds tighter than >> and &, so this is (code - 69) >> 2 for
                        // the offset width and (code - 69) & 3 for the length width.
                        len = bcnt[reverseDiffCode - 69 >> 2];
                        if (this.delta.Read(buf, 0, len) < len)
                        {
                            throw new Exception("Delta file corrupt.");
                        }
                        long offset = (long)FromBytes(buf, 0, len);
                        this.oldData.Seek(offset, SeekOrigin.Begin);
                        len = bcnt[reverseDiffCode - 69 & 3];
                        if (this.delta.Read(buf, 0, len) < len)
                        {
                            throw new Exception("Delta file corrupt.");
                        }
                        reverseDiffLength = (long)FromBytes(buf, 0, len);
                    }
                }
            }
            else
            {
                // The loader holds an unfinished instruction's code, which is restored without
                // reading the delta.
                reverseDiffCode = reverseDiffLoader;
            }
            return result;
        }

        private int Patch_Get(byte[] array, int arrayOffset, int arrayCount)
        {
            int read = 0;
            int toRead = 0;
            // Reads no more than the instruction still owes or the caller has room for; a read may
            // return less, and the caller loops on the rest.
            if (this.reverseDiffLength > arrayCount)
            {
                toRead = arrayCount;
            }
            else
            {
                toRead = (int)this.reverseDiffLength;
            }
            Stream stream = null;
            // Insert codes take literal bytes straight from the delta; copy codes read oldData at
            // the position its seek left.
            if (reverseDiffCode >= 65 && reverseDiffCode <= 68)
            {
                stream = this.delta;
            }
            else
            {
                if (reverseDiffCode >= 69)
                {
                    if (reverseDiffCode <= 84)
                    {
                        stream = this.oldData;
                    }
                }
            }
            read = stream.Read(array, arrayOffset, toRead);
            if (read <= 0)
            {
                throw new Exception("Failed to read diff data.");
            }
            return read;
        }

        // Convert bytes into unsigned numbers with upto 64bits
        private UInt64 FromBytes(byte[] data, int offset, int len)
        {
            UInt64 x = 0;

            // Any width other than 1, 2, 4 or 8 throws; values use BitConverter in the machine's
            // byte order, matching how AddData and AddCopy wrote them.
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

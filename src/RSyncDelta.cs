/*
 * Turns an input stream plus a signature from RSync.GenerateSignature into a delta. The
 * constructor loads the signature into a table from weak sum to MD5 to old offset; Generate slides
 * a blockLen window over buffered input and writes a copy command where both sums match and
 * literal bytes elsewhere. Copies are held in the pending fields so adjacent ones merge, and each
 * literal flushes the held copy first. The delta begins with a header constant and ends with one
 * zero byte.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;

public partial class RSyncDelta
{
    private Stream input;
    private Stream signature;
    private Stream delta;

    private int blockLen;
    /// <summary>
    /// Maps a weak sum to MD5 to the block's old offset; the byte[] keys need BlockDigestComparer,
    /// since arrays otherwise compare by reference. A repeated MD5 under the same weak sum keeps
    /// the later offset.
    /// </summary>
    private Dictionary<uint, Dictionary<byte[], ulong>> signatures;
    private RollingChecksum sum = new RollingChecksum();

    public RSyncDelta(Stream input, Stream signature, Stream delta)
    {
        this.input = input;
        this.signature = signature;
        this.delta = delta;

        byte[] buf = new byte[20];

        // read and verify the magic header of the signature
        if (signature.Read(buf, 0, 4) < 4) {
            throw new Exception("computing sync delta failed since input signatures are wrong");
        }
        // The constant must equal the one RSync.GenerateSignature writes, and each header field
        // must arrive in one Read of 4 bytes.
        if (BitConverter.ToInt32(buf, 0) != 0x72730136) {
            throw new Exception("computing sync delta failed since input signatures are wrong");
        }
        
        // read block size
        if (signature.Read(buf, 0, 4) < 4) {
            throw new Exception("computing sync delta failed since input signatures are wrong");
        }
        this.blockLen = BitConverter.ToInt32(buf, 0);

        // read and verify the checksum length
        if (signature.Read(buf, 0, 4) < 4) {
            throw new Exception("computing sync delta failed since input signatures are wrong");
        }
        // Each record holds a 16-byte MD5, so any other strong-sum length is rejected.
        if (BitConverter.ToInt32(buf, 0) != 16) {
            throw new Exception("computing sync delta failed since input signatures are wrong");
        }

        // read and record all the signatures
        this.signatures = new Dictionary<uint, Dictionary<byte[], ulong>>();

        int toread;
        int nread;
        ulong pos = 0;
        while(true) {
            toread = 0;
            do {
                // Each record is 20 bytes, a weak sum then the MD5; a clean end after a whole
                // record stops the loop, while a partial record throws.
                nread = signature.Read(buf, toread, 20 - toread);
                if (nread <= 0) {
                    break;
                }
                toread += nread;
            } while (toread < 20);

            if (toread == 0) {
                break;
            }
            if (toread < 20) {
                throw new Exception("computing sync delta failed since input signatures are wrong");
            }

            uint weakSum = BitConverter.ToUInt32(buf, 0);
            byte[] strongSum = new byte[16];
            Array.Copy(buf, 4, strongSum, 0, 16);

            Dictionary<byte[], ulong> subsigs;

            if (signatures.TryGetValue(weakSum, out subsigs)) {
                subsigs[strongSum] = pos;
            } else {
                subsigs = new Dictionary<byte[], ulong>(new BlockDigestComparer());
                subsigs[strongSum] = pos;
                signatures[weakSum] = subsigs;
            }

            pos += (ulong)blockLen;
        }
    }

    public void Generate()
    {
        int BUFSIZE = 1000000;
        int cntRead;
        byte[] buf = new byte[BUFSIZE];
        RollingChecksum sum = new RollingChecksum();
        int lastMatchPos, matchPos;
        int buflen;
        int readoffset;
        int sumEndPos;
        ulong oldPos;
        Dictionary<byte[], ulong> subsigs;
        MD5 md5 = MD5.Create();

        WriteMagicNumber();

        cntRead = buflen = sumEndPos = 0;
        do {
            cntRead = 0;
            readoffset = 0;

            while (buflen < BUFSIZE) {
                cntRead = input.Read(buf, buflen, BUFSIZE - buflen);
                if (cntRead <= 0) {
                    break;
                }
                buflen += cntRead;
            }

            lastMatchPos = matchPos = 0;
            // The window is blockLen bytes at matchPos; the strict less-than keeps buf[matchPos +
            // blockLen] valid for the roll. While sumEndPos is below blockLen, the window is still
            // being filled byte by byte from readoffset.
            while (matchPos + blockLen < buflen) {
                if (sumEndPos < blockLen) {
                    sum.Rotate(buf[readoffset + sumEndPos]);
                    ++sumEndPos;
                    continue;
                } else {
                    // A weak-sum hit is only a candidate; the MD5 of the window must also be in
                    // that bucket before a copy is written.
                    if (signatures.TryGetValue((uint)sum.Sum(), out subsigs)) {
                        byte[] checksum = md5.ComputeHash(buf, matchPos, blockLen);
                        if (subsigs.TryGetValue(checksum, out oldPos)) {
                            if (matchPos > lastMatchPos) {
                                WriteUnmodified(buf, lastMatchPos, (ulong)(matchPos - lastMatchPos));
                            }
                            
                            WriteCopy(oldPos, (ulong)blockLen);

                            // On a match the unmatched bytes since lastMatchPos go out as a
                            // literal and the window restarts after the block. With blockLen 4, a
                            // signature of "abcdefgh" and input "xabcdefghy", finding both blocks
                            // gives literal "x", copies (0,4) and (4,4) merged into (0,8), then
                            // literal "y".
                            matchPos     += blockLen;
                            lastMatchPos  = matchPos;

                            sum.Init();

                            readoffset    = lastMatchPos;
                            sumEndPos     = 0;

                            continue;
                        }
                    }
                    // Without a full match the window rolls one byte, passing the byte entering it
                    // and the byte leaving it.
                    if (sumEndPos == blockLen) {
                        sum.Rotate(buf[matchPos + blockLen], buf[matchPos]);
                        ++matchPos;
                    }
                }
            }
            if (matchPos > lastMatchPos) {
                WriteUnmodified(buf, lastMatchPos, (ulong)(matchPos - lastMatchPos));
            }

            // Bytes from matchPos on move to the front, so the next pass resumes the same window
            // at index 0 with sumEndPos still counting its summed bytes.
            buflen -= matchPos;
            if (buflen > 0) {
                Buffer.BlockCopy(buf, matchPos, buf, 0, buflen);
            }
        } while (cntRead > 0);

        if (buflen > 0) {
            WriteUnmodified(buf, 0, (ulong)buflen);
        }
        this.WriteEOF();
    }

    private void WriteMagicNumber()
    {
        delta.Write(BitConverter.GetBytes(0x72730236), 0, 4);
    }

    private void WriteEOF()
    {
        delta.Write(BitConverter.GetBytes((short)0), 0, 1);
    }

    private void WriteUnmodified(byte[] buf, int off, ulong len)
    {
        // A held copy must precede these literal bytes, so it is flushed first: WriteCopy with the
        // pending values merges only when the length is 0, and otherwise writes the held copy.
        if (pendingCopy == true) {
            WriteCopy(pendingOldPos, pendingLen);
            pendingCopy = false;
        }
        
        byte lenLenCode;
        byte opCopy;
        int lenlen = WriteNum(len);

        switch(lenlen) {
            /* {CHAR, INT16, INT32, INT64}_LEN = 0 **/
            case 1: lenLenCode = 0; break;
            case 2: lenLenCode = 1; break;
            case 4: lenLenCode = 2; break;
            case 8: lenLenCode = 3; break;
            default:
                    throw new Exception("internal error: invalid length of length");
        }

        // Command bytes 'A' to 'D' mark a literal whose length takes 1, 2, 4 or 8 bytes; 300 bytes
        // give 'B', then two length bytes, then the data.
        opCopy = (byte)('A' + lenLenCode);

        // Only the first byte of the short is written, and only the first lenlen bytes of the
        // length; on little-endian machines these are the low-order bytes.
        delta.Write(BitConverter.GetBytes((short)opCopy), 0, 1);
        delta.Write(BitConverter.GetBytes(len), 0, lenlen);
        delta.Write(buf, off, (int)len);
    }

    private bool   pendingCopy;
    private ulong  pendingOldPos;
    private ulong  pendingLen;

    private void WriteCopy(ulong fromOff, ulong len)
    {
        if (pendingCopy == false) {
            pendingCopy = true;
            pendingOldPos = fromOff;
            pendingLen = len;
            return;
        }

        // merge with pending copy
        if (pendingOldPos + pendingLen == fromOff) {
            pendingLen = pendingLen + len;
            return;
        }

        // buffer new copy & write pending copy
        ulong oldPos = fromOff;
        ulong oldLen = len;
        fromOff = pendingOldPos;
        len = pendingLen;

        pendingOldPos = oldPos;
        pendingLen = oldLen;
       
        byte lenLenCode;
        byte opCopy;
        int lenlen = WriteNum(fromOff);
        int lenlen2 = WriteNum(len);

        switch(lenlen) {
            case 1: lenLenCode = 0; break;
            case 2: lenLenCode = 4; break;
            case 4: lenLenCode = 8; break;
            case 8: lenLenCode = 12; break;
            default:
                    throw new Exception("internal error: invalid length of length");
        }

        switch (lenlen2) {
            case 1:
                    break;
            case 2:
                    lenLenCode += 1; break;
            case 4:
                    lenLenCode += 2; break;
            case 8:
                    lenLenCode += 3; break;
            default:
                    throw new Exception("internal error: invalid length of length");
        }

        // The command is 'E' plus 4 times the offset width code plus the length width code: offset
        // 300 (2 bytes) and length 64 (1 byte) give 'E' + 4 = 'I'.
        opCopy = (byte)('E' + lenLenCode);

        delta.Write(BitConverter.GetBytes((short)opCopy), 0, 1);
        delta.Write(BitConverter.GetBytes(fromOff), 0, lenlen);
        delta.Write(BitConverter.GetBytes(len), 0, lenlen2);
    }

    private int WriteNum(ulong n)
    {
        // Returns the fewest bytes, 1, 2, 4 or 8, that hold n; 255 needs 1 and 300 needs 2.
        if ((n & ~(ulong)0xFF) == 0) {
            return 1;
        } else if ((n & ~(ulong)0xFFFF) == 0) {
            return 2;
        } else if ((n & ~(ulong)0xFFFFFFFF) == 0) {
            return 4;
        } else if ((n & ~(ulong)0xFFFFFFFFFFFFFFFF) == 0) {
            return 8;
        } else {
            return 0;
        }
    }

    private sealed partial class RollingChecksum
    {
        private ulong iCount = 0;
        private ulong iX     = 0;
        private ulong iY     = 0;

        public RollingChecksum()
        {
            Init();
        }
    }

    // This comparer is for comparing md5 checksum that is 
    // represented as byte[].
    private sealed class BlockDigestComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y)
        {
            for (int i = 0; i < 16; ++i) {
                if (x[i] != y[i]) {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(byte[] bytes)
        {
            // Bytes 0, 4, 8 and 12 fill the hash from the high byte to the low byte.
            return (int)((((bytes[0] << 8) | bytes[4]) << 8) | bytes[8]) << 8 | bytes[12];
        }
    }
}

/*
 * Writes a block signature of a stream: a header of three 4-byte values, a constant, blockLen and
 * strongSumLen, then for each block a 4-byte weak sum and a 16-byte MD5; RSyncDelta parses this
 * layout.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

public class RSync
{
    public RSync() {}

    public void GenerateSignature(Stream input, int blockLen, 
								  int strongSumLen, Stream signature)
    {
        signature.Write(BitConverter.GetBytes(0x72730136), 0, 4);
        signature.Write(BitConverter.GetBytes(blockLen), 0, 4);
        signature.Write(BitConverter.GetBytes(strongSumLen), 0, 4);

        MD5 md5 = MD5.Create();

        uint weakSum;
        int cntRead;
        int off;
        int len;
        byte[] strongSum;
        byte[] block = new byte[blockLen];

        while (true) {
            // Read is repeated until the block is full or the stream ends, so off ends up as the
            // block's byte count.
            for (off = 0; off < blockLen; off += cntRead) {
                len = blockLen - off;
                if ((cntRead = input.Read(block, off, len)) == 0) {
                    break;
                }
            }

            if (off == 0) {
                break;
            }

            weakSum = WeakSum(block, off);
            // The hash covers only the bytes read, so a short last block leaves out the bytes left
            // over from the previous block.
            strongSum = md5.ComputeHash(block, 0, off);

            signature.Write(BitConverter.GetBytes(weakSum), 0, 4);
            signature.Write(strongSum, 0, 16);
        }
    }

    private uint WeakSum(byte[] buf, int len)
	{
		int off = 0;
		uint s1, s2;

        s1 = s2 = 0;

        for (off = 0; off < len - 4; off += 4) {
            uint n0 = buf[off + 0];
            uint n1 = buf[off + 1];
            uint n2 = buf[off + 2];
            uint n3 = buf[off + 3];

            // This is four single-byte steps unrolled, each adding byte+31 to s1 and the new s1 to
            // s2; 10*31 equals 31+62+93+124.
            s2 += (4 * (s1 + n0) + 3 * n1 + 2 * n2 + n3 + 10 * 31);
            s1 += (n0 + n1 + n2 + n3 + 4 * 31);
		}

		for (; off < len; off++) {
			s1 += buf[off] + 31u;
			s2 += s1;
		}

		// One zero byte gives s1 = s2 = 31, so the result is 31 + (31 << 16) = 2031647.
		return (0xffff & s1) + (s2 << 16);
    }
}

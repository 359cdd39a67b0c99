/*
 * Tests a binary delta scheme. A signature is made from an old file and a delta is made from a new
 * file against that signature. The delta is then applied to the old file by three separate
 * patchers, PatchStream, Differ.Patch and BinaryDeltaReverse, and each result must equal the new
 * file. The tests also cover streams that give short reads, copy offsets past 2 GB, damaged input
 * that must be rejected, and GZipStreamEx producing valid gzip from a small input without hanging.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

public class DifferTests
{
    /// <summary>
    /// Returns at most eight bytes a read, as a network or decompressing stream may.
    /// </summary>
    class ShortReads : MemoryStream
    {
        public ShortReads(byte[] data) : base(data) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, Math.Min(count, 8));
        }
    }

    [Fact]
    public void DeltaOfAChangedFilePatchesBackToIt()
    {
        // Flipping one byte at 150001 leaves nearly every block of the 300000-byte file matching,
        // so the delta must stay under a tenth of the new size, 30000 bytes.
        byte[] oldFile = new byte[300000];
        new Random(1).NextBytes(oldFile);
        byte[] newFile = (byte[])oldFile.Clone();
        newFile[150001] ^= 0xff;

        MemoryStream signature = new MemoryStream();
        new Differ().GenerateSignature(new MemoryStream(oldFile), 32, 16, signature);
        MemoryStream delta = new MemoryStream();
        new Differ().GenerateDelta(new MemoryStream(newFile), signature, delta);

        MemoryStream patched = new MemoryStream();
        // PatchStream takes the old file and the delta and yields the patched bytes as it is read.
        new PatchStream(new MemoryStream(oldFile), new MemoryStream(delta.ToArray())).CopyTo(patched);
        Assert.Equal(newFile, patched.ToArray());
        Assert.True(delta.Length < newFile.Length / 10, "delta is " + delta.Length + " bytes");

        // Each patcher reads on until it has what an instruction asks for.
        patched = new MemoryStream();
        new PatchStream(new ShortReads(oldFile), new ShortReads(delta.ToArray())).CopyTo(patched);
        Assert.Equal(newFile, patched.ToArray());
        patched = new MemoryStream();
        new Differ().Patch(new ShortReads(oldFile), new ShortReads(delta.ToArray()), patched);
        Assert.Equal(newFile, patched.ToArray());
        patched = new MemoryStream();
        new BinaryDeltaReverse(new ShortReads(oldFile), new ShortReads(delta.ToArray()), patched).Generate();
        Assert.Equal(newFile, patched.ToArray());
    }

    [Fact]
    public void CopiesFromPast2GBOfTheOldFileArePatched()
    {
        string oldPath = Path.GetTempFileName();
        try
        {
            // 2^31 + 10 = 2147483658 is above int.MaxValue, so these copies come out right only if
            // the patchers read the four offset bytes as unsigned and seek with a long.
            long offset = (1L << 31) + 10;
            using (FileStream old = new FileStream(oldPath, FileMode.Create))
            {
                // SetLength fills the file with zeros, so only the five bytes written at the
                // offset are nonzero.
                old.SetLength(offset + 100);
                old.Position = offset;
                old.Write(new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            }
            // A copy of five bytes at a four-byte offset ('M'), then the end.
            MemoryStream delta = new MemoryStream();
            delta.Write(BitConverter.GetBytes(1920139830), 0, 4);
            delta.WriteByte((byte)'M');
            // The cast keeps all 32 bits of 2147483658, and BitConverter writes them in the
            // machine's byte order.
            delta.Write(BitConverter.GetBytes((uint)offset), 0, 4);
            delta.WriteByte(5);
            delta.WriteByte(0);

            using (FileStream old = File.OpenRead(oldPath))
            {
                MemoryStream patched = new MemoryStream();
                new PatchStream(old, new MemoryStream(delta.ToArray())).CopyTo(patched);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, patched.ToArray());
                patched = new MemoryStream();
                // The old stream is reused without rewinding, which works because the copy names
                // its own absolute offset.
                new Differ().Patch(old, new MemoryStream(delta.ToArray()), patched);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, patched.ToArray());
                patched = new MemoryStream();
                new BinaryDeltaReverse(old, new MemoryStream(delta.ToArray()), patched).Generate();
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, patched.ToArray());
            }
        }
        finally
        {
            File.Delete(oldPath);
        }
    }

    [Fact]
    public void DamagedSignatureOrDeltaIsRejected()
    {
        byte[] file = new byte[20000];
        new Random(2).NextBytes(file);
        MemoryStream signature = new MemoryStream();
        new Differ().GenerateSignature(new MemoryStream(file), 32, 16, signature);
        MemoryStream delta = new MemoryStream();
        new Differ().GenerateDelta(new MemoryStream(file), signature, delta);

        byte[] badHeader = signature.ToArray();
        badHeader[0] ^= 1;
        // Assert.Throws<Exception> matches only that exact type, so a damaged signature must raise
        // a plain Exception and not a subclass.
        Assert.Throws<Exception>(() => new Differ().GenerateDelta(new MemoryStream(file), new MemoryStream(badHeader), new MemoryStream()));
        byte[] badDelta = delta.ToArray();
        // Flipping one bit in byte 1, inside the four leading bytes, must make the patcher refuse
        // the delta.
        badDelta[1] ^= 1;
        Assert.Throws<Exception>(() => new PatchStream(new MemoryStream(file), new MemoryStream(badDelta)).CopyTo(new MemoryStream()));
    }

    [Fact]
    public async Task GZipStreamExGivesSmallDataBackCompressed()
    {
        byte[] data = new byte[5000];
        MemoryStream compressed = new MemoryStream();
        // The copy runs on a task with a ten-second limit, so a GZipStreamEx that never ends its
        // output fails the test instead of blocking the run.
        Task copy = Task.Run(() => new GZipStreamEx(new MemoryStream(data)).CopyTo(compressed));
        // Task.WhenAny returns whichever task finishes first, so getting the delay task back means
        // the copy did not finish in time.
        Assert.Same(copy, await Task.WhenAny(copy, Task.Delay(10000)));

        MemoryStream plain = new MemoryStream();
        // The standard GZipStream must decode the output back to the 5000 zero bytes, so the
        // output has to be valid gzip.
        new GZipStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress).CopyTo(plain);
        Assert.Equal(data, plain.ToArray());
    }
}

using System;
using System.IO;
using Xunit;

public class DifferTests
{
    [Fact]
    public void DeltaOfAChangedFilePatchesBackToIt()
    {
        byte[] oldFile = new byte[300000];
        new Random(1).NextBytes(oldFile);
        byte[] newFile = (byte[])oldFile.Clone();
        newFile[150001] ^= 0xff;

        MemoryStream signature = new MemoryStream();
        new Differ().GenerateSignature(new MemoryStream(oldFile), 32, 16, signature);
        MemoryStream delta = new MemoryStream();
        new Differ().GenerateDelta(new MemoryStream(newFile), signature, delta);

        MemoryStream patched = new MemoryStream();
        new PatchStream(new MemoryStream(oldFile), new MemoryStream(delta.ToArray())).CopyTo(patched);
        Assert.Equal(newFile, patched.ToArray());
        Assert.True(delta.Length < newFile.Length / 10, "delta is " + delta.Length + " bytes");
    }
}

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
        Assert.Throws<Exception>(() => new Differ().GenerateDelta(new MemoryStream(file), new MemoryStream(badHeader), new MemoryStream()));
        byte[] badDelta = delta.ToArray();
        badDelta[1] ^= 1;
        Assert.Throws<Exception>(() => new PatchStream(new MemoryStream(file), new MemoryStream(badDelta)).CopyTo(new MemoryStream()));
    }
}

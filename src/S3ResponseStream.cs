/*
 * Adapts an S3 GetObjectResponse to a forward-only, read-only Stream. Read passes straight through
 * to the response's body stream, the capability flags report no seek or write, and Flush does
 * nothing.
 */
using System;
using System.IO;
using Amazon.S3.Model;


sealed class S3ResponseStream:Stream
{
    public GetObjectResponse response;

    public S3ResponseStream(GetObjectResponse response)
    {
        this.response = response;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return response.ResponseStream.Read(buffer, offset, count);
    }

    /// <summary>
    /// Closing disposes the whole response, which owns the body stream that Read uses, so all reads
    /// must come first.
    /// </summary>
    public override void Close()
    {
        response.Dispose();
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
        return;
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
        get { throw new NotImplementedException(); }
        set { throw new NotImplementedException(); }
    }

    public override long Length
    {
        get { throw new NotImplementedException(); }
    }
}

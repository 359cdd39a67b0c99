/*
 * Looks up strings by integer id in an embedded resource, decrypting and, if flagged,
 * decompressing each one on first use and caching it under a lock. The first miss opens the
 * resource, reads the key layout header and the assembly's public key token, and folds a
 * stack-trace check of the caller into state; that value later decides whether bytes are masked
 * with the token and whether the real text or a hex fallback is returned. The id XORed with a
 * constant gives the record offset, and a record may redirect to another id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
static class ResourceStrings
{
  static readonly Dictionary<int, string> cache = new Dictionary<int, string>(327);
  static BinaryReader reader;
  static byte[] sharedKey;
  static short keyLength;
  static int state;
  static byte[] publicKeyToken;
  [MethodImpl(MethodImplOptions.NoInlining)]
  internal static string GetString(int id)
  {
    string s;
    // The lock serializes the cache, the shared reader and its stream position across threads.
    Monitor.Enter(cache);
    try
    {
      int length;
      byte[] key;
      while(true)
      {
        if(cache.TryGetValue(id, out s))
          return s;
        if(reader == null)
        {
          Assembly assembly = Assembly.GetExecutingAssembly();
          state = 1610370;
          Stream stream = assembly.GetManifestResourceStream("\u2007\u2001\u2007\u2008\u2007\u2003\u2005\u2007\u2000\u2003\u2008");
          int depth = 1;
          StackTrace trace = new StackTrace(depth, false);
          state ^= 6470 | depth;
          depth--;
          StackFrame frame = trace.GetFrame(depth);
          MethodBase method = (frame == null ? null : frame.GetMethod());
          state ^= depth + 128;
          Type caller = (method == null ? null : method.DeclaringType);
          if(frame == null)
            state ^= 219315;
          bool unknownCaller = caller == typeof(RuntimeMethodHandle);
          state ^= 160;
          if(!unknownCaller)
          {
            unknownCaller = caller == null;
            if(unknownCaller)
              state ^= 219283;
          }
          if(unknownCaller == !(trace == null))
            state ^= 32;
          state ^= 6502 | depth + 1;
          reader = new BinaryReader(stream);
          // A nonzero header length means one key shared by all records; zero means a per-record
          // key length follows, where -1 says each record stores its own.
          short sharedLength = (short)(reader.ReadInt16() ^ -3007);
          if(sharedLength == 0)
            keyLength = (short)(reader.ReadInt16() ^ 12733);
          else
            sharedKey = reader.ReadBytes(sharedLength);
          AssemblyName name;
          try
          {
            name = assembly.GetName();
          }
          catch
          {
            name = new AssemblyName(assembly.FullName);
          }
          // An empty token is treated like no token, so no masking pass depends on it.
          publicKeyToken = name.GetPublicKeyToken();
          if(publicKeyToken != null && publicKeyToken.Length == 0)
            publicKeyToken = null;
          state = state & 268435314 ^ 6788;
        }
        int offset = id ^ 1116398044;
        reader.BaseStream.Position = offset;
        if(sharedKey != null)
          key = sharedKey;
        else
        {
          short currentLength;
          if(keyLength == -1)
            currentLength = (short)(reader.ReadInt16() ^ 23737 ^ offset);
          else
            currentLength = keyLength;
          if(currentLength == 0)
            key = null;
          else
            key = reader.ReadBytes(currentLength);
        }
        // A decoded length of -2 marks a redirect: the next four bytes give another id and the
        // loop starts over, so the cache stores the string under that final id.
        length = reader.ReadInt32() ^ offset ^ unchecked((int)0xB63116A4);
        if(length != -2) break;
        byte[] redirect = reader.ReadBytes(4);
        id = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ 1238296924;
      }
      // The top bit marks 8-bit text, the next bit compressed data, and the low 30 bits are the
      // stored byte count.
      bool ascii = (length & int.MinValue) != 0;
      bool compressed = (length & 0x40000000) != 0;
      length &= 0x3FFFFFFF;
      byte[] data = DataDecryptor.Decrypt(key, reader.ReadBytes(length));
      // The mask pass runs when exactly one of "a token exists" and "state is 1607814" holds; each
      // token byte is rotated left by 3, so 0x81 becomes 0x0C.
      if((publicKeyToken != null) != (state == 1607814))
        for(int i = 0; i < length; i++)
        {
          byte mask = publicKeyToken[i & 7];
          mask = (byte)(mask << 3 | mask >> 5);
          data[i] = (byte)(data[i] ^ mask);
        }
      int check = state - 12;
      byte[] plain;
      int plainLength;
      if(!compressed)
      {
        plain = data;
        plainLength = length;
      }
      else
      {
        // The compressed payload starts with its output length, bytes 1, 0, 3, 2 supplying bits
        // 24, 16, 8 and 0.
        plainLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
        plain = new byte[plainLength];
        Decompress(data, 4, plain);
      }
      // Bytes map one to one onto chars only for 8-bit records and the expected state; otherwise
      // the bytes are read as UTF-16.
      if(ascii && check == 1607802)
      {
        char[] chars = new char[plainLength];
        for(int i = 0; i < plainLength; i++)
          chars[i] = (char)plain[i];
        s = new string(chars);
      }
      else
        s = Encoding.Unicode.GetString(plain, 0, plain.Length);
      // Shift binds after the addition: with check 1607802, check & 3 is 2, (127 + 2) << 5 is
      // 4128, giving 1611930 and keeping the real string.
      check += 127 + (check & 3) << 5;
      if(check != 1611930)
        s = (id + length ^ 936568 ^ check & 1293).ToString("X");
      s = string.Intern(s);
      cache.Add(id, s);
      // At 327 entries the reader and keys are released; a later miss reopens the resource.
      if(cache.Count == 327)
      {
        reader.Close();
        reader = null;
        publicKeyToken = null;
        sharedKey = null;
      }
      return s;
    }
    finally
    {
      Monitor.Exit(cache);
    }
  }
  /// <summary>Decompress an LZ-compressed byte-array.</summary>
  /// <param name="src">The original array.</param>
  /// <param name="s">src's offset.</param>
  /// <param name="dst">The output array.</param>
  /// <remarks>dst.Length determines how many bytes to decompress, regardless of src.Length.</remarks>
  /// <returns>Zero on success.</returns>
  static int Decompress(byte[] src, int s, byte[] dst)
  {
    int d = 0;
    int flag = 0, mask = 128;
    int dstEnd = dst.Length;
    while (d < dstEnd)
    {
      // mask starts at 128, so the first shift reaches 256 and loads a flag byte; each flag byte
      // then governs the next eight items.
      if ((mask <<= 1) == 256)
      {
        mask = 1;
        flag = src[s++];
      }
      if ((flag & mask) == 0) dst[d++] = src[s++];
      else
      {
        // A set flag bit means copy (first byte >> 2) + 3 bytes, 3 to 66, from a distance in the
        // low 10 bits; overlapping copies repeat recent output.
        int len = (src[s] >> 2) + 3;
        int distance = (src[s] << 8 | src[s + 1]) & 1023;
        s += 2;
        int v = d - distance;
        if (v < 0) return -1;
        while ((--len) >= 0 && d < dstEnd)
        {
          dst[d++] = dst[v++];
        }
      }
    }
    return 0;
  }
}

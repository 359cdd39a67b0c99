/// <summary>
/// Decrypts data in place and returns the same array: each byte is XORed with key[1], the previous
/// encrypted byte plus 3, and one byte of a linear congruential stream seeded from key[0], key[2]
/// and the length, with one step yielding two bytes.
/// </summary>
static class DataDecryptor
{
  public static byte[] Decrypt(byte[] key, byte[] data)
  {
    byte mask = key[1];
    int length = data.Length;
    byte previous = (byte)(length + 11 ^ mask + 7);
    uint seed = (uint)(key[0] | ((uint)key[2] << 8)) + ((uint)previous << 3);
    ushort random = 0;
    for(int index = 0; index < length; index++)
    {
      if((index & 1) == 0)
      {
        seed = seed * 214013u + 2531011u;
        random = (ushort)(seed >> 16);
      }
      byte low = (byte)random;
      random >>= 8;
      byte current = data[index];
      data[index] = (byte)(current ^ mask ^ previous + 3 ^ low);
      previous = current;
    }
    return data;
  }
}

using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace NordeVan
{
    /// <summary>
    /// The login protocol's Blowfish: ECB on each full 8-byte block, in place. The protocol reads
    /// each 32-bit half of a block little-endian, while BouncyCastle's engine reads big-endian, so
    /// each 4 bytes are reversed on the way in and out.
    /// </summary>
    internal static class Blowfish
    {
        internal class Key
        {
            public readonly KeyParameter Parameter;

            public Key(byte[] key)
            {
                Parameter = new KeyParameter(key);
            }
        }

        public static void Apply(Key key, byte[] data, int offset, int length, bool encrypt)
        {
            BlowfishEngine engine = new BlowfishEngine();
            engine.Init(encrypt, key.Parameter);
            for (int i = offset; i + 8 <= offset + length; i += 8)
            {
                Array.Reverse(data, i, 4);
                Array.Reverse(data, i + 4, 4);
                engine.ProcessBlock(data, i, data, i);
                Array.Reverse(data, i, 4);
                Array.Reverse(data, i + 4, 4);
            }
        }
    }
}

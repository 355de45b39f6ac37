// Stand-in for the program's key pieces (see README), which are not in this source. Each key set
// is made at start from random bytes, mangled by KeyMangler.MangleKey into the pieces that
// KeyDemangler.DemangleKey reads back: no authorisation code made outside this process matches.
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Xsa.SystemConfig
{
    internal static class MangledKeyConstants
    {
        private const int KeyLength = 32;

        internal static readonly int[] Key1_HI, Key1_IF, Key1_IR;
        internal static readonly byte[] Key1_BF, Key1_BR;
        internal static readonly int[] Key4_HI, Key4_IF, Key4_IR;
        internal static readonly byte[] Key4_BF, Key4_BR;
        internal static readonly int[] Key5_IR;
        internal static readonly byte[] Key5_BR;
        internal static readonly int[] Key6_HI, Key6_IF, Key6_IR;
        internal static readonly byte[] Key6_BF, Key6_BR;

        static MangledKeyConstants()
        {
            int[] unusedInts;
            byte[] unusedBytes;
            MakeKey(out Key1_HI, out Key1_IF, out Key1_BR, out Key1_BF, out Key1_IR);
            MakeKey(out Key4_HI, out Key4_IF, out Key4_BR, out Key4_BF, out Key4_IR);
            MakeKey(out unusedInts, out unusedInts, out Key5_BR, out unusedBytes, out Key5_IR);
            MakeKey(out Key6_HI, out Key6_IF, out Key6_BR, out Key6_BF, out Key6_IR);
        }

        /// <summary>A new random key, as the pieces in MangleKey's order.</summary>
        private static void MakeKey(out int[] header, out int[] intForward, out byte[] byteReverse,
                                    out byte[] byteForward, out int[] intReverse)
        {
            byte[] key = new byte[KeyLength];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            List<object> pieces = KeyMangler.MangleKey(key);
            header = (int[])pieces[0];
            intForward = (int[])pieces[1];
            byteReverse = (byte[])pieces[2];
            byteForward = (byte[])pieces[3];
            intReverse = (int[])pieces[4];
        }
    }
}

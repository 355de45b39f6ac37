/*
 * Hides key material by XOR. MangleKey spreads a key over four mask arrays three times its length,
 * made from a fixed-seed Random, and places each key byte, XORed with the mask, in every third
 * slot, cycling through four pieces. MangleBytes and MangleIntegers apply a 32-bit mask; each is
 * its own inverse.
 */
using System;
using System.Collections.Generic;

namespace Xsa.SystemConfig
{
    internal static class KeyMangler
    {
        /// <summary>
        /// Unseeded and shared; AuthenticationService draws its per-process _keyMask from it.
        /// </summary>
        static System.Random m_genericRandomSequence = new Random();
        internal static Random GenericRandomSequence
        {
            get { return m_genericRandomSequence; }
        }

        /// <summary>
        /// The fixed seed is recorded in the header piece so DemangleKey can regenerate the same
        /// masks.
        /// </summary>
        const int randomSeed = 1092387456;
        const int expansionMultiplier = 3;

        /// <summary>
        /// An empty key gives empty mask arrays and the header 0, 3, seed.
        /// </summary>
        internal static List<object> MangleKey(byte[] key)
        {
            List<object> res = new List<object>();
            int expandedSize = key.Length * expansionMultiplier;
            Random randomSeq = new Random(randomSeed);

            int[] intForwardPiece;
            byte[] byteForwardPiece;
            int[] intReversePiece;
            byte[] byteReversePiece;
            KeyDemangler.GenerateBasePieces(expandedSize, randomSeq, out intForwardPiece, out byteForwardPiece, out intReversePiece, out byteReversePiece);

            int modState = 0;
            int fwdIndex = 0;
            int revIndex = expandedSize - 1;
            for (int i = 0; i < key.Length; i++)
            {
                switch (modState)
                {
                    case 0:
                        intForwardPiece[fwdIndex] = PutByteInInt(key, i, intForwardPiece[fwdIndex]);
                        break;
                    case 1:
                        byteForwardPiece[fwdIndex] = PutByteInByte(key[i], byteForwardPiece[fwdIndex]);
                        break;
                    case 2:
                        intReversePiece[revIndex] = PutByteInInt(key, i, intReversePiece[revIndex]);
                        break;
                    case 3:
                        byteReversePiece[revIndex] = PutByteInByte(key[i], byteReversePiece[revIndex]);
                        break;
                }

                fwdIndex += expansionMultiplier;
                revIndex -= expansionMultiplier;

                modState++;
                if (modState > 3) modState = 0;
            }


            // This list order is the order DemangleKey reads by index.
            res.Add(new int[] { key.Length, expansionMultiplier, randomSeed });
            res.Add(intForwardPiece);
            res.Add(byteReversePiece);
            res.Add(byteForwardPiece);
            res.Add(intReversePiece);
            return res;
        }

        private static byte PutByteInByte(byte key, byte mask)
        {
            return (byte)(key ^ mask);
        }

        /// <summary>
        /// Example: key byte 0xAB at i = 26 shifts by 2 to 0x2AC before the XOR; mod 24 keeps the
        /// shift at most 23, so the byte fits in 32 bits.
        /// </summary>
        private static int PutByteInInt(byte[] key, int i, int mask)
        {
            int shiftCount = i % 24;
            int tmp = (int)key[i] << shiftCount;
            return tmp ^ mask;
        }
        /// <summary>
        /// Splits the mask into bytes, low byte first, and cycles them over the input; mask
        /// 0x11223344 XORs with 44 33 22 11 repeating. The long literal keeps the top byte in
        /// 0..255 for negative masks.
        /// </summary>
        internal static byte[] MangleBytes(byte[] bytes, int mask)
        {
            byte[] maskBytes = new byte[4];
            maskBytes[0] = (byte)(mask & 0xFF);
            maskBytes[1] = (byte)((mask & 0xFF00) >> 8);
            maskBytes[2] = (byte)((mask & 0xFF0000) >> 16);
            maskBytes[3] = (byte)((mask & (0xFF000000L)) >> 24);
            int mIdx = 0;
            byte[] ret = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                ret[i] = (byte)(bytes[i] ^ maskBytes[mIdx++]);
                if (mIdx > 3) mIdx = 0;
            }
            return ret;
        }
        /// <summary>
        /// XORs every element with the same mask; an empty array gives an empty result.
        /// </summary>
        internal static int[] MangleIntegers(int[] ints, int mask)
        {
            int[] ret = new int[ints.Length];
            for (int i = 0; i < ints.Length; i++)
            {
                ret[i] = ints[i] ^ mask;
            }
            return ret;
        }
        

    }
}

/*
 * Reverses KeyMangler.MangleKey. From the header piece it takes the key size, the expansion factor
 * and the seed, regenerates the same pseudorandom mask arrays, and XORs them out of every
 * expansion-factor-th element of the four data pieces to recover each key byte.
 */
using System;
using System.Collections.Generic;

namespace Xsa.SystemConfig
{
    internal static class KeyDemangler
    {
        
        /// <summary>
        /// Any exception, such as a piece of the wrong type or an array that is too short, is
        /// swallowed. The result is then the 4-byte zero array if the failure came before the size
        /// was read, otherwise a size-length array filled up to the failing index.
        /// </summary>
        internal static byte[] DemangleKey(List<object> mangledPieces)
        {
            byte[] res = new byte[4]; // note: i dont actually use this, I just need to be able to return something if any exceptions occur
            try
            {
                int[] key_size_array = mangledPieces[0] as int[];
                int size = key_size_array[0];
                int expansionFactor = key_size_array[1];
                res = new byte[size];
                int expandedSize = size * expansionFactor;
                // A new Random with the stored seed reproduces MangleKey's masks only because
                // GenerateBasePieces draws them in the same order.
                Random randomSeq = new Random(key_size_array[2]);

                int[] forwardInt = mangledPieces[1] as int[];
                byte[] forwardByte = mangledPieces[3] as byte[];
                int[] reverseInt = mangledPieces[4] as int[];
                byte[] reverseByte = mangledPieces[2] as byte[];

                int[] intForwardPiece;
                byte[] byteForwardPiece;
                int[] intReversePiece;
                byte[] byteReversePiece;
                GenerateBasePieces(expandedSize, randomSeq, out intForwardPiece, out byteForwardPiece, out intReversePiece, out byteReversePiece);

                int modState = 0;
                int fwdIndex = 0;
                int revIndex = expandedSize - 1;
                // Example with size 8 and factor 3: expandedSize is 24, and bytes 0 to 7 come from
                // forward int 0, forward byte 3, reverse int 17, reverse byte 14, forward int 12,
                // forward byte 15, reverse int 5 and reverse byte 2. Both indexes move on every
                // byte, whatever piece is read.
                for (int i = 0; i < size; i++)
                {
                    switch (modState)
                    {
                        case 0:
                            res[i] = PullByteFromInt(forwardInt[fwdIndex], i, intForwardPiece[fwdIndex]);
                            break;
                        case 1:
                            res[i] = PullByteFromByte(forwardByte[fwdIndex], byteForwardPiece[fwdIndex]);
                            break;
                        case 2:
                            res[i] = PullByteFromInt(reverseInt[revIndex], i, intReversePiece[revIndex]);
                            break;
                        case 3:
                            res[i] = PullByteFromByte(reverseByte[revIndex], byteReversePiece[revIndex]);
                            break;
                    }

                    fwdIndex += expansionFactor;
                    revIndex -= expansionFactor;

                    modState++;
                    if (modState > 3) modState = 0;
                }
            }
            catch { }
            return res;
        }
        /// <summary>
        /// Draws one forward and one reverse int per index, interleaved, then the forward bytes,
        /// then the reverse bytes; a change to this order stops existing mangled keys from
        /// decoding.
        /// </summary>
        internal static void GenerateBasePieces(int expandedSize, Random randomSeq, out int[] intForwardPiece, out byte[] byteForwardPiece, 
            out int[] intReversePiece, out byte[] byteReversePiece)
        {
            intForwardPiece = new int[expandedSize];
            byteForwardPiece = new byte[expandedSize];
            intReversePiece = new int[expandedSize];
            byteReversePiece = new byte[expandedSize];
            for (int i = 0; i < expandedSize; i++)
            {
                intForwardPiece[i] = randomSeq.Next();
                intReversePiece[i] = randomSeq.Next();
            }
            randomSeq.NextBytes(byteForwardPiece);
            randomSeq.NextBytes(byteReversePiece);
        }
        private static byte PullByteFromByte(byte value, byte mask)
        {
            return (byte)(value ^ mask);
        }

        /// <summary>
        /// Unmasks, then shifts right by i mod 24 to undo PutByteInInt; for i = 5 the byte sat in
        /// bits 5 to 12. The cast keeps only the low 8 bits, so sign bits from the shift do not
        /// matter.
        /// </summary>
        private static byte PullByteFromInt(int value, int i, int mask)
        {
            int shiftCount = i % 24;
            int tmp = value ^ mask;
            int newInt = tmp >> shiftCount;
            return (byte)newInt;
        }
        }
}

/*
 * Turns a list of option code strings into a versioned byte block for module storage, and turns
 * such a block back into the list. Encode writes a two-byte version header, then asks the encoder
 * that CreateStorageEncoder picks for that version to produce the payload. Decode reads the
 * header, strips it, and passes the rest to the matching encoder. The Version1 encoder joins the
 * codes, encrypts them through the supplied ModularSASecurity, adds a timestamp and a length in
 * front, and pads with random bytes. Decoding reverses those steps and returns an empty array when
 * the data is too short or cannot be parsed.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;
using Xsa.SystemConfig;

#endregion

namespace Agilent.SA.LicenseHandler
{
    internal sealed partial class ModularSAModuleLicenseManager
    {
        internal abstract class StorageEncoderBase
        {
            /// <summary>
            /// Default version used by Encode when the caller gives none.
            /// </summary>
            internal const StorageVersionEnum CurrentVersion = StorageVersionEnum.Version1;

            private StorageVersionEnum _version;

            internal StorageEncoderBase(StorageVersionEnum version)
            {
                _version = version;
            }

            /// <summary>
            /// Output layout: bytes 0–1 hold the version as a short in BitConverter's machine byte
            /// order, followed by the encoder's payload. For Version1 the header value is 1 and at
            /// least 300 payload bytes follow, so the block is at least 302 bytes long.
            /// </summary>
            internal static Byte[] Encode(ModularSASecurity moduleSecurity, string[] optionCodes, StorageVersionEnum version = CurrentVersion)
            {
                var encoder = CreateStorageEncoder(version);

                var memory = new List<byte>();

                // The header records the version of the encoder actually created, not the
                // argument. A requested version that fell back to Version1 is therefore labelled 1
                // and decodes with the same encoder.
                memory.AddRange(BitConverter.GetBytes((short) encoder.Version));

                memory.AddRange(encoder.EncodeData(moduleSecurity, optionCodes));

                return memory.ToArray();
            }

            internal static string[] Decode(ModularSASecurity moduleSecurity, Byte[] optionData)
            {
                // Two bytes or fewer can hold at most the header, so there is no payload to
                // decode.
                if (optionData == null || optionData.Length <= 2) return new string[0];

                // setting default helps maintain decode of version 1 storage format when real versions become available
                var version = StorageVersionEnum.Version1;

                // The short is widened to int so that Enum.IsDefined can test it against the
                // enum's int values. A header of 0 (Invalid) is defined and is passed on;
                // CreateStorageEncoder then maps it to Version1.
                int valFromData = BitConverter.ToInt16(optionData, 0);

                if (Enum.IsDefined(typeof(StorageVersionEnum), valFromData))
                {
                    version = (StorageVersionEnum) valFromData;
                }
                else
                {
                    // An unknown header value is reported but does not stop decoding; the Version1
                    // default set above is used instead.
                    ModularSAReporting.ReportException("Failed to get encoding version for " + valFromData, new ArgumentOutOfRangeException());
                }

                // The payload is copied without the two header bytes, so each encoder's DecodeData
                // sees offset 0 as the start of its own data.
                var data = new byte[optionData.Length - 2];

                Array.Copy(optionData, 2, data, 0, optionData.Length - 2);

                return CreateStorageEncoder(version).DecodeData(moduleSecurity, data);
            }

            /// <summary>
            /// Maps a version to its encoder. Invalid and unrecognised values leave the switch and
            /// reach the final call with Version1, which returns directly, so with the current enum
            /// every input yields a StorageEncoderVersion1.
            /// </summary>
            private static StorageEncoderBase CreateStorageEncoder(StorageVersionEnum version)
            {
                switch (version)
                {
                    case StorageVersionEnum.Invalid:
                        break;
                    case StorageVersionEnum.Version1:
                        return new StorageEncoderVersion1();

                    default:
                        var msg = "Unknown version. Please update code with version " + version.ToString();

                        // Unknown values are only logged as a debug message, not raised as an
                        // exception.
                        ModularSAReporting.DebugReportMessage(msg);
                        break;
                }

                // doesn't change anything until it is particularly invalid
                return CreateStorageEncoder(StorageVersionEnum.Version1);
            }

            #region Base class overrides

            internal StorageVersionEnum Version
            {
                get
                {
                    return this._version;
                }
            }

            public override string ToString()
            {
                return _version.ToString();
            }
            #endregion

            #region Abstract implementations

            /// <summary>
            /// Produces only the payload; Encode adds the version header in front.
            /// </summary>
            internal abstract byte[] EncodeData(ModularSASecurity moduleSecurity, string[] optionCodes);

            /// <summary>
            /// Receives the payload with the version header already removed.
            /// </summary>
            internal abstract string[] DecodeData(ModularSASecurity moduleSecurity, byte[] optionsData);

            #endregion
        }

        /// <summary>
        /// Invalid is 0 and Version1 is 1; these numbers are what the two-byte header stores.
        /// </summary>
        internal enum StorageVersionEnum
        {
            Invalid,
            Version1
        }

        /// <summary>
        ///     __ Option Keys by whatever method the (trx) module uses. In the past it was an
        ///     SSL Key Set. In the future it may be an Auth Core Key Set. __
        ///     Codes are hard coded 3-7 ASCII - Alpha and Alpha + Numeric
        ///     Each is prefixed by the Model Number.
        ///     Examples
        ///     “M9420A-BAX”
        ///     and additionally
        ///     __ • Time of Code Injection int64 (seconds since midnight Jan 1 1970) needed by LA.
        ///     __ • A predefined number of uninitialized bytes to hold 8 option keys plus potential
        ///     additional space.
        ///     Idea is that this information will be appended to the storage area on demand, after
        ///     the initial setup at factory.
        /// </summary>
        private class StorageEncoderVersion1 : StorageEncoderBase
        {
            /// <summary>
            /// Reference point for the stored timestamp: the payload holds the seconds elapsed
            /// since this date as a double.
            /// </summary>
            private static readonly DateTime BaseStorageDate = new DateTime(2014, 1, 1);

            /// <summary>
            /// The payload is padded until it holds at least this many bytes. Padding adds 4 bytes
            /// at a time, so the final length can exceed 300 by up to 3.
            /// </summary>
            private const int MinStorageLength = 300;

            private const string OptionSeparator = "|";

            internal StorageEncoderVersion1() : base(StorageVersionEnum.Version1)
            {
            }

            /// <summary>
            /// Payload layout: 8-byte double of seconds since BaseStorageDate, 4-byte int N, N
            /// encrypted bytes, then random padding. Example: codes {"BAX","B1X"} become "BAX|B1X";
            /// if that encrypts to 16 bytes, 8 + 4 + 16 = 28 bytes, and 68 random ints (272 bytes)
            /// bring the payload to 300.
            /// </summary>
            internal override byte[] EncodeData(ModularSASecurity moduleSecurity, string[] optionCodes)
            {
                var bldr = new StringBuilder();

                foreach (var code in optionCodes)
                {
                    // The separator goes only between codes, so the joined string has no leading
                    // or trailing "|".
                    if (bldr.Length > 0) bldr.Append(OptionSeparator);

                    bldr.Append(code);
                }

                var originalinfo = bldr.ToString();

                // An empty list, or codes that are all empty, skips encryption and stores a length
                // of 0.
                var encryptedresult = string.IsNullOrEmpty(originalinfo) ? new byte[0] : moduleSecurity.EncryptStringToBytes(originalinfo);

                var memory = new List<byte>();

                // Local time is used; the double takes 8 bytes, and DecodeData reads it at offset
                // 0.
                memory.AddRange(BitConverter.GetBytes((DateTime.Now - BaseStorageDate).TotalSeconds));

                // The int length takes 4 bytes at offset 8. DecodeData uses it to know how many
                // bytes after offset 12 are ciphertext, and everything past that is ignored.
                memory.AddRange(BitConverter.GetBytes(encryptedresult.Length));

                if (encryptedresult.Length != 0) memory.AddRange(encryptedresult);

                // pad random numbers to the storage space, not storage (these remain uninitialized)
                while (memory.Count < MinStorageLength)
                {
                    // Each pass adds one random int of 4 bytes. If 12 + N is already 300 or more,
                    // no padding is added.
                    memory.AddRange(BitConverter.GetBytes(KeyMangler.GenericRandomSequence.Next()));
                }

                if (ModularSAReporting.DebugSwitch.TraceVerbose)
                    ModularSAReporting.DebugReportMessage($"Encoded option data, '{originalinfo}' into {encryptedresult.Length} bytes");

                return memory.ToArray();
            }

            /// <summary>
            /// Reads the double at offset 0, the int length at offset 8 and the ciphertext from
            /// offset 12. Any exception in these steps is reported and yields an empty array.
            /// Examples are data shorter than 12 bytes, a length running past the end of the array,
            /// or a failed decryption.
            /// </summary>
            internal override string[] DecodeData(ModularSASecurity moduleSecurity, byte[] optionsData)
            {
                var retvalue = new string[0];

                var decodedInfo = string.Empty;

                var encodedData = new byte[0];

                var baseDate = DateTime.MinValue;

                try
                {
                    // skip info we do not use!;

                    var index = 0;

                    var secondsSinceBaseStorageDate = BitConverter.ToDouble(optionsData, index);

                    index += 8;

                    // The stored time is turned back into a date only for the trace message below.
                    baseDate = BaseStorageDate.AddSeconds(secondsSinceBaseStorageDate);

                    var maxStorage = BitConverter.ToInt32(optionsData, index);

                    index += 4;

                    // A length of 0 or less means no codes were stored, and the result stays an
                    // empty array.
                    if (maxStorage > 0)
                    {
                        encodedData = new byte[maxStorage];

                        Array.Copy(optionsData, index, encodedData, 0, maxStorage);

                        decodedInfo = moduleSecurity.DecryptStringFromBytes(encodedData);

                        if (!string.IsNullOrEmpty(decodedInfo))
                        {
                            // Empty segments are dropped, so "BAX||B1X" yields two codes.
                            retvalue = decodedInfo.Split(OptionSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                }
                catch (Exception e)
                {
                    ModularSAReporting.ReportException("Failed to decode data", e);

                    return new string[0];
                }

                if (ModularSAReporting.DebugSwitch.TraceVerbose)
                    ModularSAReporting.DebugReportMessage($"Decoded option data, {encodedData.Length} bytes from {baseDate.ToShortDateString()} {baseDate.ToShortTimeString()} results in '{decodedInfo}'");

                return retvalue;
            }
        }
    }
}

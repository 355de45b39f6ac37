/*
 * Records one issued challenge code with its issue time and treats it as expired 15 minutes later.
 * Codes come from a cryptographic random generator and always lie in 1..2147483646. A static
 * registry also holds two masked key pieces per name, each with its own mask, which
 * AuthenticationService.AddValidator reads through the static getters. ParseCode turns reply text
 * into a number, mapping bad input to 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Xsa.SystemConfig
{
    /// <summary>
    /// Class to hold a challenge code and its expiration time
    /// </summary>
    internal sealed class ChallengeCodeEntry
    {
        #region Private Data
        /// <summary>
        /// Compared with TotalMinutes using strict greater-than, so a code is still valid at
        /// exactly 15 minutes.
        /// </summary>
        private const double ExpirationPeriod = 15.0; // minutes
        /// <summary>
        /// One generator shared by all entries.
        /// </summary>
        private static readonly RandomNumberGenerator _codeRandom = RandomNumberGenerator.Create();
        private string _name;
        private uint _code;
        private DateTime _lastGenerateTime;
        #endregion

        #region Mangled Keys And Associated Operations

        #region Private Data

        /// <summary>
        /// Static registry; like the pieces in AuthenticationService, the first registration for a
        /// name wins.
        /// </summary>
        private static Dictionary<string, MangledKeyPieces> m_keys = new Dictionary<string, MangledKeyPieces>();

        internal class MangledKeyPieces
        {
            internal string Name
            {
                get;
                private set;
            }

            internal int KeyMask
            {
                get;
                private set;
            }

            internal int[] KeyHI
            {
                get;
                private set;
            }

            internal byte[] KeyBF
            {
                get;
                private set;
            }

            /// <summary>
            /// Each piece set is XORed with its own keyMask, which is stored too so the pieces can
            /// be unmasked later.
            /// </summary>
            public MangledKeyPieces(string name, int keyMask, int[] key_hi, byte[] key_bf)
            {
                Name = name;

                KeyBF = KeyMangler.MangleBytes(key_bf, keyMask);
                KeyHI = KeyMangler.MangleIntegers(key_hi, keyMask);
                KeyMask = keyMask;
            }
        }
        #endregion

        internal static void AddKey(string name, int keyMask, int[] key_hi, byte[] key_bf)
        {
            if (!m_keys.ContainsKey(name))
            {
                m_keys.Add(name, new MangledKeyPieces(name, keyMask, key_hi, key_bf));
            }
        }

        /// <summary>
        /// An unknown name gives mask 0 and null arrays; AddValidator checks KeyExists before
        /// calling these.
        /// </summary>
        internal static int GetKeyMask(string name)
        {
            return IsValidKey(name) ? m_keys[name].KeyMask : 0;
        }

        internal static int[] GetKeyHI(string name)
        {
            return IsValidKey(name) ? m_keys[name].KeyHI : null;
        }

        internal static byte[] GetKeyBF(string name)
        {
            return IsValidKey(name) ? m_keys[name].KeyBF : null;
        }

        internal static bool KeyExists(string name)
        {
            return m_keys.ContainsKey(name);
        }

        private static bool IsValidKey(string name)
        {
            bool ret = m_keys.ContainsKey(name);
            return ret;
        }

        internal static string[] KeyNames
        {
            get { return m_keys.Keys.ToArray(); }
        }
        #endregion

        /// <summary>
        /// Draws a code at once so ChallengeCode and IsExpired have meaning from construction.
        /// </summary>
        public ChallengeCodeEntry(string name)
        {
            _name = name;

            GenerateChallengeCode();
        }

        /// <summary>
        /// The time is taken before drawing. Clearing the top bit gives 0..2147483647, and the loop
        /// redraws on 0 or 2147483647; for example bytes FF FF FF FF give 0x7FFFFFFF and are drawn
        /// again.
        /// </summary>
        public UInt32 GenerateChallengeCode()
        {
            _lastGenerateTime = DateTime.Now;

            byte[] buffer = new byte[4];
            uint value;
            do
            {
                _codeRandom.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0) & 0x7FFFFFFFu;
            } while (value == 0 || value == (uint)Int32.MaxValue);
            _code = value;

            return _code;
        }

        public UInt32 ChallengeCode
        {
            get { return _code; }
        }

        public bool IsExpired
        {
            get
            {
                TimeSpan diff = DateTime.Now - _lastGenerateTime;
                return diff.TotalMinutes > ExpirationPeriod;
            }
            internal set
            {
                // Setting true backdates the issue time by 16 minutes, Round(15) plus one, so the
                // code reads as expired; setting false, or true on an already expired code,
                // changes nothing.
                if (value && !IsExpired) _lastGenerateTime = DateTime.Now.Subtract(new TimeSpan(0, (int)Math.Round(ExpirationPeriod) + 1, 0));
            }
        }

        internal string Name
        {
            get { return _name; }
        }

        internal DateTime ExpirationTime
        {
            get { return _lastGenerateTime.AddMinutes(ExpirationPeriod); }
        }

        /// <summary>
        /// Parses decimal text into a uint; null, whitespace, "abc" or "-1" all give 0 and write a
        /// trace line.
        /// </summary>
        public static UInt32 ParseCode(string codeText)
        {
            if (String.IsNullOrWhiteSpace(codeText))
            {
                Trace.WriteLine("ParseCode() Cannot parse a null/empty string", typeof(ChallengeCodeEntry).Name);
                return 0;
            }
            UInt32 cd = 0u;
            if (!UInt32.TryParse(codeText, out cd))
            {
                Trace.WriteLine(String.Format("ParseCode() Failed to parse '{0}' as a uing", codeText), typeof(ChallengeCodeEntry).Name);
                return 0;
            }
            return cd;
        }

        public override string ToString()
        {
            // Gives, for example, "Proc: 12345 Expired".
            return String.Format("{0}: {1}{2}", _name, _code, IsExpired ? " Expired" : "");
        }
    }
}

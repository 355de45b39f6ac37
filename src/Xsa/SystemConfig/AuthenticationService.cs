/*
 * Holds per-name HMAC-SHA1 validators and per-process challenge codes, and issues and checks
 * challenge–response authorization codes. A validator's key arrives in pieces: AddKey stores two
 * pieces under a name, ChallengeCodeEntry.AddKey holds two more, and AddValidator supplies the
 * last, then reassembles the key through KeyDemangler, builds an HMACSHA1 from it and clears the
 * stored key. So for a name, both AddKey calls must come before AddValidator, or no validator is
 * created. GenerateChallengeCode issues a random code per process configuration name, and
 * ValidateAuthorizationCode recomputes the expected reply with GenerateAuthCode and compares. Key
 * pieces held in memory stay XORed with _keyMask, a random value drawn once per process.
 */
#define TRACE 

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;

namespace Xsa.SystemConfig
{
    /// <summary>
    /// Callers must hold a strong-name identity whose public key matches DemandedPublicKey; the
    /// same demand is repeated on the code-issuing and code-checking methods.
    /// </summary>
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = AuthenticationService.DemandedPublicKey)]
    internal sealed class AuthenticationService
    {
        #region Private Data
        /// <summary>
        /// Holds the two pieces AddKey supplies for one name, both XORed with _keyMask, and the
        /// reassembled key while it waits to become a validator.
        /// </summary>
        private class KeyEntry
        {
            string Name;
            internal int[] KeyIF;
            internal byte[] KeyBR;
            /// <summary>
            /// Set by DeMangleKeyPieces, still masked with _keyMask, and reset to null by
            /// InstantiateSHA1 once the HMAC exists.
            /// </summary>
            internal byte[] Key = null;

            public KeyEntry(string name, int[] keyIF, byte[] keyBR)
            {
                Name = name;
                KeyIF = KeyMangler.MangleIntegers(keyIF, _keyMask);
                KeyBR = KeyMangler.MangleBytes(keyBR, _keyMask);
            }

            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Drawn from the shared unseeded Random, so it differs between runs; XORing with it twice
        /// restores a value, which is how every piece in this class is unmasked.
        /// </summary>
        private static int _keyMask = KeyMangler.GenericRandomSequence.Next();
        /// <summary>
        /// Static, so the pieces are shared by every caller; the first AddKey for a name wins.
        /// </summary>
        private static Dictionary<string, KeyEntry> _keys = new Dictionary<string, KeyEntry>();
     
        #endregion

        /// <summary>
        /// Maximum size of the hash code that will be computed by HMACSHA1.
        /// </summary>
        const int HashCodeSize = 20;

        /// <summary>
        /// Public key blob used by every StrongNameIdentityPermission demand in this class.
        /// </summary>
        internal const string DemandedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";        

        
        #region Singleton Instance

        private static AuthenticationService _instance;
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// The single instance of the AuthenticationService class.
        /// </summary>
        public static AuthenticationService Instance
        {
            get
            {
                // The lock keeps two threads on first access from each creating an instance with
                // its own validator table.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new AuthenticationService();
                    }
                    return _instance;
                }
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Main private constructor that all global constructors use.
        /// </summary>
        private AuthenticationService()
        {
        }
        #endregion

        /// <summary>
        /// A repeated name is ignored without error, so earlier pieces cannot be replaced.
        /// </summary>
        internal static void AddKey(string name, int[] keyIF, byte[] keyBR)
        {
            if (!_keys.ContainsKey(name))
            {
                _keys.Add(name, new KeyEntry(name, keyIF, keyBR));
            }
        }
        internal static bool HasKeyEntry(string name)
        {
            return _keys.ContainsKey(name);
        }
        internal static string[] KeyNames
        {
            get { return _keys.Keys.ToArray(); }
        }
        #region Validation
        
        /// <summary>
        /// Table of HMAC validators. The key is the program configuration name.
        /// </summary>
        private Dictionary<string, HMACSHA1> _validatorTable = new Dictionary<string, HMACSHA1>();

        internal bool HasValidator(string name)
        {
            return _validatorTable.ContainsKey(name);
        }

        /// <summary>
        /// Returns without adding anything if the validator already exists or either half of the
        /// key pieces is missing for the name; callers find out only through HasValidator.
        /// </summary>
        internal void AddValidator(string name, int[] keyIR)
        {
            // keyIR is masked at once, so DeMangleKeyPieces receives it in the same masked form as
            // the stored pieces.
            int[] keyIRM = KeyMangler.MangleIntegers(keyIR, _keyMask);
            if (_validatorTable.ContainsKey(name)) return;
            if (!ChallengeCodeEntry.KeyExists(name))
            {
                return;
            }
            // The ChallengeCodeEntry pieces carry their own mask, passed alongside so they can be
            // unmasked separately from the _keyMask pieces.
            DeMangleKeyPieces(name, ChallengeCodeEntry.GetKeyHI(name), ChallengeCodeEntry.GetKeyBF(name), ChallengeCodeEntry.GetKeyMask(name), keyIRM);
            InstantiateSHA1(name);
        }

        internal string[] ValidatorNames
        {
            get { return _validatorTable.Keys.ToArray(); }
        }

        private void InstantiateSHA1(string name)
        {
            // Only proceeds when DeMangleKeyPieces produced a key; the key is unmasked just for
            // the HMACSHA1 constructor, and the masked copy is then dropped.
            if (!_keys.ContainsKey(name) || _keys[name].Key == null) { return; }
            _validatorTable.Add(name, new HMACSHA1(KeyMangler.MangleBytes(_keys[name].Key, _keyMask)));
            _keys[name].Key = null;
        }

        /// <summary>
        /// Builds the five-piece list in the order KeyDemangler.DemangleKey reads it: 0 size,
        /// expansion and seed header, 1 forward ints, 2 reverse bytes, 3 forward bytes, 4 reverse
        /// ints. keyHI and keyBF are unmasked with keyMask, the others with _keyMask.
        /// </summary>
        private void DeMangleKeyPieces(string name, int[] keyHI, byte[] keyBF, int keyMask, int[] keyIR)
        {
            if (!_keys.ContainsKey(name)) { return; }
            List<object> pieces = new List<object>();
            pieces.Add(KeyMangler.MangleIntegers(keyHI, keyMask));
            pieces.Add(KeyMangler.MangleIntegers(_keys[name].KeyIF, _keyMask));
            pieces.Add(KeyMangler.MangleBytes(_keys[name].KeyBR, _keyMask));
            pieces.Add(KeyMangler.MangleBytes(keyBF, keyMask));
            pieces.Add(KeyMangler.MangleIntegers(keyIR, _keyMask));
            // The recovered key is masked again at once, so only a masked copy is stored.
            _keys[name].Key = KeyMangler.MangleBytes(KeyDemangler.DemangleKey(pieces), _keyMask);
        }

        #endregion
        
        #region ChallengeCode
        /// <summary>
        /// Reuses one entry per name; each call draws a new code, replaces the previous one and
        /// restarts its 15-minute window. A new entry draws a code in its constructor and again
        /// here, and only the second is kept.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        public uint GenerateChallengeCode(string procConfigName)
        {
            uint code = 0;
            lock (_stateLock)
            {
                ChallengeCodeEntry cce;
                if (_processChallengeCodes.ContainsKey(procConfigName))
                {
                    cce = _processChallengeCodes[procConfigName];
                }
                else
                {
                    cce = new ChallengeCodeEntry(procConfigName);
                    _processChallengeCodes.Add(procConfigName, cce);
                }
                code = cce.GenerateChallengeCode();
            }

            return code;
        }

        /// <summary>
        /// False for an unknown name or an expired challenge. A match does not clear or renew the
        /// challenge, so the same reply passes until the code is regenerated or expires.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        public bool ValidateAuthorizationCode(string procConfigName, uint authCode, string validatorName)
        {
            ChallengeCodeEntry cce;
            lock (_stateLock)
            {
                // The lock covers only the lookup; the entry is read afterwards.
                if (!_processChallengeCodes.TryGetValue(procConfigName, out cce))
                {
                    return false;
                }
            }
            // Closes the door to informationally inspired hackers
            if (cce.IsExpired)
            {
                return false;
            }
            // Compute the authorization code using the same method as the original
            uint testAuth = GenerateAuthCode(procConfigName, cce.ChallengeCode, validatorName);
            // They should match as the data has not been corrupted. A missing validator makes
            // testAuth 0, so no reply is accepted for it.
            bool ret = HasValidator(validatorName) && authCode == testAuth;
            return ret;
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        internal bool ValidateAuthorizationCode(string procConfigName, string authCode, string validatorName)
        {
           // ParseCode turns null, blank or non-numeric text into 0, which then goes through the
           // same comparison.
           return ValidateAuthorizationCode(procConfigName, ChallengeCodeEntry.ParseCode(authCode), validatorName);
        }

        /// <summary>
        /// Example: machine HOST, configuration Proc, challenge 12345 give the text
        /// "HOST,Proc,0000012345"; the challenge is zero-padded to ten digits, enough for any uint.
        /// The text is hashed as UTF-16, so the reply depends on the machine name. Returns 0 when
        /// the validator is missing.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = DemandedPublicKey)]
        public uint GenerateAuthCode(string procConfigName, uint challenge, string validatorName)
        {
            if (!_validatorTable.ContainsKey(validatorName))
            {
                return 0;
            }
            string machineName = Environment.MachineName;
            string key = String.Format("{0},{1},{2:0000000000}", machineName, procConfigName, challenge);
            // Get the HMACSHA1 hash code and format it.
            byte[] hashCode = _validatorTable[validatorName].ComputeHash(Encoding.Unicode.GetBytes(key));

            uint authCode = 0;
            // Packs the last four of the 20 hash bytes big-endian: byte 16 moves 24 bits, byte 19
            // none, so bytes 12 34 56 78 give 0x12345678.
            for (int i = HashCodeSize - 4; i < HashCodeSize; i++)
            {
                authCode |= (uint)hashCode[i] << ((HashCodeSize - 1 - i) * 8);
            }
            return authCode;
        }

        internal ChallengeCodeEntry[] ChallengeCodeStatus
        {
            get { return _processChallengeCodes.Values.ToArray(); }
        }

        internal bool HasChallengeCode(string procConfigName)
        {
            lock (_stateLock)
            {
                return _processChallengeCodes.ContainsKey(procConfigName);
            }
        }

        /// <summary>
        /// Table of processes indexed with the process configuration name
        /// </summary>
        private SortedDictionary<string, ChallengeCodeEntry> _processChallengeCodes = new SortedDictionary<string, ChallengeCodeEntry>();
        /// <summary>
        /// Guards _processChallengeCodes in the methods that take it.
        /// </summary>
        private object _stateLock = new object();
        #endregion
    }
}

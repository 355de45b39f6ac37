using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Agilent.SA.LicenseCommonInterfaces;
using Agilent.SA.LicenseHandlerInterfaces;
using Xsa.SystemConfig;
using Agilent.SA.Utils;

namespace Agilent.SA.LicenseHandler
{
	/// <summary>
	/// Model a single license that is available through the global license service
	/// </summary>
	internal sealed class ServiceEnabledLicenseInfo : LicenseInfoBase
	{
        /// <summary>Indicates the license will not check out (doesn't consume a "count")</summary>
        public const int UncountedValue = 0;

        /// <summary>File-local constant used when specifying a client PID if explorer/LicenseUI is checking out</summary>
        public const string LocalClient = "<local>";

        /// <summary>"Any client" client name</summary>
        public const string AnyClient = "*";

        /// <summary>Separator between modifier (tag/value) pairs</summary>
        private const string ModifierPairSeparator = "/";

        private static char[] ModifierPairSeparators = ModifierPairSeparator.ToCharArray();

        /// <summary>Separator between tag and value</summary>
        private const string ModifierTagValueSeparator = "=";

        private static readonly char[] ModifierTagValueSeparators = ModifierTagValueSeparator.ToCharArray();

        /// <summary>Identifies the number of instances which can be checked-out</summary>
        private const string ModifierCountTag = "CNT";

        /// <summary>Default expiration period for a running instrument</summary>
        public static readonly TimeSpan DefaultExpirationPeriod = new TimeSpan(48, 0, 0); // 48 hours

        /// <summary> this is an expiration time relative to the valid time that we last saw the machine to be on.</summary>
        private DateTime m_lastValidation;
        
        /// <summary> this is the time of day that we are allowed to expire.</summary>
        private DateTime m_expiration;

        /// <summary>
        /// this is the "side counter" that keeps our expiration time.  We decrement this counter by the time we see has passed.
        /// This keeps the instrument from staying active when the PC clock gets rolled back.
        /// </summary>
        private TimeSpan m_remainingTime;

        private DateTime m_startDate = DateTime.Now;

        /// <summary>License checked out to client(s)</summary>
        private SortedSet<string> _checkedOutToPidList = new SortedSet<string>();

        /// <summary>Lock to handle multi-thread stuff</summary>
        private Object _checkoutState = new Object();

        #region Ctors
        /// <summary>
        /// Create a new license object for the given feature
        /// </summary>
        /// <param name="feature">License name</param>
        public ServiceEnabledLicenseInfo(string feature)
            : this(feature, "1.000", DateTime.Now.Add(DefaultExpirationPeriod), null)
        {}  // end ctor

        /// <summary>A public ctor for clients to use</summary>
        /// <param name="physicalLicenseKey"></param>
        /// <param name="modifiers"></param>
        public ServiceEnabledLicenseInfo(LicenseCommonInterfaces.PhysicalLicenseKey physicalLicenseKey, string modifiers = null)
            : this(physicalLicenseKey.Feature, physicalLicenseKey.VersionText, DateTime.Now.Add(DefaultExpirationPeriod), modifiers)
        { }

        /// <summary>A public ctor for clients to use</summary>
        /// <param name="feature"></param>
        /// <param name="version"></param>
        /// <param name="modifiers"></param>
        public ServiceEnabledLicenseInfo(string feature, string version, string modifiers = null)
            : this(feature, version, DateTime.Now.Add(DefaultExpirationPeriod), modifiers)
        { }

        /// <summary>
        /// Create a new license object with the given expiration
        /// </summary>
        /// <param name="feature">License name</param>
        /// <param name="version">License version</param>
        /// <param name="expiration">Expiration date</param>
        /// <param name="modifiers">License modifiers—right now that only means "count"</param>
        public ServiceEnabledLicenseInfo(string feature, string version, DateTime expiration, string modifiers)
			: base(new PhysicalLicenseKey(feature, version), LicenseSourceEnum.Service)
        {
			// Every constructor path sets up the shared DES provider first, so KeyHI, KeyBF and
			// ExtKeyMask must be assigned before the first instance is created. Once the provider
			// exists, later changes to those keys have no effect.
			CheckForDES();
			m_expiration = expiration;
			m_lastValidation = DateTime.Now;
			// The side counter starts as the full span to the expiration. With the 48-hour default
			// it starts at 48 hours.
			m_remainingTime = expiration - m_lastValidation;
            ParseModifiers(modifiers);
		}  // end ctor

        /// <summary>
        /// Parse the modifiers
        /// </summary>
        /// <param name="modifiers">String of modifier key-value pairs</param>
        private void ParseModifiers(string modifiers)
        {
            // A missing, empty or unparseable modifier string leaves the license uncounted.
            Count = 0;  // set the uncounted default

            if (string.IsNullOrEmpty(modifiers)) return;

            string[] modPairs = modifiers.Split(ModifierPairSeparators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string modPair in modPairs)
            {
                if (!modPair.Contains(ModifierTagValueSeparator)) continue;

                // RemoveEmptyEntries drops the trailing empty piece, so "CNT=5=" as written by
                // ToRegistryFormat splits into two parts and parses as a count of 5. "CNT=3=x"
                // gives three parts and is ignored.
                string[] tagValue = modPair.Split(ModifierTagValueSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (tagValue.Length != 2) continue;

                if (tagValue[0].Equals(ModifierCountTag, StringComparison.InvariantCultureIgnoreCase))
                {
                    int x = 0;
                    if (!int.TryParse(tagValue[1], out x))
                    {
                        continue;
                    }

                    // A negative count becomes zero, which is the uncounted value, not a license
                    // with no instances.
                    if (x < 0) x = 0;
                    // If the tag appears more than once, the last valid one wins.
                    Count = x;

                }
            }

        }

        /// <summary>
        /// Check to see if we have been able to set up the DES stuff (do it now if at all possible)
        /// </summary>
        private static void CheckForDES()
        {
            lock (m_desLock)
            {
                if (m_des == null)
                {
                    Agilent.SA.Utils.AssertUtil.DebugAssert("Key setup was not done correctly", m_keyBF != null && m_keyHI != null);

                    // create a list of our mangled keys in the order they will be passed in to the demangler
                    List<object> mangledKeys = new List<object>();

                    mangledKeys.Add(KeyMangler.MangleIntegers(m_keyHI, m_extKeyMask));
                    mangledKeys.Add(KeyMangler.MangleIntegers(m_keyIF, m_keyMask));
                    mangledKeys.Add(KeyMangler.MangleBytes(m_keyBR, m_keyMask));
                    mangledKeys.Add(KeyMangler.MangleBytes(m_keyBF, m_extKeyMask));

                    // This one always remains as it was in the demangle key it came from
                    mangledKeys.Add(MangledKeyConstants.Key1_IR);

                    byte[] key = KeyDemangler.DemangleKey(mangledKeys);

                    m_des = new DESCryptoServiceProvider();
                    // DES uses a 64-bit key, so this buffer is 8 bytes long. A longer demangled
                    // key is cut to 8 bytes. A shorter one is padded with each position's index,
                    // so a 5-byte key gets 5, 6, 7 in the last three slots.
                    byte[] keyToBeUsed = new byte[m_des.KeySize / 8];
                    for (int i = 0; i < keyToBeUsed.Length; i++)
                    {
                        if (i < key.Length)
                            keyToBeUsed[i] = key[i];
                        else
                            keyToBeUsed[i] = (byte)i;
                    }
                    m_des.Key = keyToBeUsed;
                    // The same static provider serves both encryption and decryption, so stored
                    // strings only decrypt with this key and IV.
                    m_des.IV = keyToBeUsed;
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// return true if this license is considered valid at this point.
        /// </summary>
        public bool IsValid
		{
			get
			{
				// Only the expiration timestamp is checked here. The side counter affects validity
				// only through CheckForJustExpired, which moves m_expiration.
				return (m_expiration > DateTime.Now);
			}
		} // end property - IsValid

        /// <summary>
		/// Get or set the first date/time at which this license is considered invalid.
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				return m_expiration;
			}
			set
			{
				m_expiration = value;
				// Setting the date by hand restarts the side counter from now, so it discards any
				// time already consumed.
				m_lastValidation = DateTime.Now;

				// when setting by hand, the remaining time is recalculated from the new expiration.

				m_remainingTime = m_expiration - m_lastValidation;

				// A remaining time in the past is clamped to zero.
				if (m_remainingTime.TotalHours < 0) m_remainingTime = new TimeSpan(0, 0, 0); // zero hours, zero mins, zero secs

				if (LicenseHandler.DebugSwitch.TraceVerbose)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("{0} - expiration date set to {1} {2}, remaining time: {3}",
									Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
									LicenseHandler.DebugSwitch.DisplayName);
				}
			}
		} // end property - ExpirationDate

        /// <summary>Start date for this license</summary>
        public DateTime StartDate { get { return m_startDate; } }

        /// <summary>Only defined for counted licenses, zero for uncounted ones</summary>
        public int Count { get; private set; }

        /// <summary>Only applies to counted licenses, int.MaxValue for uncounted</summary>
        public int RemainingCount 
        { 
            get 
            {
                // This can go negative if Count is lowered below the number of current checkouts,
                // and then new checkouts are refused. An uncounted license always reports
                // int.MaxValue, so checkouts of it never run out.
                return Count == UncountedValue ? int.MaxValue : Count - _checkedOutToPidList.Count;
            }
        }

        /// <summary>Count, C/O list, etc, for diagnostic purposes</summary>
        public string CheckoutSummary
        { 
            get 
            {
                if (Count == UncountedValue) return string.Empty;

                string str = string.Format("Count={0}, Remaining={1}", Count, RemainingCount);
                if (_checkedOutToPidList.Count > 0)
                {
                    str += string.Format(", C/O List={0}", string.Join("|", _checkedOutToPidList));
                }

                return str;
            }
        }
        #endregion

        /// <summary>
		/// If necessary, switch this object into invalid state.
		/// </summary>
		/// <returns>true of the license has JUST expired with this check</returns>
		public bool CheckForJustExpired()
		{
			DateTime now = DateTime.Now;
            
            // This track lastValidation is how this thing ticks forward over time.
			DateTime lastValidation = m_lastValidation;
			// m_lastValidation is moved to now before any branch, so each call measures elapsed
			// time against the previous call only.
			m_lastValidation = now;

			// The license was already past expiry at the previous check. Once the counter is zero
			// this branch returns false, so it does not report the same expiry again.
			if (m_expiration < lastValidation)
			{
				if (m_remainingTime.TotalHours == 0) return false;

				if (LicenseHandler.DebugSwitch.TraceInfo)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("{0}: expiration noted {1} {2}, remaining time: {3}",
									Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
									LicenseHandler.DebugSwitch.DisplayName);
				}

				// clear the remaining time because we think we're already expired
				m_remainingTime = new TimeSpan(0, 0, 0); // zero hours, zero mins, zero secs
				return true;
			}

			// 
            // if the remaining time timer has run out but we aren't expired yet, we're still not good to go.
			//
			if (m_remainingTime.TotalHours == 0 && m_expiration > now)
			{
				if (LicenseHandler.DebugSwitch.TraceInfo)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("{0}: remaining time ran out, expiration {1} {2}, remaining time: {3}",
									Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
									LicenseHandler.DebugSwitch.DisplayName);
				}
				// An exhausted side counter wins over a future timestamp. Pulling the expiration
				// to now also makes IsValid false.
				m_expiration = now;
				return true;
			}

			// 
			// detect pc calendar rollback correct our timer for it.
			// 
			if (lastValidation > now)
			{
				TimeSpan difference = lastValidation - now;
				// The rollback amount is charged against the counter rather than ignored, so
				// turning the clock back never buys extra time. Example: 10 hours remaining and a
				// 4-hour rollback leaves 6 hours, and the expiration becomes now plus 6 hours.
				m_remainingTime -= difference;

				if (m_remainingTime.TotalHours < 0)
				{
					m_remainingTime = new TimeSpan(0, 0, 0); // zero hours, zero mins, zero secs
				}

				// base our next expiration on the new last validation time.
				m_expiration = m_lastValidation.Add(m_remainingTime);

				if (LicenseHandler.DebugSwitch.TraceWarning)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("{0}: clock roll-back detected, new expiration {1} {2}, remaining time: {3}",
									Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
									LicenseHandler.DebugSwitch.DisplayName);
				}

				//
				// if there was a substantial system time jump, we need to expire the instr immediately.
				//
				return m_expiration < now;
			}

			// expiration timestamp is exceeded
			if (m_expiration < now)
			{
				// clear the remaining time because expiration has been met.
				if (m_remainingTime.TotalHours > 0) m_remainingTime = new TimeSpan(0, 0, 0); // zero hours, zero mins, zero secs

				if (LicenseHandler.DebugSwitch.TraceInfo)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("{0}: expiration noted {1} {2}, remaining time: {3}",
									Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
									LicenseHandler.DebugSwitch.DisplayName);
				}
				return true;
			}

			//
			// adjust our remaining time every time we validate.
			//
			TimeSpan difference2 = now - lastValidation;
			// In the normal case the counter shrinks by the real time since the last check. It is
			// checked against zero below before it can go negative.
			m_remainingTime -= difference2;

			if (m_remainingTime.TotalHours < 0)
			{
				m_remainingTime = new TimeSpan(0, 0, 0); // zero hours, zero mins, zero secs

				if (LicenseHandler.DebugSwitch.TraceInfo)
				{
					System.Diagnostics.Trace.WriteLine(string.Format("{0}: remaining time ran out, expiration {1} {2}, remaining time: {3}",
									Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
									LicenseHandler.DebugSwitch.DisplayName);
				}

				m_expiration = now;
				return true;
			}

			if (LicenseHandler.DebugSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine(string.Format("{0}: adjusting remaining time, expiration {1} {2}, remaining time: {3}",
								Key, m_expiration.ToShortDateString(), m_expiration.ToShortTimeString(), m_remainingTime),
								LicenseHandler.DebugSwitch.DisplayName);
			}
			
			// false means still valid, or already reported as expired on an earlier call.
			return false;
		} // end function - CheckForJustExpired

		#region previous instrument persistence:

        /// <summary>Character for separating fields</summary>
        private const char FieldSeparator = '|';
        private static readonly char[] FieldSeparators = { FieldSeparator };

        /// <summary>
        /// Create an encrypted string of this license to be saved in the instrument's registry.
        /// </summary>
        /// <returns>The encrypted registry string</returns>
        internal string ToRegistryFormat()
		{
            // build the license string from scratch

            StringBuilder sb = new StringBuilder();
			sb.Append(Feature); sb.Append(FieldSeparator);
			sb.Append(Version); sb.Append(FieldSeparator);
			sb.Append(DateTimeToRegFormat(m_startDate)); sb.Append(FieldSeparator);
			sb.Append(DateTimeToRegFormat(m_expiration)); sb.Append(FieldSeparator);
			sb.Append(TimeSpanToRegFormat(m_remainingTime)); sb.Append(FieldSeparator);
			// Fields must stay in this order because ParseRegistryFormat reads them by position.
			sb.Append(DateTimeToRegFormat(m_lastValidation));

            // For licenses that don't specify a count, we don't include the count field
            if (Count != UncountedValue)
            {
                sb.Append(FieldSeparator);
                sb.Append(ModifierCountTag);
                sb.Append(ModifierTagValueSeparator);
                sb.Append(Count.ToString());
                // The trailing "=" is tolerated by ParseModifiers because empty split entries are
                // removed.
                sb.Append(ModifierTagValueSeparator);
            }

	        // return a string that's scrambled up with our DES key encoding.
	        return GetEncryptedData(sb.ToString());
		} // end function - ToRegistryFormat

		/// <summary>
		/// This is the milestone date that we call "zero" in terms of date calculations.</summary>
		private static readonly DateTime BaselineDate = new DateTime(2010, 1, 1);
        
        /// <summary>
        /// Create an object out of a string read from the instrument's registry.
        /// </summary>
        internal static ServiceEnabledLicenseInfo ParseRegistryFormat(string regFormattedEntry)
		{
			// Any field missing from an older, shorter entry keeps these defaults. Dates default
			// to now, and remaining time defaults to zero.
			string feature = null;
			string version = null;
			DateTime startDate = DateTime.Now;
			DateTime expiration = startDate;
			TimeSpan remainingTime = new TimeSpan(0, 0, 0);
			DateTime lastValidation = startDate;
            string modifiers = null;

            // get a string, unscrambled from its DES encoding.
            string[] fields = GetDecryptedData(regFormattedEntry).Split(FieldSeparators);

            // This is backwards compatible in that we consume as many fields as were given
			if (fields.Length >= 1) feature = fields[0];
			if (fields.Length >= 2) version = fields[1];
            if (fields.Length >= 3) startDate = ParseDateTimeFromRegFormat(fields[2], startDate);
			if (fields.Length >= 4) expiration = ParseDateTimeFromRegFormat(fields[3], expiration);
			if (fields.Length >= 5) remainingTime = ParseTimeSpanFromRegFormat(fields[4], remainingTime);
            if (fields.Length >= 6) lastValidation = ParseDateTimeFromRegFormat(fields[5], lastValidation);
            if (fields.Length >= 7) modifiers = fields[6];

            if (string.IsNullOrWhiteSpace(feature) || string.IsNullOrWhiteSpace(version))
            {
                // A blank feature or version returns null. This includes an entry that decrypted
                // to an empty string.
                return null;
            }
            else
            {
                // The constructor recomputes remaining time and last validation from now, so the
                // stored values must be copied in after construction, not before.
                ServiceEnabledLicenseInfo li = new ServiceEnabledLicenseInfo(feature, version, expiration, modifiers);
                li.m_startDate = startDate;
                li.m_remainingTime = remainingTime;
                li.m_lastValidation = lastValidation;
                return li;
            }
		} // end function - ParseRegistryFormat

		/// <summary>
		/// Convert the given datetime to just a couple of bytes that we'll save in the registry
		/// </summary>
		private static string DateTimeToRegFormat(DateTime dateTime)
		{
			// round to the nearest minute - remainder gets lost and is false accuracy anyway
			double totalMinutesSinceBaseline = (dateTime - BaselineDate).TotalMinutes;
			// Stored as whole minutes since BaselineDate. For example, 2010-01-02 00:00 is stored
			// as 1440, and dates before the baseline are stored as negative numbers that parse
			// back the same way.
			int userFriendlyInt = (int)Math.Round(totalMinutesSinceBaseline);
			return userFriendlyInt.ToString();
        }


		/// <summary>
		/// Convert the given timespan to just a couple of bytes that we'll save in the registry
		/// </summary>
		private static string TimeSpanToRegFormat(TimeSpan timespan)
		{
			// round to the nearest minute - remainder gets lost and is false accuracy anyway
			return ((int)Math.Round(timespan.TotalMinutes)).ToString();
		} // end function - TimeSpanToRegFormat

		/// <summary>
		/// Convert a string read from the registry back into the original TimeSpan
		/// </summary>
		/// <param name="regFormattedTimespan">String read from registry</param>
		/// <param name="defaultValue">Value to use if the regFormattedTimespan can not be parsed</param>
		/// <returns>TimeSpan that was compressed into regFormattedTimespan</returns>
		private static TimeSpan ParseTimeSpanFromRegFormat(string regFormattedTimespan, TimeSpan defaultValue)
		{
			int regInt = 0;
			TimeSpan timeSpan =
				int.TryParse(regFormattedTimespan, out regInt) ?
					new TimeSpan(0, regInt, 0) : // hrs/mins/secs
					defaultValue;
			return timeSpan;						
		} // end function - ParseTimeSpanFromRegFormat

		/// <summary>
		/// Convert a string read from the registry back into the original DateTime
		/// </summary>
		/// <param name="regFormattedDate">String read from registry</param>
		/// <param name="defaultValue">Value to use if the regFormattedDate can not be parsed</param>
		/// <returns>DateTime that was compressed into regFormattedDate</returns>
		private static DateTime ParseDateTimeFromRegFormat(string regFormattedDate, DateTime defaultValue)
		{
			int regInt = 0;
			DateTime dateTime =
				int.TryParse(regFormattedDate, out regInt) ?
					BaselineDate.AddMinutes(regInt) :
					defaultValue;
			return dateTime;				
		} // end function - ParseDateTimeFromRegFormat

		/// <summary>Separators placed between the encrypted bytes</summary>
		private static readonly char[] EncryptedByteSeparators = { 'A', 'B', 'C', 'D', 'E', 'F' };

		/// <summary>Lock for the DES setup</summary>
		private static object m_desLock = new object(); // not visible to other modules

		/// <summary>Mask to apply to key prior to mangling</summary>
		private static int m_keyMask = KeyMangler.GenericRandomSequence.Next();

		/// <summary>Keys used for encryption, only odds and ends</summary>
		private static int[] m_keyHI = null;
		/// <summary>
		/// Static initializers run in textual order, so m_keyMask must stay declared above these
		/// lines for them to be masked with its value.
		/// </summary>
		private static int[] m_keyIF = KeyMangler.MangleIntegers(MangledKeyConstants.Key1_IF, m_keyMask);
		private static byte[] m_keyBR = KeyMangler.MangleBytes(MangledKeyConstants.Key1_BR, m_keyMask);
		private static byte[] m_keyBF = null;
		internal static int[] KeyHI { set { m_keyHI = value; } }
		internal static byte[] KeyBF { set { m_keyBF = value; } }

		private static DESCryptoServiceProvider m_des = null;

		/// <summary>Apply global mask to key prior to applying changes for extended key length</summary>
		private static int m_extKeyMask = 0;
		internal static int ExtKeyMask { set { m_extKeyMask = value; } }

		/// <summary>
		/// Creates an obfuscated/encrypted string from the input string value.
		/// The encrypted bytes are written as numbers separated by random letters 'A' through 'F'.
		/// </summary>
		/// <param name="str">The string to encrypt.</param>
		/// <returns>An encrypted string.</returns>
		private static string GetEncryptedData(string str)
		{
			CheckForDES();

			// encrypt string
			ICryptoTransform encryptor = m_des.CreateEncryptor();

			// UTF-16 uses two bytes per character, and DES pads to 8-byte blocks. For example,
			// "a|b" is 6 bytes and encrypts to 8.
			byte[] bytes = Encoding.Unicode.GetBytes(str);
			MemoryStream encryptStream = new MemoryStream();
			CryptoStream encryptCryptoStream =
				new CryptoStream(encryptStream, encryptor, CryptoStreamMode.Write);

			encryptCryptoStream.Write(bytes, 0, bytes.Length);
			encryptCryptoStream.Close();

			byte[] encryptedData = encryptStream.ToArray();
			encryptStream.Close();

			// CryptoStream writes bytes to the MemoryStream.
			// Store the bytes from the MemoryStream in a string and return
			StringBuilder strBld = new StringBuilder();
			for (int i = 0; i < encryptedData.Length; i++)
			{
				// Bytes are written in decimal, which never contains A–F, so any of these letters
				// can separate them. Decryption splits on all six, so which letter is chosen here
				// makes no difference.
				if (i != 0) strBld.Append(GetRandomEncryptedByteSeparater());
				strBld.Append(encryptedData[i]);
			}
			return strBld.ToString();
		} // end - function GetEncryptedData.

		/// <summary>
		/// Takes the output of a DES encrypted stream and returns the original data that was encrypted
		/// </summary>
		/// <param name="dat">The source of the data to be decrypted</param>
		/// <returns>The original source data that was encrypted by the same routine</returns>
		private static string GetDecryptedData(string dat)
		{
			// Blank input returns an empty string, which makes ParseRegistryFormat return null.
			if (string.IsNullOrWhiteSpace(dat)) return string.Empty;

			string[] split = dat.Split(EncryptedByteSeparators);
			if (split.Length == 0) return string.Empty;

			byte[] encryptedBytes = new byte[split.Length];
			for (int i = 0; i < encryptedBytes.Length; i++)
			{
				// A piece that does not parse as a byte stays zero and is only logged. Decryption
				// still goes ahead with that zero in place.
				if (!byte.TryParse(split[i], out encryptedBytes[i]))
				{
					string errorMessage = string.Format("Could not parse source[{0}]='{1}' to byte", i, split[i]);
					System.Diagnostics.Debug.WriteLine("LicenseServiceCom.GetDecryptedData" + errorMessage);
				}
			}

			CheckForDES();

			// decrypt
			ICryptoTransform decryptor = m_des.CreateDecryptor();

			MemoryStream decryptStream = new MemoryStream();
			CryptoStream decryptCryptoStream =
				new CryptoStream(decryptStream, decryptor, CryptoStreamMode.Write);

			decryptCryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
			decryptCryptoStream.Close();

			// CryptoStream writes bytes to the MemoryStream.
			// Store the bytes from the MemoryStream in a string and return
			byte[] plainData = decryptStream.ToArray();
			decryptStream.Close();

			string retStr;
			try
			{
				// Undecodable plain text becomes an empty string, and the caller treats it like a
				// missing entry.
				retStr = Encoding.Unicode.GetString(plainData);
			}
			catch (Exception)
			{
				string errorMessage = ": Could not convert byte[] to valid string";
				System.Diagnostics.Debug.WriteLine("GetDecryptedData: plainData=[" + plainData + "]" + errorMessage);
				retStr = string.Empty;
			}
			return retStr;
		} // end - function GetDecryptedData

		/// <summary>
		/// Fetches a random separator between des encrypted bytes that are then used in the registry
		/// to maintain a level of obfuscation.  The available values are in 'EncryptedByteSeparators'
		/// </summary>
		/// <returns>One of 'A', 'B', 'C', 'D', 'E', 'F'</returns>
		private static char GetRandomEncryptedByteSeparater()
		{
			int rand = KeyMangler.GenericRandomSequence.Next();
			int index = rand % EncryptedByteSeparators.Length;
			return EncryptedByteSeparators[index];
		} // end - function - GetRandomEncryptedByteSeparater
		#endregion

		#region ToString support
		/// <summary>
		/// Return the license key, its expiration and, for counted licenses, the checkout summary.
		/// </summary>
		public override string ToString()
		{
			// DateTime.MaxValue is shown as "none" instead of a date.
			string expr = m_expiration < DateTime.MaxValue
				? m_expiration.ToShortDateString() + " " + m_expiration.ToShortTimeString()
				: "none";

            string coSummary = string.Empty;
            if (Count != UncountedValue)
            {
                coSummary = ", " + CheckoutSummary;
            }
            return string.Format("{0}, expiration: {1}{2}", Key, expr, coSummary);
		} // end function - ToString
		#endregion

        /// <summary>
        /// Update this license with properties from the 'other' license
        /// </summary>
        /// <param name="other"></param>
        internal ServiceEnabledLicenseCache.LicenseActionResult Update(ServiceEnabledLicenseInfo other)
        {
            // A license with a different key is left untouched and reports NoChange.
            if (this.Key.CompareTo(other.Key) != 0) return ServiceEnabledLicenseCache.LicenseActionResult.NoChange;

            ServiceEnabledLicenseCache.LicenseActionResult ret = ServiceEnabledLicenseCache.LicenseActionResult.NoChange;

            // The expiration is only ever extended, never shortened. Going through the
            // ExpirationDate setter also restarts the side counter from now.
            if (other.ExpirationDate > this.ExpirationDate)
            {
                DateTime prev = this.ExpirationDate;
                ExpirationDate = other.ExpirationDate;
                ret = ServiceEnabledLicenseCache.LicenseActionResult.Success;

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("ServiceEnabledLicenses.Update({0}) existing license, increasing expiration by {1} hours",
                        this.Key, (other.ExpirationDate - prev).TotalHours.ToString("0.0")), LicenseHandler.DebugSwitch.DisplayName);
                }
            }

            // The count is copied in either direction, including to or from uncounted. Existing
            // checkouts are kept even if the new count is lower.
            if (other.Count != this.Count)
            {
                string prevCount = this.Count == UncountedValue ? "uncounted" : this.Count.ToString();
                string otherCount = other.Count == UncountedValue ? "uncounted" : other.Count.ToString();
                this.Count = other.Count;
                ret = ServiceEnabledLicenseCache.LicenseActionResult.Success;

                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("ServiceEnabledLicenses.Update({0}) existing license, changing Count from {1} to {2}",
                        this.Key.ToString(), prevCount, otherCount), LicenseHandler.DebugSwitch.DisplayName);
                }
            }

            return ret;
        }

        /// <summary>
        /// The given client is hereby granted the given count of this license
        /// </summary>
        /// <param name="client">The client that will be using this license</param>
        /// <returns>true if the given client is already checked out OR a new checkout has occurred</returns>
        /// <remarks>client string is normally an explorer PID or "&lt;local&gt;", "*" is refused</remarks>
        internal bool CheckOutToClient(string client)
        {
            // A blank client means the local client. Trimming makes " 123 " and "123" the same
            // checkout.
            if (string.IsNullOrWhiteSpace(client)) client = LocalClient;
            client = client.Trim();

            // It's not allowed to "check out to all clients"
            if (client == AnyClient) return false;

            lock (_checkoutState)
            {
                // If this client has already checked-out this license, simply return
                if (_checkedOutToPidList.Contains(client)) return true;

                // If there aren't at least this many instances left, we can't check out
                if (RemainingCount < 1) return false;

                // OK, we can check out...
                _checkedOutToPidList.Add(client);
            }

            return true;
        }

        /// <summary>
        /// The given client no longer needs the given count of this license
        /// </summary>
        /// <param name="client">Name of the client that was using this license</param>
        /// <returns>true if this license was checked in, false if it wasn't checked out to the given client</returns>
        /// <remarks>client string is normally an explorer PID or "&lt;local&gt;"</remarks>
        internal bool CheckInForClient(string client)
        {
            if (string.IsNullOrWhiteSpace(client)) client = LocalClient;
            client = client.Trim();

            lock (_checkoutState)
            {
                // If this client has not checked-OUT this license, simply return
                if (!_checkedOutToPidList.Contains(client)) return false;

                // OK, we can check in...
                _checkedOutToPidList.Remove(client);
            }

            return true;            
        }

        /// <summary>
        /// Determine whether this license is checked out to the given client or not
        /// </summary>
        /// <param name="client">Name of client to check for check-out</param>
        /// <returns>true if checked out to the given client, false if not</returns>
        internal bool IsCheckedOutToClient(string client)
        {
            if (string.IsNullOrWhiteSpace(client)) client = LocalClient;
            client = client.Trim();

            lock (_checkoutState)
            {
                // This magic name means ANY client
                if (client == AnyClient) return _checkedOutToPidList.Count > 0;

                return _checkedOutToPidList.Contains(client);
            }
        }

        /// <summary>
        /// Reports how a counted license stands with respect to the local client.
        /// </summary>
        internal PhysLicCheckoutState GetCheckoutState()
        {
            // Check out state doesn't matter for uncounted licenses
            if (Count == UncountedValue) return PhysLicCheckoutState.NotAvailableToCheckout;

            // Is it checked out by the local default client?
            lock (_checkoutState)
            {
                // A counted license with no checkouts at all still falls through and is reported
                // as licensed to another process.
                if (_checkedOutToPidList.Contains(LocalClient)) return PhysLicCheckoutState.LicensedForThisProcess; // Active license
            }

            // Otherwise it is considered licensed to another process
            return PhysLicCheckoutState.LicensedForOtherProcess; // inactive license
        }
	} // end class - ServiceEnabledLicenseInfo
} // end namespace - Agilent.SA.LicenseHandler

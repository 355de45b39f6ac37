/*
 * Supports licensing for modular signal-analyzer modules in four parts: debug and exception
 * reporting through delegates that callers can replace, a static store of key pieces kept in
 * separate header, forward and reverse collections, an AES and HMAC-SHA1 security helper, and
 * wrappers around two kinds of secure-storage module. Key pieces are registered by the static
 * constructors of ModularSAReporting, ModularKeyStorage and ModularSASecurity, and by the first
 * ModularSASecurity instance. ModularKeyStorage.TryGetKey succeeds for a name only when all three
 * of its pieces are present. ModularSASecurity combines those pieces into keys that encrypt option
 * strings and derive 32-bit authorization codes, which ModuleRxSS and ModuleTrxSS pass to their
 * module's write calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Permissions;
using Agilent.ModularInstruments.TRxModule.Security.SecureStorage;
using Agilent.Sa.Module.Security;

namespace Agilent.SA.LicenseHandler
{
    #region Support Classes and Routines

	/// <summary>
	/// Base class for interacting with system management, provides access to debug utilities
	/// </summary>
	abstract internal class ModularSAReportingUser
	{
		/// <summary>
		/// Default to using type name, can be overriden in derived class if needed
		/// </summary>
		virtual internal string DebugName
		{
			// The runtime type name is used, so each derived class prefixes its messages with its
			// own name without overriding anything.
			get { return GetType().Name; }
		}


		/// <summary>
		/// Render DEBUG messages in the output window
		/// </summary>
		/// <param name="msg">Message to report.</param>
		protected void DebugReportMessage(string msg)
		{
			// Every message is prefixed with DebugName and then dispatched by ModularSAReporting,
			// which picks either the delegate supplied to Setup or the default Trace sink.
			ModularSAReporting.DebugReportMessage(DebugName + " - " + msg);
		}

		/// <summary>
		/// A message passes only when the active switch level is at least the requested level. For
		/// example, with the default switch value "2" (Warning), a TraceLevel.Info (3) message is
		/// dropped unless configuration or Setup raises the switch.
		/// </summary>
		protected void DebugReportMessage(TraceLevel level, string msg)
		{
			if (ModularSAReporting.DebugSwitch.Level < level)
				return;
			DebugReportMessage(msg);
		}
		/// <summary>
		/// Called when fatal errors occur; when the calling thread terminates
		/// is an application specific behavior
		/// </summary>
		/// <param name="msg">A useful message for the end-user</param>
		/// <param name="ex">The offending exception</param>
		protected void ReportException(string msg, Exception ex)
		{
			ModularSAReporting.ReportException(DebugName + " - " + msg, ex);
		}
	}

	/// <summary>
	/// Routes debug and exception reporting for license handling
	/// </summary>
	internal static class ModularSAReporting
	{
		#region Stored Key Info Properties
		/// <summary>
		/// One mask is drawn per process. The arrays below hold their constants already passed
		/// through the mangler under this mask, and the same mask travels with them into
		/// ModularKeyStorage.
		/// </summary>
		private static readonly int KeyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();
		private static readonly int[] OptionEncodingKeyHI = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key6_HI, KeyMask);
		private static readonly int[] AuthWriteKeyIF = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key4_IF, KeyMask);
		private static readonly byte[] AuthWriteKeyBF = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.MangledKeyConstants.Key4_BF, KeyMask);
		private static readonly int[] AuthRewriteKeyIR = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key5_IR, KeyMask);
		private static readonly byte[] AuthRewriteKeyBr = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.MangledKeyConstants.Key5_BR, KeyMask);
		#endregion

		#region Static DEBUG utilities
		/// <summary>
		/// This switch is named after the class and starts at "2" (Warning). DebugSwitch returns it
		/// whenever Setup has not supplied a switch.
		/// </summary>
		private static TraceSwitch _defaultDebugSwitch = new TraceSwitch(typeof(ModularSAReporting).Name, "Control debug output verbosity for " + typeof(ModularSAReporting).Name, "2");
		private static TraceSwitch _debugSwitch = null;
		private static Action<string> _debugReportMessage = null;
		private static Action<string, Exception> _reportException = null;
		/// <summary>
		/// Runs on first access to this class, for example when a ModularSASecurity constructor
		/// reads DebugSwitch. It registers the OptionEncoding header piece and the AuthCodeWrite
		/// forward piece. The static field initializers above run before this body, so the arrays
		/// are already filled.
		/// </summary>
		static ModularSAReporting()
		{
			ModularKeyStorage.AddHeaderEntry(ModularKeyHeaderEntry.OptionEncoding, OptionEncodingKeyHI, KeyMask);
			ModularKeyStorage.AddForwardEntry(ModularKeyForwardEntry.AuthCodeWrite, AuthWriteKeyIF, AuthWriteKeyBF, KeyMask);
		}

		/// <summary>
		/// The default sink writes to Trace, using the active switch's display name as the
		/// category.
		/// </summary>
		private static void DefaultDebugReportMessage(string msg)
		{
			Trace.WriteLine(msg, DebugSwitch.DisplayName);
		}
		/// <summary>
		/// Builds one multi-line entry: the caller's message, a blank line, the exception type and
		/// message, and then the stack trace.
		/// </summary>
		private static void DefaultReportException(string msg, Exception ex)
		{
			StringBuilder message = new StringBuilder();

			//
			// Gather information from the exception for the log entry
			//
			message.AppendLine(msg);
			message.AppendLine();

			message.AppendFormat("{0}: {1}", ex.GetType().Name, ex.Message);

			// An exception that was created but never thrown has no stack trace, so that section
			// is omitted rather than left as an empty heading.
			if (!string.IsNullOrEmpty(ex.StackTrace))
			{
				message.AppendLine();
				message.AppendLine("StackTrace:");
				message.Append(ex.StackTrace);
			}

			Trace.WriteLine(message.ToString(), DebugSwitch.DisplayName);
		}

		/// <summary>
		/// Replaces all three hooks at once. Any argument left out is reset to null, which restores
		/// the default behavior for that hook, so calling Setup() with no arguments returns to the
		/// defaults entirely.
		/// </summary>
		internal static void Setup(Action<string, Exception> reportException = null, TraceSwitch debugSwitch = null, Action<string> debugReportMessage = null)
		{
			_reportException = reportException;
			_debugSwitch = debugSwitch;
			_debugReportMessage = debugReportMessage;
		}

		/// <summary>
		/// Falls back to the class's default switch when Setup has not supplied one.
		/// </summary>
		internal static TraceSwitch DebugSwitch { get { return null == _debugSwitch ? _defaultDebugSwitch : _debugSwitch; } }

		internal static void DebugReportMessage(string msg)
		{
			if (null != _debugReportMessage)
				_debugReportMessage(msg);
			else
				DefaultDebugReportMessage(msg);
		}
		internal static void ReportException(string msg, Exception ex)
		{
			if (null != _reportException)
				_reportException(msg, ex);
			else
				DefaultReportException(msg, ex);
		}
		#endregion

		#region Create a default license validation implementation for cases where signing and legacy support is not required
		/// <summary>
		/// Reports every feature as unlicensed, and DeleteFeature has no effect.
		/// </summary>
		internal class DefaultLicenseValidator : IExternalLicenseValidator
		{
			public bool IsFeatureLicensed(string feature) { return false; } // default - no signed licensing
			public void DeleteFeature(string feature) { } // default - no signed licensing
		}
		#endregion
	}

	/// <summary>
	/// Base class for import and export key handling
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = ModularKeyEntry.DemandedPublicKey)]
	internal abstract class ModularKeyEntry
	{
		#region Dependency statement for key handling code - ensures demand-time vector that prevents third party re-use of this code.
		/// <summary>
		/// This public key blob is referenced by the StrongNameIdentityPermission demand placed on
		/// each key class in this file.
		/// </summary>
		internal const string DemandedPublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8";
		#endregion

		/// <summary>
		/// The entry's name after mangling. It also serves as the lookup key in ModularKeyStorage's
		/// dictionaries.
		/// </summary>
		private string _mangledName;

		/// <summary>
		/// Partial initializer, magle the passed name according to the passed mask
		/// </summary>
		/// <param name="name">Key entry name</param>
		/// <param name="keyMask">Mangling key mask</param>
		internal ModularKeyEntry(string name,
				int keyMask)
		{
			// Derived classes pass their own static mask here, not the caller's mask. As a result,
			// the same name string produces a different lookup key for each entry kind, and
			// TryGetKey recomputes each key with the matching class mask.
			_mangledName = ModularKeyStorage.MangleString(name, keyMask);
		}

		public string Name
		{
			get { return _mangledName; }
		}

		public override string ToString()
		{
			// Shows only the mangled name, never the key data.
			return string.Format("{0}[{1}]", GetType().Name, _mangledName);
		}
	}

	/// <summary>
	/// Key data for encoding info (forwards and over)
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = ModularKeyEntry.DemandedPublicKey)]
	internal sealed class ModularKeyForwardEntry : ModularKeyEntry
	{
		/// <summary>
		/// A single mask per process is shared by every forward entry. It is applied to the name
		/// and to both key arrays.
		/// </summary>
		private static readonly int _keyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();

		private int[] _keyIF;
		private byte[] _keyBF;

		internal static int KeyMask
		{
			get { return _keyMask; }
		}

		/// <summary>
		/// Set up exchange format key data structure
		/// </summary>
		internal ModularKeyForwardEntry(string name,
				int[] keyIF,
				byte[] keyBF,
				int keymask)
			: base(name, _keyMask)
		{
			// The caller's array is passed through the mangler with the caller's mask and then
			// with this class's mask. DeMangleKeyPieces later applies this class's mask again when
			// it reads the piece.
			_keyIF = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.KeyMangler.MangleIntegers(keyIF, keymask), _keyMask);
			_keyBF = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.KeyMangler.MangleBytes(keyBF, keymask), _keyMask);
		}

		internal int[] KeyIF
		{
			get { return _keyIF; }
		}
		internal byte[] KeyBF
		{
			get { return _keyBF; }
		}

		#region Public wrappers for static entries defined above
		/// <summary>
		/// These name strings match ModularKeyStorage's constants and the other entry classes, so
		/// one name string reaches all three dictionaries and TryGetKey can find a complete set.
		/// </summary>
		internal static readonly string OptionEncoding = "Options";
		internal static readonly string AuthCodeWrite = "Write";
		#endregion
	}

	/// <summary>
	/// Key data for decoding info
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = ModularKeyEntry.DemandedPublicKey)]
	internal sealed class ModularKeyReverseEntry : ModularKeyEntry
	{
		/// <summary>
		/// Each reverse entry is processed under this class-wide mask, which is independent of the
		/// forward and header masks.
		/// </summary>
		private static readonly int _keyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();

		private int[] _keyIR;
		private byte[] _keyBR;

		internal static int KeyMask
		{
			get { return _keyMask; }
		}

		/// <summary>
		/// Set up import format key data structure
		/// </summary>
		internal ModularKeyReverseEntry(string name,
				int[] keyIR,
				byte[] keyBR,
				int keymask)
			: base(name, _keyMask)
		{
			// Uses the same two-stage processing as the forward entry, first with the caller's
			// mask and then with the class mask.
			_keyIR = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.KeyMangler.MangleIntegers(keyIR, keymask), _keyMask);
			_keyBR = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.KeyMangler.MangleBytes(keyBR, keymask), _keyMask);
		}

		internal int[] KeyIR
		{
			get { return _keyIR; }
		}
		internal byte[] KeyBR
		{
			get { return _keyBR; }
		}

		#region Public wrappers for static entries defined above
		internal static readonly string OptionEncoding = "Options";
		internal static readonly string AuthCodeWrite = "Write";
		#endregion
	}

	/// <summary>
	/// Key data for authorization handling
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = ModularKeyEntry.DemandedPublicKey)]
	internal sealed class ModularKeyHeaderEntry : ModularKeyEntry
	{
		/// <summary>
		/// A separate per-process mask is used for header entries.
		/// </summary>
		private static readonly int _keyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();

		private int[] _keyHI;

		internal static int KeyMask
		{
			get { return _keyMask; }
		}

		/// <summary>
		/// Convenience constructor
		/// </summary>
		internal ModularKeyHeaderEntry(string name,
				int[] keyHI,
				int keymask)
			: base(name, _keyMask)
		{
			// A header entry holds only an integer piece, processed with the caller's mask and
			// then with the class mask.
			_keyHI = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.KeyMangler.MangleIntegers(keyHI, keymask), _keyMask);
		}

		internal int[] KeyHI
		{
			get { return _keyHI; }
		}

		#region Public wrappers for static entries defined above
		internal static readonly string AuthCodeWrite = "Write";
		internal static readonly string OptionEncoding = "Options";
		#endregion
	}

	/// <summary>
	/// used to interact with installed ModularKeyEntries
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = ModularKeyEntry.DemandedPublicKey)]
	internal static class ModularKeyStorage
	{
		#region Standard Key data
		internal const string OptionEncoding = "Options";
		internal const string AuthCodeWrite = "Write";
		#endregion

		#region Key Storage for Supplied Keys
		/// <summary>
		/// This mask covers the OptionEncoding forward piece held by this class, which the static
		/// constructor registers.
		/// </summary>
		private static readonly int KeyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();
		private static readonly int[] OptionEncodingKeyIF = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key6_IF, KeyMask);
		private static readonly byte[] OptionEncodingKeyBF = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.MangledKeyConstants.Key6_BF, KeyMask);
		#endregion

		#region State data
		/// <summary>
		/// Serializes the three Add methods so that concurrent registrations cannot corrupt the
		/// dictionaries.
		/// </summary>
		static private object _stateLock;
		static private Dictionary<string, ModularKeyHeaderEntry> _keyHeaderEntries;		// for authorization
		static private Dictionary<string, ModularKeyForwardEntry> _keyForwardEntries;	// for encoding-type operations
		static private Dictionary<string, ModularKeyReverseEntry> _keyReverseEntries;	// for decoding-type operations
		#endregion

		/// <summary>
		/// The lock and the dictionaries must be created before AddForwardEntry runs, because
		/// AddForwardEntry locks on _stateLock and writes to _keyForwardEntries.
		/// </summary>
		static ModularKeyStorage()
		{
			_stateLock = new object();

			_keyHeaderEntries = new Dictionary<string, ModularKeyHeaderEntry>();
			_keyForwardEntries = new Dictionary<string, ModularKeyForwardEntry>();
			_keyReverseEntries = new Dictionary<string, ModularKeyReverseEntry>();

			AddForwardEntry(ModularKeyForwardEntry.OptionEncoding, OptionEncodingKeyIF, OptionEncodingKeyBF, KeyMask);
		}

		#region Key manipulation routines

		/// <summary>
		/// The entry is built first because its mangled name is the dictionary key. A name that is
		/// already present is ignored, so the first registration wins and later key data is
		/// discarded without any error.
		/// </summary>
		internal static void AddForwardEntry(string name, int[] keyIF, byte[] keyBF, int keymask)
		{
			lock (_stateLock)
			{
				ModularKeyForwardEntry entry = new ModularKeyForwardEntry(name, keyIF, keyBF, keymask);
				if (_keyForwardEntries.ContainsKey(entry.Name))
					return;
				_keyForwardEntries.Add(entry.Name, entry);
			}
		}

		/// <summary>
		/// Follows the same first-wins rule as AddForwardEntry, applied to header pieces.
		/// </summary>
		internal static void AddHeaderEntry(string name, int[] keyHI, int keymask)
		{
			lock (_stateLock)
			{
				ModularKeyHeaderEntry entry = new ModularKeyHeaderEntry(name, keyHI, keymask);
				if (_keyHeaderEntries.ContainsKey(entry.Name))
					return;
				_keyHeaderEntries.Add(entry.Name, entry);
			}
		}

		/// <summary>
		/// Follows the same first-wins rule, applied to reverse pieces.
		/// </summary>
		internal static void AddReverseEntry(string name, int[] keyIR, byte[] keyBR, int keymask)
		{
			lock (_stateLock)
			{
				ModularKeyReverseEntry entry = new ModularKeyReverseEntry(name, keyIR, keyBR, keymask);
				if (_keyReverseEntries.ContainsKey(entry.Name))
					return;
				_keyReverseEntries.Add(entry.Name, entry);
			}
		}

		/// <summary>
		/// Encode a string for use as a lookup key for the entry collections above.
		/// </summary>
		/// <param name="value">Original string (typically the module name)</param>
		/// <param name="keymask">Mangling key mask specific to the requested key data string</param>
		/// <returns>Upper-case encoded string</returns>
		internal static string MangleString(string value, int keymask)
		{
			// Encoding.ASCII replaces any non-ASCII character with '?', so names that differ only
			// in such characters produce the same lookup key.
			byte[] valueBytes = System.Text.Encoding.ASCII.GetBytes(value);
			StringBuilder encodedValueStr = new StringBuilder();
			// Each processed byte becomes two upper-case hex digits, so an n-character name yields
			// a 2n-character key; for example, byte 0x0A becomes "0A".
			foreach (byte b in Xsa.SystemConfig.KeyMangler.MangleBytes(valueBytes, keymask))
			{
                // Invariant upper case char conversion
				encodedValueStr.Append(b.ToString("X2"));
			}

			return encodedValueStr.ToString();
		}

		/// <summary>
		/// Requires all three pieces for the name; if any one is missing, the method returns false
		/// with an empty key. The returned key has been passed through the caller's keymask, so the
		/// caller must apply the same mask again before using it, as SetupAlgorithm and
		/// CreateAuthorizationCode do.
		/// </summary>
		internal static bool TryGetKey(/* input */ string name,
				/* input */ int keymask,
				/* output */ out byte[] key)
		{
			// The out parameter is assigned first so that every early false return still hands
			// back a non-null empty array.
			key = new byte[0];

			string mangledName = MangleString(name, ModularKeyHeaderEntry.KeyMask);
			if (!_keyHeaderEntries.ContainsKey(mangledName)) return false;
			ModularKeyHeaderEntry he = _keyHeaderEntries[mangledName];

			mangledName = MangleString(name, ModularKeyForwardEntry.KeyMask);
			if (!_keyForwardEntries.ContainsKey(mangledName)) return false;
			ModularKeyForwardEntry fe = _keyForwardEntries[mangledName];

			mangledName = MangleString(name, ModularKeyReverseEntry.KeyMask);
			if (!_keyReverseEntries.ContainsKey(mangledName)) return false;
			ModularKeyReverseEntry re = _keyReverseEntries[mangledName];

			key = DeMangleKeyPieces(he, fe, re, keymask);
			return true;
		}

		/// <summary>
		/// Each stored piece is first passed through its class mask, and then the five pieces are
		/// handed to DemangleKey in a fixed order: header, forward ints, reverse bytes, forward
		/// bytes, reverse ints. Changing that order changes the key that results.
		/// </summary>
		private static byte[] DeMangleKeyPieces(ModularKeyHeaderEntry he,
				ModularKeyForwardEntry fe,
				ModularKeyReverseEntry re,
				int keymask)
		{
			List<object> keys = new List<object>();
			keys.Add(Xsa.SystemConfig.KeyMangler.MangleIntegers(he.KeyHI, ModularKeyHeaderEntry.KeyMask));
			keys.Add(Xsa.SystemConfig.KeyMangler.MangleIntegers(fe.KeyIF, ModularKeyForwardEntry.KeyMask));
			keys.Add(Xsa.SystemConfig.KeyMangler.MangleBytes(re.KeyBR, ModularKeyReverseEntry.KeyMask));
			keys.Add(Xsa.SystemConfig.KeyMangler.MangleBytes(fe.KeyBF, ModularKeyForwardEntry.KeyMask));
			keys.Add(Xsa.SystemConfig.KeyMangler.MangleIntegers(re.KeyIR, ModularKeyReverseEntry.KeyMask));

			// The combined key is passed through the caller's keymask before it is returned, so
			// the raw combination is never handed back directly.
			return Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.KeyDemangler.DemangleKey(keys), keymask);
		}
		#endregion
	}

	/// <summary>
	/// use for security checks when the management environment is *not* available
	/// </summary>
	[StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = ModularKeyEntry.DemandedPublicKey)]
	sealed internal class ModularSASecurity : ModularSAReportingUser
	{
		#region Info for accessing defined keys
		/// <summary>
		/// This mask covers every piece this class registers. AuthWriteKeyHI is an instance field,
		/// but only the first instance's copy reaches storage.
		/// </summary>
		private static readonly int KeyMask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();
		private static readonly int[] OptionEncodingKeyIR = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key6_IR, KeyMask);
		private static readonly byte[] OptionEncodingKeyBr = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.MangledKeyConstants.Key6_BR, KeyMask);
		private readonly int[] AuthWriteKeyHI = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key4_HI, KeyMask);
		private static readonly int[] AuthWriteKeyIR = Xsa.SystemConfig.KeyMangler.MangleIntegers(Xsa.SystemConfig.MangledKeyConstants.Key4_IR, KeyMask);
		private static readonly byte[] AuthWriteKeyBr = Xsa.SystemConfig.KeyMangler.MangleBytes(Xsa.SystemConfig.MangledKeyConstants.Key4_BR, KeyMask);
		#endregion

		#region State data
		// An instance variable
		private string _modelNumber;
		private string _serialNumber;

		/// <summary>
		/// Together with _staticInitLock, this flag ensures the AuthCodeWrite header piece is
		/// registered once per process.
		/// </summary>
		static private bool _keysInitialized;
		static private object _staticInitLock;
		#endregion

		/// <summary>
		/// 20 is the size of an HMAC-SHA1 result in bytes, and CreateAuthorizationCode reads its
		/// last four bytes.
		/// </summary>
		private const int HashCodeSize = 20;

		/// <summary>
		/// Registers both reverse pieces and creates the lock before any instance constructor can
		/// use it.
		/// </summary>
		static ModularSASecurity()
		{
			//
			// Set up expected keys and add them to the key storage collections
			//
			ModularKeyStorage.AddReverseEntry(ModularKeyReverseEntry.OptionEncoding, OptionEncodingKeyIR, OptionEncodingKeyBr, KeyMask);
			ModularKeyStorage.AddReverseEntry(ModularKeyReverseEntry.AuthCodeWrite, AuthWriteKeyIR, AuthWriteKeyBr, KeyMask);

			_keysInitialized = false;
			_staticInitLock = new object();
		}

		/// <summary>
		/// The model and serial numbers are kept because SetupAlgorithm builds the AES IV from
		/// them. Only instances created with the same pair can decrypt each other's data.
		/// </summary>
		public ModularSASecurity(string moduleModelNum, string moduleSerialNum)
		{
			_modelNumber = moduleModelNum;
			_serialNumber = moduleSerialNum;

			// Reading DebugSwitch also triggers ModularSAReporting's static constructor, which
			// registers the remaining header and forward pieces. After this line, both "Options"
			// and "Write" have all three pieces.
			if (ModularSAReporting.DebugSwitch.TraceInfo)
				DebugReportMessage(string.Format("Created with module model {0} and serial number {1}", _modelNumber, _serialNumber));

			// only needs to happen once...
			lock (_staticInitLock)
			{
				if (!_keysInitialized)
				{
					ModularKeyStorage.AddHeaderEntry(ModularKeyHeaderEntry.AuthCodeWrite, AuthWriteKeyHI, KeyMask);
					_keysInitialized = true;
				}
			}
		}

		/// <summary>
		/// Returns exactly size bytes. The array is first filled with the counting pattern 0, 1, 2,
		/// … and then overwritten from the start with initialBytes, and any extra input bytes are
		/// dropped. For example, size 16 with three input bytes a, b, c gives a, b, c, 3, 4, …, 15.
		/// A null input counts as empty.
		/// </summary>
		private byte[] CreateInitializedByteArray(int size, byte[] initialBytes)
		{
			if (null == initialBytes)
				initialBytes = new byte[0];
			byte[] sample = new byte[size];
			for (int i = 0; i < sample.Length; ++i)
			{
				sample[i] = (byte)i;
			}

			int valid = 0;
			foreach (byte b in initialBytes)
			{
				if (valid < sample.Length)
					sample[valid] = b;
				else
					break;

				++valid;
			}

			return sample;
		}

		/// <summary>
		/// Returns an empty array for null or empty input, when no key can be set up, or when
		/// encryption throws. The last two cases are also reported through ReportException.
		/// </summary>
		internal byte[] EncryptStringToBytes(string plainText)
		{
			if (string.IsNullOrEmpty(plainText))
				return new byte[0];

			byte[] encryptedBytes = new byte[0];

			//
			// Create an Symetric provider with the key provided
			//
			using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
			{
				if (!SetupAlgorithm(aesAlg))
				{
					ReportException("string to byte[] algorithm can't be initialized", new ArgumentException("key not set"));
					return encryptedBytes;
				}

				//
				// Create an encryptor and copy bytes to a return array
				//
				ICryptoTransform xForm = aesAlg.CreateEncryptor();

				try
				{
					using (MemoryStream msEncrypt = new MemoryStream())
					{
						// The writer and the CryptoStream are disposed before ToArray runs.
						// Disposing them flushes the final padded block, which would otherwise be
						// missing from the output.
						using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, xForm, CryptoStreamMode.Write))
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
							swEncrypt.Write(plainText);

						encryptedBytes = msEncrypt.ToArray();
					}
				}
				catch (Exception ex)
				{
					ReportException("string to byte[] algorithm exception", ex);
				}
			}

			return encryptedBytes;
		}

		/// <summary>
		/// Reverses EncryptStringToBytes using the same stored key and an IV built from this
		/// instance's serial and model numbers. A mismatched key or IV usually fails padding; the
		/// exception is reported and an empty string is returned.
		/// </summary>
		internal string DecryptStringFromBytes(byte[] cipherText)
		{
			if ((null == cipherText) || (0 == cipherText.Length))
				return string.Empty;

			string decryptedString = string.Empty;

			//
			// Create an Symetric provider with the key provided
			//
			using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
			{
				if (!SetupAlgorithm(aesAlg))
				{
					ReportException("byte[] to string algorithm can't be initialized", new ArgumentException("key not set"));
					return string.Empty;
				}

				//
				// Create a decrytor and copy bytes to a return string
				//
				ICryptoTransform xForm = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
				try
				{
					using (MemoryStream msDecrypt = new MemoryStream(cipherText))
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, xForm, CryptoStreamMode.Read))
					using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						decryptedString = srDecrypt.ReadToEnd();
				}
				catch (Exception ex)
				{
					ReportException("byte[] to string algorithm exception", ex);
				}
			}

			return decryptedString;
		}

		/// <summary>
		/// Each call draws a fresh mask. TryGetKey returns the key passed through that mask, and it
		/// is passed through the same mask again before being sized into aesAlg.Key. The method
		/// returns false when any OptionEncoding piece is missing.
		/// </summary>
		private bool SetupAlgorithm(AesCryptoServiceProvider aesAlg)
		{
			// Unmangle stored key to create Aes key and mangle known plaintext for IV
			int keymask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();
			byte[] keyBytes;
			if (!ModularKeyStorage.TryGetKey(ModularKeyForwardEntry.OptionEncoding, keymask, out keyBytes))
				return false;
			aesAlg.Key = CreateInitializedByteArray(aesAlg.KeySize / 8, Xsa.SystemConfig.KeyMangler.MangleBytes(keyBytes, keymask));
			// The IV is the ASCII form of "serial*model", padded or truncated to the block size.
			// For example, "AB*C1" gives five bytes followed by 5, 6, …, 15 to fill 16 bytes.
			aesAlg.IV = CreateInitializedByteArray(aesAlg.BlockSize / 8, System.Text.Encoding.ASCII.GetBytes(string.Format("{0}*{1}", _serialNumber, _modelNumber)));
			return true;
		}

		/// <summary>
		/// Called from the managed entry point to create an authorization code for a given module and challenge
		/// </summary>
		/// <param name="moduleName">Module Configuration Name on guest under management</param>
		/// <param name="challenge">Generated at managed entry for an instrument</param>
		/// <param name="validatorName">ModularKeyEntry</param>
		/// <returns>Used to authorize reconfiguring a modular licensing module</returns>
		internal uint CreateAuthorizationCode(string moduleName,
				uint challenge,
				string validatorName)
		{
			uint authCode;
			string moduleIdentifier = Environment.MachineName;

			// The challenge is padded to ten digits, so 42 becomes "0000000042"; the text is then
			// hashed as UTF-16 through Encoding.Unicode.
			string stringToSign = string.Format("{0},{1},{2:0000000000}", moduleIdentifier, moduleName, challenge);
			byte[] codeHash = new byte[0];

			// Unpack HMAC key from storage
			int keymask = Xsa.SystemConfig.KeyMangler.GenericRandomSequence.Next();
			byte[] keyBytes;
			if (!ModularKeyStorage.TryGetKey(validatorName, keymask, out keyBytes))
				return 0;
			
			using (HMACSHA1 hmac = new HMACSHA1(Xsa.SystemConfig.KeyMangler.MangleBytes(keyBytes, keymask)))
			{
				codeHash = hmac.ComputeHash(Encoding.Unicode.GetBytes(stringToSign));
			}

			authCode = 0;
			// For hash bytes 16 to 19, the shift is (19 - i) * 8, giving 24, 16, 8 and 0. Byte 16
			// becomes the high byte, so the hash tail 0x12 0x34 0x56 0x78 yields 0x12345678.
			for (int i = HashCodeSize - 4; i < HashCodeSize; ++i)
				authCode |= ((uint)codeHash[i]) << (((HashCodeSize - 1) - i) * 8);

			DebugReportMessage(TraceLevel.Info, string.Format("{0}, {1}, {2} => {3}", moduleName, challenge, validatorName, authCode));

			return authCode;
		}
	}
	#endregion

	#region Primary interface for the SA managed environment
	/// <summary>
	/// Exposes common properties.  Not to be instantiated.
	/// </summary>
	public abstract class ModuleSSBase
	{
		//
		// Module level properties common to all modular modules
		//
		internal short _busNumber;
		internal short _deviceNumber;
		/// <summary>
		/// Slot and chassis remain -1 unless a derived constructor sets them, and ModuleRxSS leaves
		/// them at -1.
		/// </summary>
		internal int _slotNumber = -1;
		internal short _chassisNumber = -1;
		internal uint _challengeCode = 0;
		internal byte[] _licensing;
		internal string _manufacturingId = String.Empty;
		internal string _pxiAddress = String.Empty;
		internal string _modelNumber;
		internal string _serialNumber;
		internal string _configName = String.Empty;
		/// <summary>
		/// Stays Bad unless a derived constructor copies a state from the module, which only
		/// ModuleRxSS does.
		/// </summary>
		internal SecureStorageField _initialized = SecureStorageField.Bad;

		public short BusNumber { get { return _busNumber; } }
		public short DeviceNumber { get { return _deviceNumber; } }
		public int SlotNumber { get { return _slotNumber; } }
		public short ChassisNumber { get { return _chassisNumber; } }
		public uint ChallengeCode { get { return _challengeCode; } }
		public byte[] Licensing { get { return _licensing; } }
		public string ManufacturingId { get { return _manufacturingId; } }
		public string PxiAddress { get { return _pxiAddress; } }
		public string ModelNumber { get { return _modelNumber; } }
		public string SerialNumber { get { return _serialNumber; } }
		public string ConfigName { get { return _configName; } }
		public SecureStorageField Initialized { get { return _initialized; } }

		/// <summary>
		/// Derived classes write options through their module's own format and decode stored
		/// license bytes back into option names.
		/// </summary>
		internal abstract bool SetLicensing(string[] optionArray,
				ModularSASecurity moduleSecurity);
		internal abstract string[] GetOptionArrary(byte[] licenseData,
				ModularSASecurity moduleSecurity);
	}

	/// <summary>
	/// Wrapper for Rx secure storage (in Rx environment only)
	/// </summary>
	public class ModuleRxSS : ModuleSSBase
	{
		private Agilent.Sa.Module.Security.ISecureStorageModule _physicsModule;

		/// <summary>
		/// Copies a snapshot of the module's properties. Later writes through this wrapper do not
		/// refresh these fields.
		/// </summary>
		internal ModuleRxSS(Agilent.Sa.Module.Security.ISecureStorageModule physicsModule)
		{
			_physicsModule = physicsModule;

			_busNumber = (short)physicsModule.BusNumber;
			_deviceNumber = (short)physicsModule.DeviceNumber;
			_licensing = physicsModule.Licensing;
			_manufacturingId = physicsModule.ManufacturingId;
			_modelNumber = physicsModule.ModelNumber;
			_serialNumber = physicsModule.SerialNumber;
			_challengeCode = physicsModule.ChallengeCode;
			_configName = physicsModule.ConfigName;
			_initialized = physicsModule.Initialized;
		}

		public void Erase(uint authCode)
		{
			_physicsModule.Erase(authCode);
		}

		/// <summary>
		/// For collecting non-licensing information, not required for modular modules
		/// but here for completeness.
		/// </summary>
		/// <param name="value">Byte array to pass </param>
		/// <param name="authCode">used for write authorization</param>
		/// <returns>true if the write succeeded</returns>
		public bool SetHardwareStatistics(byte[] value, uint authCode)
		{
			return _physicsModule.SetHardwareStatistics(value, authCode);
		}

		/// <summary>
		/// For collecting non-licensing information, not required for modular modules
		/// but here for completeness.
		/// </summary>
		/// <param name="authCode">used for write authorization</param>
		/// <returns>true if the write succeeded</returns>
		public bool SetInformation(string serialNumber, string modelNumber, string manufacturingId, uint authCode)
		{
			return _physicsModule.SetInformation(serialNumber, modelNumber, manufacturingId, authCode);
		}

		/// <summary>
		/// A null option array is written as zero bytes; otherwise the options are encoded in
		/// Version1 format. The authorization code uses the module's current ConfigName and
		/// ChallengeCode rather than the values cached at construction.
		/// </summary>
		internal override bool SetLicensing(string[] optionArray,
				ModularSASecurity moduleSecurity)
		{
			byte[] byteStr;
			if (null == optionArray)
				byteStr = new byte[0];
			else
				byteStr = ModularSAModuleLicenseManager.StorageEncoderBase.Encode(moduleSecurity, optionArray, ModularSAModuleLicenseManager.StorageVersionEnum.Version1);

			// The name "Write" resolves to the AuthCodeWrite pieces in all three key collections.
			uint authCode = moduleSecurity.CreateAuthorizationCode(_physicsModule.ConfigName, _physicsModule.ChallengeCode, ModularKeyReverseEntry.AuthCodeWrite);

			return _physicsModule.SetLicensing(byteStr, authCode);
		}

		/// <summary>
		/// Decoding goes through the same storage encoder that SetLicensing uses for encoding.
		/// </summary>
		internal override string[] GetOptionArrary(byte[] licenseData,
				ModularSASecurity moduleSecurity)
		{
			return ModularSAModuleLicenseManager.StorageEncoderBase.Decode(moduleSecurity, licenseData);
		}
	}

	/// <summary>
	/// wrapper for native secure storage (in Trx environment only)
	/// </summary>
	public class ModuleTrxSS : ModuleSSBase
	{
		private Agilent.ModularInstruments.TRxModule.Security.SecureStorage.Transceiver _physicsModule;

		/// <summary>
		/// Configuration name, challenge and initialization state are not copied here, so they keep
		/// the base defaults.
		/// </summary>
		internal ModuleTrxSS(Agilent.ModularInstruments.TRxModule.Security.SecureStorage.Transceiver physicsModule)
		{
			_physicsModule = physicsModule;

			_busNumber = physicsModule.BusNum;
			_deviceNumber = physicsModule.DeviceNum;
			_slotNumber = physicsModule.Slot;
			_chassisNumber = physicsModule.ChassisNum;
			_licensing = physicsModule.OptionsInBytes;
			_pxiAddress = physicsModule.PXIAddress;
			_modelNumber = physicsModule.ModelNumber;
			_serialNumber = physicsModule.SerialNumber;
		}

		/// <summary>
		/// A null or empty array clears every option without computing an authorization code. Any
		/// exception becomes false, including the one raised when options are supplied while
		/// moduleSecurity is null.
		/// </summary>
		internal override bool SetLicensing(string[] optionArray,
				ModularSASecurity moduleSecurity = null)
		{
			try
			{
				if (null == optionArray || 0 == optionArray.Length)
					return _physicsModule.ClearAllOptions();

				uint authCode = moduleSecurity.CreateAuthorizationCode(_physicsModule.ConfigName, _physicsModule.ChallengeCode, ModularKeyReverseEntry.AuthCodeWrite);
				return _physicsModule.WriteOptions(new List<string>(optionArray), authCode);
			}
			catch (Exception)
			{
				return false;
			}
		}

		internal override string[] GetOptionArrary(byte[] licenseData,
				ModularSASecurity moduleSecurity)
		{
			// Stored options are comma-separated ASCII and empty entries are dropped, so "A,,B,"
			// yields ["A", "B"].
			return Encoding.ASCII.GetString(licenseData).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}
		
		/// <summary>
		/// For collecting non-licensing information, not required for modular modules
		/// but here for completeness.
		/// </summary>
		/// <param name="status">The LED status to be written</param>
		/// <returns>true if the write succeeded</returns>
		public bool SetLEDStatus(int status)
		{
			// Passes the status straight to the module and returns its result.
			return _physicsModule.SetLEDStatus(status);
		}
	}
	#endregion
}

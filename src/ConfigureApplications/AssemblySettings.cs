using System;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Collections;

namespace ConfigureApplications
{
	/// <summary>
	/// Wraps the key/value pairs of an "assemblySettings" XML section, loaded from an explicit
	/// config file path or from the assembly's own "&lt;codebase&gt;.config".
	/// </summary>
	public class AssemblySettings
	{
		private IDictionary settings;
		
		// These fetch the app.config settings for the current app.

		public AssemblySettings() : this(Assembly.GetCallingAssembly())
		{
		}
		public AssemblySettings(string cfgFile) 
		{
			// Unlike the Assembly constructor, a failed load leaves settings null here; the
			// indexer copes with that by returning "".
			this.settings = GetConfig(cfgFile);
		}
		public AssemblySettings(Assembly asm)
		{
			this.settings = GetConfig(asm);
			// GetConfig returns null on any load failure or a missing section, so an empty table
			// keeps the indexer and the version entry working.
			if (this.settings == null)
				this.settings = new Hashtable();

			// add the version of the application we are currently working with
			// become of late binding, an app can potenitally have multiple options
			this.settings["ApplicationVersion"] = asm.GetName().Version.ToString();
		}


		// get the value for a specific setting
		public string this[string key]
		{
			get
			{
				string val = null;

				if (this.settings != null)
				{
					val = this.settings[key] as string;
				}
	
				// A missing key, a non-string value or a null table all read as "", so callers
				// test for "" rather than null.
				return (val == null) ? "" : val;
			}
		}

		// get the value of a setting as an integer; 0 when the key is missing or not a number
		public int GetInt(string key)
		{
			int val;
			return int.TryParse(this[key], out val) ? val : 0;
		}

		// get the value of a setting as a long; false when the key is missing or not a number
		public bool TryGetLong(string key, out long val)
		{
			return long.TryParse(this[key], out val);
		}

		
		// Methods for reading the settings.

		public static IDictionary GetConfig()
		{
			return( GetConfig(Assembly.GetCallingAssembly()) );
		}
		/// <summary>
		/// Returns null, never throws, when the file is unreadable or has no assemblySettings
		/// element.
		/// </summary>
		public static IDictionary GetConfig(Assembly asm)
		{
			string path;
			XmlDocument doc;
			XmlNodeList nl;
			DictionarySectionHandler handler;

			try
			{
				// CodeBase is a file URI, so for a codebase ending "App.exe" this reads
				// "App.exe.config".
				path = asm.CodeBase + ".config";
				doc = new XmlDocument();
                // A null resolver stops the reader from fetching external DTDs or entities named
                // in the file.
				using (XmlTextReader reader = new XmlTextReader(path) { XmlResolver = null })
					doc.Load(reader);

				// Want to be flexible in case the app/assembly that is doing the reading 
				// doesn't define the assemblySettings config section.

				nl = doc.GetElementsByTagName("assemblySettings");
				foreach (XmlNode node in nl)
				{
					if (node.LocalName == "assemblySettings")
					{
						handler = new DictionarySectionHandler();
						// Only the first matching element is used; any later assemblySettings
						// sections are ignored.
						return( (IDictionary) handler.Create(null, null, node) );
					}
				}
			}
			catch
			{
			}
			
			return( null );
		}

		// This version of GetConfig lets you specify a config file to open instead of trying to guess what it is.
		public static IDictionary GetConfig(string cfgFile) 
		{
			XmlDocument doc;
			XmlNodeList nl;
			DictionarySectionHandler handler;

			try
			{
				//now load the document
				doc = new XmlDocument();
                // A null resolver keeps the reader from following external references in the
                // config file.
				using (XmlTextReader reader = new XmlTextReader(cfgFile) { XmlResolver = null })
					doc.Load(reader);
				
				// Want to be flexible in case the app/assembly that is doing the reading 
				// doesn't define the assemblySettings config section.

				nl = doc.GetElementsByTagName("assemblySettings");
				foreach (XmlNode node in nl)
				{
					if (node.LocalName == "assemblySettings")
					{
						handler = new DictionarySectionHandler();
						return( (IDictionary) handler.Create(null, null, node) );
					}
				}
			}
			catch
			{
			}
			
			return( null );
		}

	}

}

/*
 * Keeps the program's settings as values under HKEY_CURRENT_USER\Software\DalviVan, with one
 * getter and one setter per setting. Each getter reads its value only on its first call. If the
 * value is absent, the getter writes a default into the registry, and it caches the result in a
 * static field guarded by a flag so later calls skip the registry. Setters write the registry and
 * update the cached field at once. All access goes through one key, opened or created lazily by
 * GetDalviVanKey.
 */
using Microsoft.Win32;
using System;
using System.IO;
namespace GarneLio
{
	public class DalviVanRegistry
	{
		/// <summary>
		/// Opened with write access on first use and held for the life of the process; every getter
		/// and setter goes through it.
		/// </summary>
		private static RegistryKey dalvivanKey;
		/// <summary>
		/// One flag per setting; while it is false the getter reads the registry. Setters leave the
		/// flags alone, so a getter called after a setter either returns the cached value or
		/// re-reads the value the setter just wrote.
		/// </summary>
		private static bool urlInitialized = false;
		private static bool portInitialized = false;
		private static bool extIpInitialized = false;
		private static bool extPortInitialized = false;
		private static bool loggingInitialized = false;
		private static bool logDirInitialized = false;

		private static string sUrl;
		private static int sPort;
		private static string sExtIp;
		private static int sExtPort;
		private static bool sLogging;
		private static string sLogDir;
		
		private DalviVanRegistry ()
		{
		}
		

		public static int GetPort ()
		{
			if (!portInitialized) 
			{
				Logger.log("port not initialized");
				RegistryKey key = GetDalviVanKey ();
				object value = key.GetValue ("port");
				Logger.log("obtained port from registry " + value);
				if (value == null) 
				{
					Logger.log("initializing port value in registry");
					key.SetValue ("port", 9090, RegistryValueKind.DWord);
					value = key.GetValue ("port");
				}
				// DWORD values come back boxed as int, so the cast holds for the default 9090 and
				// for values written by SetPort; a value of another kind stored under this name
				// would make the cast throw.
				sPort = (int)value;
				Logger.log("port is now " + sPort);
				portInitialized = true;
			}
			return sPort;
		}
		
				
		public static string GetUrl ()
		{
			if (!urlInitialized) 
			{
				RegistryKey key = GetDalviVanKey ();
				object value = key.GetValue ("url");
				if (value == null) 
				{
					// The default is written and then read back, so the cache holds exactly what
					// the registry now stores.
					key.SetValue ("url", "http://config-host.example/userconfig", RegistryValueKind.String);
					value = key.GetValue ("url");
				}
				sUrl = (string)value;
				urlInitialized = true;
			}
			return sUrl;
		}

		public static int GetExtPort ()
		{
			if (!extPortInitialized) 
			{
				RegistryKey key = GetDalviVanKey ();
				object value = key.GetValue ("extender port");
				if (value == null) 
				{
					key.SetValue ("extender port", 4998, RegistryValueKind.DWord);
					value = key.GetValue ("extender port");
				}
				sExtPort =  (int) value;
				extPortInitialized = true;
			}
			return sExtPort;
		}
			
		public static string GetExtIp ()
		{
			if (!extIpInitialized) 
			{
				RegistryKey key = GetDalviVanKey ();
				object value = key.GetValue ("extender ip");
				if (value == null) 
				{
					key.SetValue ("extender ip", "192.168.1.70", RegistryValueKind.String);
					value = key.GetValue ("extender ip");
				}
				sExtIp = (string)value;
				extIpInitialized = true;
			}
			return sExtIp;
		}
		
		public static bool GetLogging ()
		{
			if (!loggingInitialized) 
			{
				RegistryKey key = GetDalviVanKey ();
				object value = key.GetValue ("logging");
				if (value == null) 
				{
					key.SetValue ("logging", "false", RegistryValueKind.String);
					value = key.GetValue ("logging");
				}
				// The setting is stored as text, and Convert.ToBoolean parses it without regard to
				// case. Both the default "false" and the "True" or "False" written by SetLogging
				// therefore read back correctly.
				sLogging = (Convert.ToBoolean (value));
				loggingInitialized = true;
			}
			return sLogging;
		}
		
		public static string GetLogDir ()
		{
			if (!logDirInitialized) 
			{
				RegistryKey key = GetDalviVanKey ();
				
				object value = key.GetValue ("logDir");
				if (value == null) 
				{
					// With no stored directory, the user's temp folder becomes the default and is
					// saved.
					String userFolder = System.IO.Path.GetTempPath();
					key.SetValue ("logDir", userFolder, RegistryValueKind.String);
					value = key.GetValue ("logDir");
				}
				sLogDir = (string)value;
				logDirInitialized = true;
			}
			return sLogDir;
		}
		
		public static string GetLogFile()
		{
			// Not cached itself: rebuilt on each call from GetLogDir, which is cached.
			String logFile = GetLogDir() + "\\DalviVan.log";
			return logFile;			
		}
		
		public static void SetPort (int port)
		{
			RegistryKey key = GetDalviVanKey ();
			key.SetValue ("port", port, RegistryValueKind.DWord);
			sPort = port;
		}
		
		public static void SetUrl (string url)
		{
			RegistryKey key = GetDalviVanKey ();
			key.SetValue ("url", url, RegistryValueKind.String);
			sUrl = url;
		}
		
		public static void SetExtPort (int port)
		{
			RegistryKey key = GetDalviVanKey ();
			key.SetValue ("extender port", port, RegistryValueKind.DWord);
			sExtPort = port;
		}
		
		public static void SetExtIp (string ip)
		{
			RegistryKey key = GetDalviVanKey ();
			key.SetValue ("extender ip", ip, RegistryValueKind.String);
			sExtIp = ip;
		}
		
		public static void SetLogging (bool logging)
		{
			RegistryKey key = GetDalviVanKey ();
			// Stored as the text of bool.ToString, "True" or "False", which GetLogging turns back
			// into a bool.
			key.SetValue ("logging", logging.ToString (), RegistryValueKind.String);
			sLogging = logging;
		}
		
		public static void SetLogDir (string logDir)
		{
			RegistryKey key = GetDalviVanKey ();
			key.SetValue ("logDir", logDir, RegistryValueKind.String);
			sLogDir = logDir;
		}	

		private static void createDalviVanKey ()
		{
			// Reached only when OpenSubKey found no DalviVan key; CreateSubKey creates it with
			// read-write access to the whole subtree.
			RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey ("Software", true);
			dalvivanKey = softwareKey.CreateSubKey ("DalviVan", RegistryKeyPermissionCheck.ReadWriteSubTree);
		}
		
		private static RegistryKey GetDalviVanKey ()
		{
			// The first call tries to open an existing key for writing. A null result after that
			// means the key does not exist, so it is created. Later calls return the cached key.
			if (dalvivanKey == null) 
			{
				RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey ("Software", true);
				dalvivanKey = softwareKey.OpenSubKey ("DalviVan", true);
			}
			if (dalvivanKey == null) 
			{
				createDalviVanKey();
			}
			return dalvivanKey;
		}	

	}
}

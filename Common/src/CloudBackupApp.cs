using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Common.Utility;

namespace Prisafen.CloudBackup.Common
{
	/// <summary>
	/// Meta-dane dotyczące tego, jaki to produkt (wersja)
	/// </summary>
	public static class CloudBackupApp
	{
		private const string MailBackupTypeText = "mail-backup";
		private const string DefaultCultureName = "pl-PL";
		private const string DefaultBackendDomain = "cloudbackupnazwa.pl";
		private static Dictionary<string, string> _cache;

		public static string UserSystemUICulture;

		/// <summary>
		/// Runs once per process and caches the app type up front, so every later MailBackup read
		/// is served from the cache.
		/// </summary>
		static CloudBackupApp() 
		{
			_cache = new Dictionary<string, string>();
			ReadResourceText(_appType);
		}
		
		/// <summary>
		/// Czy plik backupu poczty
		/// </summary>
		public static bool MailBackup
		{
			get
			{
				string appType = ReadResourceText(_appType);
				// The comparison ignores case, so "Mail-Backup" also counts. An empty or missing
				// resource means this is not the mail edition.
				return !string.IsNullOrEmpty(appType) && 
				       MailBackupTypeText.Equals(appType, StringComparison.OrdinalIgnoreCase);
			}
		}
		
		/// <summary>
		/// Kultura aplikacji (np. w jakim oddziale jest uruchamiany backup)
		/// </summary>
		public static string CloudBackupAppCultureName
		{
			get
			{
				string cultureName = ReadResourceText(_cultureName);
				
				// A missing or blank culture resource falls back to the default culture.
				if(string.IsNullOrEmpty(cultureName))
					return DefaultCultureName;
				
				return cultureName;
			}
		}
		
		/// <summary>
		/// Domena panelu kliencilego Backupy właściwe dla danego oddziału
		/// </summary>
		public static string CloudBackupAppBackendDomain
		{
			get
			{
				string backendDomain = ReadResourceText(_backendDomain);
				
				// A missing or blank domain resource falls back to the default backend domain.
				if(string.IsNullOrEmpty(backendDomain))
					return DefaultBackendDomain;
				
				return backendDomain;
			}
		}
		
		#region read embedded resource text

		/// <summary>
		/// Typ aplikacji
		/// </summary>
		private const string _appType = "CloudBackupAppType.txt";

		/// <summary>
		/// Kultura aplikacji
		/// </summary>
		private const string _cultureName = "CloudBackupCulture.txt";

		/// <summary>
		/// Domena panelu kliencilego właściwe dla danego oddziału
		/// </summary>
		private const string _backendDomain = "CloudBackupBackendDomain.txt";
		
		
		/// <summary>
		/// Reads a text file embedded under the Resources namespace and caches it by name, so each
		/// resource is read at most once per process. A missing or unreadable resource gives an
		/// empty string, and that empty string is cached too.
		/// </summary>
		private static string ReadResourceText(string name)
		{
			string result;
			if(_cache.TryGetValue(name, out result))
				return result;
			
			try
			{
				// przygotowujemy nazwę zasobu
				string fileName = "Prisafen.CloudBackup.Common.Resources." + name;
				// otwieramy strumień
				using(Stream currentStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName))
				{
					// otwieramy czytnik strumienia
					using(StreamReader reader = new StreamReader(currentStream))
					{
						result = reader.ReadToEnd();
					}
				}
			}
			catch
			{
				// try-catch now is just workaround for missing plugin build files
			}
			
			// Whitespace-only content becomes empty so callers can test it with IsNullOrEmpty.
			// Other content is trimmed, so a trailing newline in the resource file does not break
			// comparisons.
			result = string.IsNullOrWhiteSpace(result) ? "" : result.Trim();
			_cache[name] = result;
			
			// zwracamy wynik
			return result;
		}

		#endregion
	}
}

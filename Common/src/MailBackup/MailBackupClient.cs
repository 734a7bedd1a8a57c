using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Common;
using Common.Utility;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Prisafen.CloudBackup.Common.Encryption;

namespace Prisafen.CloudBackup.Common.MailBackup
{
	/// <summary>
	/// Klasa bazowa interfejsu pocztowego
	/// </summary>
	public abstract class MailBackupClient: IMailClient, IDisposable
	{
		#region fields

		private readonly string _username;
		private readonly string _password;
		private readonly string _host;
		private readonly int _port;
		private readonly string _encryption;
		
		/// <summary>
		/// Format znaków dozwolonych w katalogu
		/// </summary>
		protected string AllowedCharsPattern = @"[^A-Za-z0-9ąćęłńóśźżĄĘŁŃÓŚŹŻ ~`!@#$%^&*()_\-+=|{}:;'\[\],.\<\>?]+";
		/// <summary>
		/// Zamiennik wykrytych znaków, które nie pasują do definicji AllowedCharsPattern
		/// </summary>
		protected char ReplacementChar = '_';
		/// <summary>
		/// Separator katalogu.
		/// </summary>
		protected char FolderSeparator = '/';
		/// <summary>
		/// Zamienia strukturę katalogów na płaską.
		/// </summary>
		public bool FlatDirectoryStructure = false;
		
		private bool _disposed = false;
		
		#endregion fields

		#region init & dispose

		/// <summary>
		/// Konstruktor
		/// </summary>
		protected MailBackupClient()
		{
		}
		
		/// <summary>
		/// Konstruktor
		/// </summary>
		protected MailBackupClient(Dictionary<string, string> options)
		{
			// Every option is optional. A missing key leaves the field null, or leaves the port at
			// whatever ParseIntOption returns.
			if(options.ContainsKey("mail-client-user-name"))
				_username = options["mail-client-user-name"];
			
			if(options.ContainsKey("mail-client-user-password"))
			{
				//backup uruchamia się z hasłem zaszyfowanym zwykłym szyfrem używanym w konfiguracji (CloudBackupConfiguration)
				var encryption = new CloudBackupEncryption();
				// Decrypted with an empty salt, matching the way the configuration stores the
				// password.
				_password = encryption.Decrypt(options["mail-client-user-password"], string.Empty);
			}
			
			if(options.ContainsKey("mail-client-host"))
				_host = options["mail-client-host"];

			_port = global::Common.Utility.Utility.ParseIntOption(options, "mail-client-port");

			if(options.ContainsKey("mail-client-encryption"))
				_encryption = options["mail-client-encryption"];
		}

		public void Connect(CancellationToken cancellationToken = default(CancellationToken))
		{
			// Must be set before Connect, because the protocol list applies when the TLS handshake
			// is made.
			Client.SslProtocols =  SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
			
			// Only "ssl-tls" (TLS from the start) and "start-tls" (upgrade with STARTTLS, refused
			// when the server does not offer it) open a connection here.
			if(_encryption == "ssl-tls")
				Client.Connect(_host, _port, true, cancellationToken);
			else if(_encryption == "start-tls")
				Client.Connect(_host, _port, SecureSocketOptions.StartTls, cancellationToken);

			Client.Authenticate(_username, _password, cancellationToken);
		}

		public void Disconnect()
		{
			Client.Disconnect(true);
		}

		/// <summary>
		/// Tworzy listę wszystkich folderów ze ścieżki path, zaczynając od najgłębszego.
		/// </summary>
		public virtual IList<MailFolder> CreateMailFolderList(string path)
		{
			return CreateFolderList(path);
		}
		
		/// <summary>
		/// Tworzy listę wszystkich folderów ze ścieżki path, zaczynając od najgłębszego, z możliwością wycinania katalogu inbox z początku ścieżek.
		/// </summary>
		protected IList<MailFolder> CreateMailFolderList(string path, bool trimInbox)
		{
			if (!trimInbox)
				return CreateFolderList(path);

			var inboxFolderName = GetInboxFolderName();
			
			var inboxFolderNameLower = inboxFolderName.ToLower();
			// The first path segment is split on the OS directory separator, the same input format
			// that CreateFolderList expects.
			var pathContainsInbox = path.Split(Path.DirectorySeparatorChar)[0].ToLower() == inboxFolderNameLower;
			
			var list = CreateFolderList(path);
			foreach (var el in list)
			{
				var elIsInbox = el.FullFolderName.ToLower() == inboxFolderNameLower;
				// The inbox entry itself is kept. Other entries lose the inbox prefix. For
				// example, "INBOX\a\b" gives "a/b" with parent "a", then "a" with an empty parent,
				// then "INBOX".
				if(pathContainsInbox && !elIsInbox)
				{
					el.ParentFolderFullName = TrimStartInboxPath(el.ParentFolderFullName, inboxFolderName);

					el.FullFolderName = TrimStartInboxPath(el.FullFolderName, inboxFolderName);

					if (string.IsNullOrEmpty(el.ParentFolderFullName))
						el.FolderName = TrimStartInboxPath(el.FolderName, inboxFolderName);
				}
			}
			
			return list;
		}
		
		/// <summary>
		/// Dodaje na początku ścieżki katalog Inbox, jeżeli ścieżka nie zaczyna się od jego nazwy.
		/// Dla pustej ścieżki zwraca nazwę katalogu Inbox.
		/// </summary>
		protected string AddInboxPath(string path, string inboxFolderName)
		{
			// Example: "" gives "INBOX", and "Work" gives "INBOX/Work". "inbox/x" is returned as
			// is, because the check ignores case.
			if(string.IsNullOrEmpty(path))
				return inboxFolderName;
			
			var pathLower = path.ToLower();
			if(!(pathLower + FolderSeparator).StartsWith(inboxFolderName.ToLower() + FolderSeparator))
			{
				var folderPath = new StringBuilder();
				
				folderPath.Append(ReplaceNotAllowedChars(inboxFolderName)).
					Append(FolderSeparator).
					Append(path);
				
				return folderPath.ToString();
			}
			return path;
		}
		
		/// <summary>
		/// Example with inbox "INBOX": "INBOX/Work" gives "Work", "INBOX" gives "", and "Sent" is
		/// returned unchanged. The prefix test ignores case.
		/// </summary>
		protected string TrimStartInboxPath(string path, string inboxFolderName)
		{
			var pathLower = path.ToLower();
			
			var folderNameLength = inboxFolderName.Length;
			var separatorLength = 1;
			var fromLength = folderNameLength + separatorLength;
			
			if((pathLower + FolderSeparator).StartsWith(inboxFolderName.ToLower() + FolderSeparator))
			{
				if(path.Length > fromLength)
					return path.Substring(fromLength);
				else if(path.Length == folderNameLength) 
					return path.Substring(folderNameLength);
			}
			
			return path;
		}
		
		/// <summary>
		/// Metoda do zastąpienia znaków niedozwolonych w regex AllowedCharsPattern
		/// </summary>
		public string ReplaceNotAllowedChars(string value)
        {
			// The trailing '+' turns each run of disallowed characters into a single '_'. '/' is
			// not allowed, so the method must be applied to each segment before joining.
			return Regex.Replace(value, AllowedCharsPattern, ReplacementChar.ToString());
        }
		
		/// <summary>
		/// Zwraca ścieżkę podzieloną zgodnie z separatorem
		/// </summary>
		public string[] SplitFolderPath(string path)
		{
			if(path == null)
				throw new ArgumentNullException("path");

			// Splits on FolderSeparator, not on the OS separator that CreateFolderList uses.
			return path.Split(FolderSeparator);
		}
		
		/// <summary>
		/// Łączy scieżkę
		/// </summary>
		public string BuildFolderPath(string[] items)
		{
			if(items == null)
				throw new ArgumentNullException("items");

			var path = new StringBuilder();
			foreach(var x in items)
			{
				// Each item is sanitized first, so ["a","b/c"] gives "a/b_c". An empty array gives
				// "".
				path.Append(this.ReplaceNotAllowedChars(x)).Append(FolderSeparator);
			}
			
			return path.ToString().TrimEnd(FolderSeparator);
		}
		
		private IList<MailFolder> CreateFolderList(string path)
		{
			var folders = new List<MailFolder>();
			
			// A root-only or empty path yields an empty list, not a single nameless folder.
			if(string.IsNullOrEmpty(path) || 
			   path == Path.DirectorySeparatorChar.ToString() || 
			   path == Path.AltDirectorySeparatorChar.ToString())
				return folders;
			
			var splitedPath = path.Split(Path.DirectorySeparatorChar);
			// Walks from the deepest segment up. For example, "a\b\c" gives c (a/b/c), then b
			// (a/b), then a.
			for(var i = splitedPath.Length - 1; i >= 0; i--)
			{
				var folder = new MailFolder()
				{
					ParentFolderFullName = string.Empty,
					FolderName = this.ReplaceNotAllowedChars(splitedPath[i])
				};
				
				var parentPath = new StringBuilder();
				for(var j = 0; j < i; j++)
				{
					parentPath.Append(this.ReplaceNotAllowedChars(splitedPath[j])).Append(FolderSeparator);
				}
				folder.ParentFolderFullName = parentPath.ToString().TrimEnd(FolderSeparator);
				
				if(string.IsNullOrEmpty(folder.ParentFolderFullName))
				{
					folder.FullFolderName = folder.FolderName;
				}
				else
				{
					folder.FullFolderName = folder.ParentFolderFullName + FolderSeparator + folder.FolderName;
				}
				
				if(this.FlatDirectoryStructure)
				{
					folder.ParentFolderFullName = string.Empty;
					// With the default separator, sanitizing already turns '/' into '_'. The
					// Replace covers subclasses that use an allowed separator character. Example:
					// "a/b/c" becomes "a_b_c".
					var normalized = this.ReplaceNotAllowedChars(folder.FullFolderName).Replace(FolderSeparator, ReplacementChar);
					folder.FullFolderName = normalized;
					folder.FolderName = normalized;
				}

				folders.Add(folder);
			}
			
			return folders;
		}

		#endregion init & dispose

		
		#region MailClient implementation
		
		public abstract string ClientName { get; }
		
		public abstract event EventHandler<ProgressArgs> Progress;

		protected abstract IMailService Client { get; }

		public abstract IMailFolder GetRootFolder();

		public abstract IMailFolder GetInboxFolder();
		
		public abstract string GetInboxFolderName();

		/// <summary>
		/// Zwraca cała hierarchie folderów obecnych na koncie.
		/// </summary>
		/// <returns>Tree of IMailFolders and their message count.</returns>
		public abstract Tree<MailFolderInfo> GetAllFolders();
		
		public abstract IMailFolder GetFolderByFullName(string fullName);
		
		public abstract IMailFolder GetFolderByName(string parentFullName, string name);
		
		public abstract IMailFolder GetFolderByName(IMailFolder folder, string name);
		
		public abstract IMailFolder GetSpecialFolder(SpecialFolder folder);
		
		public abstract IMailFolder CreateFolderIfNotExists(string parentFullName, string name);

		public abstract IMailFolder CreateFolderIfNotExists(IMailFolder parentFolder, string name);

		public abstract List<MailMessageInfo> GetEntireMessages(MailFolderInfo folder);

		public abstract List<MailMessageInfo> GetMessages(MailFolderInfo folder);
		
		public abstract IList<UniqueId> SearchMessage(IMailFolder folder, MimeMessage message);
		
		public abstract IList<UniqueId> SearchMessageWithRetry(IMailFolder folder, MimeMessage message, int retries);
		
		public abstract bool MessageExists(IMailFolder folder, MimeMessage message);
		
		public abstract char GetSeparator();
		
		/// <summary>
		/// Zwraca nazwę zastępczą dla zarezerwowanej nazwy folderu
		/// </summary>
		public abstract string GetReplacementReservedFolderName(string name);

		#endregion MailClient implementation
		
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
        /// For overriding dispose method for inheriting classes
        /// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Makes Dispose safe to call more than once; the client is disposed only on the first
			// call.
			if(_disposed) return;

			if(disposing)
				Client?.Dispose();

			_disposed = true;
		}
	}
}

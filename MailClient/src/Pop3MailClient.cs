/*
 * Gives the backup a POP3 mailbox through one MailKit Pop3Client. POP3 has no folders, so the
 * whole mailbox appears as a single folder named INBOX, backed by a proxy object. Lookups of any
 * other folder give null, while creating folders or searching throws NotSupportedException.
 * GetMessages downloads every message by index.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MailKit;
using MailKit.Net.Pop3;
using MimeKit;
using Prisafen.CloudBackup.Common.MailBackup;

namespace Prisafen.CloudBackup.MailClient
{
	/// <summary>
	/// Klient POP3: tylko skrzynka odbiorcza, bez tworzenia folderów i dopisywania wiadomości.
	/// </summary>
	public class Pop3MailClient : MailBackupClient
	{
		private const string InboxName = "INBOX";

		private readonly Pop3Client _client = new Pop3Client();

		/// <summary>
		/// One proxy per client; only its names and separator work, so code that opens it, reads
		/// its count or lists its subfolders throws.
		/// </summary>
		private readonly IMailFolder _inbox = InboxFolder.Create();

		public Pop3MailClient(Dictionary<string, string> options) : base(options)
		{
		}

		public override string ClientName => "pop3";

		public override event EventHandler<ProgressArgs> Progress;

		protected override IMailService Client => _client;

		public override IMailFolder GetRootFolder() => _inbox;

		public override IMailFolder GetInboxFolder() => _inbox;

		public override string GetInboxFolderName() => InboxName;

		public override Tree<MailFolderInfo> GetAllFolders()
		{
			var tree = new Tree<MailFolderInfo>();
			tree.Add(new MailFolderInfo { Folder = _inbox, MessageCount = _client.Count, Path = InboxName });
			return tree;
		}

		/// <summary>
		/// Case-sensitive, so "Inbox" gives null.
		/// </summary>
		public override IMailFolder GetFolderByFullName(string fullName) => fullName == InboxName ? _inbox : null;

		/// <summary>
		/// Only a top-level lookup of INBOX can succeed.
		/// </summary>
		public override IMailFolder GetFolderByName(string parentFullName, string name) => string.IsNullOrEmpty(parentFullName) ? GetFolderByFullName(name) : null;

		public override IMailFolder GetFolderByName(IMailFolder folder, string name) => null;

		public override IMailFolder GetSpecialFolder(SpecialFolder folder) => null;

		public override IMailFolder CreateFolderIfNotExists(string parentFullName, string name) => throw new NotSupportedException("POP3 can't create folders");

		public override IMailFolder CreateFolderIfNotExists(IMailFolder parentFolder, string name) => throw new NotSupportedException("POP3 can't create folders");

		public override List<MailMessageInfo> GetEntireMessages(MailFolderInfo folder) => GetMessages(folder);

		public override List<MailMessageInfo> GetMessages(MailFolderInfo folder)
		{
			var result = new List<MailMessageInfo>();
			var count = _client.Count;
			// With UIDL each message keeps a server id across sessions. Otherwise its 0-based
			// index is used, e.g. "2" for the third message, which changes when earlier messages
			// are removed.
			var uids = _client.Capabilities.HasFlag(Pop3Capabilities.UIDL) ? _client.GetMessageUids() : null;
			for (var i = 0; i < count; i++)
			{
				// Downloads the whole message; all messages stay in memory until the list is
				// returned.
				var message = _client.GetMessage(i);
				result.Add(new MailMessageInfo
				{
					UniqueId = uids != null ? uids[i] : i.ToString(),
					HeaderList = message.Headers,
					Message = message,
					Path = folder.Path
				});
				// For 2 messages the values are 0.5 and 1.
				Progress?.Invoke(this, new ProgressArgs((float)(i + 1) / count));
			}
			return result;
		}

		public override IList<UniqueId> SearchMessage(IMailFolder folder, MimeMessage message) => throw new NotSupportedException("POP3 can't search");

		/// <summary>
		/// The retry count is ignored; this always throws like SearchMessage.
		/// </summary>
		public override IList<UniqueId> SearchMessageWithRetry(IMailFolder folder, MimeMessage message, int retries) => SearchMessage(folder, message);

		/// <summary>
		/// Always throws, so there is no duplicate check on POP3.
		/// </summary>
		public override bool MessageExists(IMailFolder folder, MimeMessage message) => SearchMessage(folder, message).Count > 0;

		public override char GetSeparator() => '/';

		public override string GetReplacementReservedFolderName(string name) => name;

		/// <summary>
		/// The inbox as a folder object: it answers its names and supports nothing else.
		/// </summary>
		public class InboxFolder : DispatchProxy
		{
			/// <summary>
			/// DispatchProxy.Create routes every IMailFolder call on the returned object through
			/// Invoke below.
			/// </summary>
			public static IMailFolder Create() => Create<IMailFolder, InboxFolder>();

			protected override object Invoke(MethodInfo targetMethod, object[] args)
			{
				switch (targetMethod.Name)
				{
				// Property getters arrive named get_ plus the property name.
				case "get_Name":
				case "get_FullName":
					return InboxName;
				// Matches GetSeparator.
				case "get_DirectorySeparator":
					return '/';
				case "ToString":
					return InboxName;
				default:
					// For example Open, Count or GetSubfolders end here.
					throw new NotSupportedException("POP3 has only the inbox: " + targetMethod.Name);
				}
			}
		}
	}
}

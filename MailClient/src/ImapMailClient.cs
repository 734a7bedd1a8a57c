/*
 * Gives the backup access to an IMAP account through one MailKit ImapClient, which must be
 * connected and logged in before any folder call. The folder tree starts at the account's first
 * personal namespace and keeps only selectable folders, each with a message count from a STATUS
 * request. GetMessages opens one folder read-only and downloads every message whole. Lookups by
 * name list a parent's direct subfolders, and messages are matched by Message-Id, subject or send
 * date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Prisafen.CloudBackup.Common.MailBackup;

namespace Prisafen.CloudBackup.MailClient
{
	/// <summary>
	/// Klient IMAP: drzewo folderów konta, pobieranie, wyszukiwanie i tworzenie folderów.
	/// </summary>
	public class ImapMailClient : MailBackupClient
	{
		private readonly ImapClient _client = new ImapClient();

		public ImapMailClient(Dictionary<string, string> options) : base(options)
		{
		}

		public override string ClientName => "imap";

		public override event EventHandler<ProgressArgs> Progress;

		protected override IMailService Client => _client;

		/// <summary>
		/// Throws when the server reports no personal namespace, since index 0 then does not exist.
		/// </summary>
		public override IMailFolder GetRootFolder() => _client.GetFolder(_client.PersonalNamespaces[0]);

		public override IMailFolder GetInboxFolder() => _client.Inbox;

		public override string GetInboxFolderName() => _client.Inbox.FullName;

		public override Tree<MailFolderInfo> GetAllFolders()
		{
			var tree = new Tree<MailFolderInfo>();
			AddSubfolders(tree, GetRootFolder());
			return tree;
		}

		/// <summary>
		/// Folders that can't be selected are left out; their subfolders go to the nearest parent.
		/// </summary>
		private void AddSubfolders(Tree<MailFolderInfo> node, IMailFolder folder)
		{
			foreach (var sub in folder.GetSubfolders(false))
			{
				var child = node;
				// If "[Gmail]" is NoSelect, "[Gmail]/Sent Mail" goes directly under the node
				// "[Gmail]" would have had. The server separator becomes the local one, so
				// "INBOX.Work" with separator '.' becomes "INBOX/Work" on Linux.
				if (!sub.Attributes.HasFlag(FolderAttributes.NoSelect) && !sub.Attributes.HasFlag(FolderAttributes.NonExistent))
				{
					sub.Status(StatusItems.Count);
					child = node.Add(new MailFolderInfo
					{
						Folder = sub,
						MessageCount = sub.Count,
						Path = sub.FullName.Replace(sub.DirectorySeparator, Path.DirectorySeparatorChar)
					});
				}
				AddSubfolders(child, sub);
			}
		}

		public override IMailFolder GetFolderByFullName(string fullName) => _client.GetFolder(fullName);

		/// <summary>
		/// Null when the folder, or its parent, does not exist.
		/// </summary>
		public override IMailFolder GetFolderByName(string parentFullName, string name)
		{
			try
			{
				// A null or empty parent means the namespace root. An unknown parent throws
				// FolderNotFoundException in GetFolder, and an unknown child gives null from the
				// overload below.
				return GetFolderByName(string.IsNullOrEmpty(parentFullName) ? GetRootFolder() : _client.GetFolder(parentFullName), name);
			}
			catch (FolderNotFoundException)
			{
				return null;
			}
		}

		/// <summary>
		/// Compares Name exactly and case-sensitively among direct children only, listing them from
		/// the server on every call.
		/// </summary>
		public override IMailFolder GetFolderByName(IMailFolder folder, string name)
			=> folder.GetSubfolders(false).FirstOrDefault(x => x.Name == name);

		/// <summary>
		/// GetFolder(SpecialFolder) needs SPECIAL-USE or XLIST, so without either capability this
		/// returns null instead of calling it.
		/// </summary>
		public override IMailFolder GetSpecialFolder(SpecialFolder folder)
			=> (_client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0 ? _client.GetFolder(folder) : null;

		public override IMailFolder CreateFolderIfNotExists(string parentFullName, string name)
			=> CreateFolderIfNotExists(string.IsNullOrEmpty(parentFullName) ? GetRootFolder() : _client.GetFolder(parentFullName), name);

		public override IMailFolder CreateFolderIfNotExists(IMailFolder parentFolder, string name)
			=> GetFolderByName(parentFolder, name) ?? parentFolder.Create(name, true);

		public override List<MailMessageInfo> GetEntireMessages(MailFolderInfo folder) => GetMessages(folder);

		public override List<MailMessageInfo> GetMessages(MailFolderInfo folder)
		{
			var result = new List<MailMessageInfo>();
			folder.Folder.Open(FolderAccess.ReadOnly);
			var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.Headers;
			// Labels are requested only from servers with X-GM-EXT-1; elsewhere GmailLabels stays
			// unset.
			if (_client.Capabilities.HasFlag(ImapCapabilities.GMailExt1))
				items |= MessageSummaryItems.GMailLabels;
			// Indexes 0 to -1 mean every message. Each one is then downloaded separately by UID
			// and held in memory until the list is returned.
			var summaries = folder.Folder.Fetch(0, -1, items);
			foreach (var summary in summaries)
			{
				result.Add(new MailMessageInfo
				{
					UniqueId = summary.UniqueId.ToString(),
					HeaderList = summary.Headers,
					Flags = summary.Flags,
					Envelope = summary.Envelope,
					GmailLabels = summary.GMailLabels,
					InternalDate = summary.InternalDate,
					SaveDate = summary.SaveDate,
					Message = folder.Folder.GetMessage(summary.UniqueId),
					Path = folder.Path
				});
				// For 4 messages the values are 0.25, 0.5, 0.75 and 1; an empty folder raises
				// none, so the division never sees zero.
				Progress?.Invoke(this, new ProgressArgs((float)result.Count / summaries.Count));
			}
			folder.Folder.Close();
			return result;
		}

		/// <summary>
		/// Finds the message by its Message-Id; without one by its subject, or without a subject by
		/// the day it was sent. The folder must be open.
		/// </summary>
		public override IList<UniqueId> SearchMessage(IMailFolder folder, MimeMessage message)
			=> folder.Search(!string.IsNullOrEmpty(message.MessageId) ? SearchQuery.HeaderContains("Message-Id", message.MessageId)
				: !string.IsNullOrEmpty(message.Subject) ? SearchQuery.SubjectContains(message.Subject)
				: SearchQuery.SentOn(message.Date.Date));

		/// <summary>
		/// Each IMAP-related failure is swallowed while attempt is below retries, and the search is
		/// repeated at once. With retries 2 there are at most three attempts, and the third one's
		/// exception propagates. Other exceptions propagate immediately.
		/// </summary>
		public override IList<UniqueId> SearchMessageWithRetry(IMailFolder folder, MimeMessage message, int retries)
		{
			for (var attempt = 0; ; attempt++)
			{
				try
				{
					return SearchMessage(folder, message);
				}
				catch (Exception ex) when (attempt < retries && MailHelper.CheckIfExceptionIsImapRelated(ex))
				{
				}
			}
		}

		/// <summary>
		/// Any match counts, so a subject or date search can also match a different message.
		/// </summary>
		public override bool MessageExists(IMailFolder folder, MimeMessage message) => SearchMessage(folder, message).Count > 0;

		public override char GetSeparator() => GetRootFolder().DirectorySeparator;

		public override string GetReplacementReservedFolderName(string name) => name;
	}
}

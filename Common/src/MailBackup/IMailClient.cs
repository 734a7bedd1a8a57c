/*
 * Declares what each mail client plug-in must offer: connecting, reading the folder tree and one
 * folder's messages, splitting and joining folder paths, and finding or creating folders and
 * messages on the server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MailKit;
using MimeKit;

namespace Prisafen.CloudBackup.Common.MailBackup
{
	/// <summary>
	/// A mail client plug-in, found by MailClientLoader under its ClientName.
	/// </summary>
	public interface IMailClient : IDisposable
	{
		string ClientName { get; }
		/// <summary>
		/// The IMAP and POP3 clients raise this from GetMessages after each message, with the share
		/// read so far, ending at 1; an empty folder raises nothing.
		/// </summary>
		event EventHandler<ProgressArgs> Progress;
		void Connect(CancellationToken cancellationToken = default(CancellationToken));
		void Disconnect();
		Tree<MailFolderInfo> GetAllFolders();
		List<MailMessageInfo> GetMessages(MailFolderInfo folder);
		IList<MailFolder> CreateMailFolderList(string path);
		string[] SplitFolderPath(string path);
		string BuildFolderPath(string[] items);
		string GetReplacementReservedFolderName(string name);
		IMailFolder GetFolderByName(string parentFullName, string name);
		IMailFolder CreateFolderIfNotExists(IMailFolder parentFolder, string name);
		IMailFolder CreateFolderIfNotExists(string parentFullName, string name);
		bool MessageExists(IMailFolder folder, MimeMessage message);
	}
}

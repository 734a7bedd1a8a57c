/*
 * Holds what is gathered for one message: its unique id as text, folder path, headers, envelope,
 * optional flags and dates, label list and the full MIME message.
 */
using System;
using System.Collections.Generic;
using MailKit;
using MimeKit;

namespace Prisafen.CloudBackup.Common.MailBackup
{
	public class MailMessageInfo
	{
		public string UniqueId { get; set; }
		public HeaderList HeaderList { get; set; }
		public MessageFlags? Flags { get; set; }
		public Envelope Envelope { get; set; }
		public IList<string> GmailLabels { get; set; }
		public DateTimeOffset? InternalDate { get; set; }
		public DateTimeOffset? SaveDate { get; set; }
		public MimeMessage Message { get; set; }
		public string Path { get; set; }
	}
}

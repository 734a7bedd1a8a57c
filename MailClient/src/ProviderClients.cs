/*
 * Declares one client class per mail provider. Each one only renames an IMAP or POP3 client, so it
 * behaves exactly like ImapMailClient or Pop3MailClient. Plug-ins are found under their
 * ClientName, so every name here must be unique; the names follow the pattern protocol, dot,
 * provider.
 */
using System.Collections.Generic;

namespace Prisafen.CloudBackup.MailClient
{
	// Klienci dedykowani dostawcom, które zwraca MailHelper.GetClientName; działają jak ogólni klienci swojego protokołu.

	public class PrisafenImapClient : ImapMailClient { public PrisafenImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.prisafen"; }
	public class O12ImapClient : ImapMailClient { public O12ImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.o12"; }
	/// <summary>
	/// Gmail labels are fetched by ImapMailClient whenever the server reports X-GM-EXT-1, for every
	/// IMAP class alike, not because of this class.
	/// </summary>
	public class GmailImapClient : ImapMailClient { public GmailImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.gmail"; }
	public class OnetImapClient : ImapMailClient { public OnetImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.onet"; }
	public class InteriaImapClient : ImapMailClient { public InteriaImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.interia"; }
	public class OutlookImapClient : ImapMailClient { public OutlookImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.outlook"; }
	public class WpImapClient : ImapMailClient { public WpImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.wp"; }
	public class YandexImapClient : ImapMailClient { public YandexImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.yandex"; }
	public class GazetaImapClient : ImapMailClient { public GazetaImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.gazeta"; }
	public class IntImapClient : ImapMailClient { public IntImapClient(Dictionary<string, string> options) : base(options) { } public override string ClientName => "imap.int"; }

	/// <summary>
	/// Each POP3 class inherits the single INBOX folder and the NotSupportedException on folder
	/// creation and search.
	/// </summary>
	public class PrisafenPop3Client : Pop3MailClient { public PrisafenPop3Client(Dictionary<string, string> options) : base(options) { } public override string ClientName => "pop3.prisafen"; }
	public class O12Pop3Client : Pop3MailClient { public O12Pop3Client(Dictionary<string, string> options) : base(options) { } public override string ClientName => "pop3.o12"; }
	/// <summary>
	/// Not every provider has both protocols: gmail, onet, wp, yandex and gazeta appear here only
	/// with IMAP.
	/// </summary>
	public class InteriaPop3Client : Pop3MailClient { public InteriaPop3Client(Dictionary<string, string> options) : base(options) { } public override string ClientName => "pop3.interia"; }
	public class OutlookPop3Client : Pop3MailClient { public OutlookPop3Client(Dictionary<string, string> options) : base(options) { } public override string ClientName => "pop3.outlook"; }
	public class IntPop3Client : Pop3MailClient { public IntPop3Client(Dictionary<string, string> options) : base(options) { } public override string ClientName => "pop3.int"; }
}

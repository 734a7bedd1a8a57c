/*
 * Maps account settings to a mail client module name and classifies exceptions as mail-protocol
 * failures. The dictionary overload reads protocol and host from the options and passes them to
 * the string overload. That overload picks a provider-specific name by host suffix or by exact
 * host, and otherwise falls back to plain "imap" or "pop3".
 */
using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using Net = MailKit.Net;

namespace Prisafen.CloudBackup.Common.MailBackup
{
	/// <summary>
	/// Klasa pomocnicza.
	/// </summary>
	public static class MailHelper
	{
		public static string GetClientName(Dictionary<string, string> options)
		{
			string protocol;
			options.TryGetValue("mail-client-protocol", out protocol);
			string host;
			options.TryGetValue("mail-client-host", out host);
			
			return GetClientName(protocol, host);
		}

		/// <summary>
		/// Zwraca klienta pocztowego (z naszych katalogów).
		/// </summary>
		/// <param name="protocol">Protokół poczty (pop3 lub imap)</param>
		/// <param name="host">Host konta email. Jeżeli podana wartość to nie pusty string to zwraca dedykowanego klienta </param>
		public static string GetClientName(string protocol, string host)
		{
			if(string.IsNullOrEmpty(protocol))
				throw new ArgumentNullException("protocol");
			
			// Protocol must be exactly lowercase "imap" or "pop3", so "IMAP" is rejected.
			if(protocol != "imap" && protocol != "pop3")
				throw new ArgumentOutOfRangeException("protocol");
			
			var forImap = protocol == "imap";
			var defaultClient = forImap ? "imap" : "pop3";
			
			if(string.IsNullOrEmpty(host))
				return defaultClient;
			
			// My providers imap settings are similar for all their accounts. Therefore we are not checking other
			// provider account address specifically.
			if(host.EndsWith("prisafen.pl"))
				return forImap ? "imap.prisafen" : "pop3.prisafen";
			
			// The suffix checks run before the exact-host switch and are case-sensitive, matching
			// any host that ends with these characters.
			if(host.EndsWith("o12.pl"))
				return forImap ? "imap.o12" : "pop3.o12";

			// Exact matches use the trimmed host while the suffix checks above use it untrimmed,
			// so surrounding spaces defeat only the suffix checks.
			switch (host.Trim())
			{
			// Where a case gives one name, it is returned for both protocols.
			case "imap.gmail.com":
				return "imap.gmail";
			case "imap.poczta.onet.pl":
				return "imap.onet";
			case "poczta.interia.pl":
				return forImap ? "imap.interia" : "pop3.interia";
			case "outlook.office365.com":
				return forImap ? "imap.outlook" : "pop3.outlook";
			case "imap.wp.pl":
			case "poczta.o2.pl":
				return "imap.wp";
			case "imap.yandex.com":
				return "imap.yandex";
			case "imap.gazeta.pl":
				return "imap.gazeta";
			case "poczta.int.pl":
				return forImap ? "imap.int" : "pop3.int";
			default:
				return defaultClient;
			}
		}

		/// <summary>
		/// The "is" tests also match subclasses, so any exception derived from a listed MailKit,
		/// MimeKit or authentication type counts as mail-related.
		/// </summary>
		public static bool CheckIfExceptionIsImapRelated(Exception exc)
		{
			return exc is ServiceNotAuthenticatedException ||
			       exc is Net.Proxy.ProxyProtocolException ||
			       exc is ImapCommandException ||
			       exc is ImapProtocolException ||
			       exc is ProtocolException ||
			       exc is ServiceNotConnectedException ||
			       exc is CommandException ||
			       exc is MessageNotFoundException ||
			       exc is FolderNotFoundException ||
			       exc is FolderNotOpenException ||
			       exc is DigitalSignatureVerifyException ||
			       exc is CertificateNotFoundException ||
			       exc is MimeKit.Tnef.TnefException ||
			       exc is SslHandshakeException ||
			       exc is SaslException ||
			       exc is AuthenticationException;
		}
	}
}

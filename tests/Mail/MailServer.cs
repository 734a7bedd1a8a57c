using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Prisafen.CloudBackup.Common.Encryption;

namespace Backend.Tests.Mail;

/// <summary>The Dovecot that stubs/dovecot/start.sh runs; each test makes its own user there.</summary>
public static class MailServer
{
    public static readonly string Dir = Environment.GetEnvironmentVariable("MAIL_DIR") ?? "/tmp/backend-dovecot";
    public static readonly string ImapPort = Environment.GetEnvironmentVariable("MAIL_IMAP_PORT") ?? "10143";
    public static readonly string Pop3Port = Environment.GetEnvironmentVariable("MAIL_POP3_PORT") ?? "10110";

    /// <summary>The user start.sh makes, whom the wrong-password tests all try, so that Dovecot does not raise its delay for repeated failures.</summary>
    public const string WrongPasswordUser = "backup";

    /// <summary>New users, all written to the passwd file at once: Dovecot reads it again at most once a second.</summary>
    private static readonly Queue<string> s_users = CreateUsers(40);

    private static Queue<string> CreateUsers(int count)
    {
        var users = Enumerable.Range(0, count).Select(_ => "u" + Guid.NewGuid().ToString("N")[..12]).ToList();
        File.AppendAllLines(Path.Combine(Dir, "passwd"), users.Select(u => $"{u}:{{PLAIN}}secret::::::"));
        Thread.Sleep(1100);
        return new Queue<string>(users);
    }

    public static string NewUser()
    {
        lock (s_users) return s_users.Dequeue();
    }

    /// <summary>The options a backup's settings hold, the password encrypted as the configuration stores it.</summary>
    public static Dictionary<string, string> Options(string user, string protocol = "imap", string password = "secret") => new()
    {
        ["mail-client-protocol"] = protocol,
        ["mail-client-host"] = "127.0.0.1",
        ["mail-client-port"] = protocol == "imap" ? ImapPort : Pop3Port,
        ["mail-client-encryption"] = "start-tls",
        ["mail-client-user-name"] = user,
        ["mail-client-user-password"] = new CloudBackupEncryption().Encrypt(password, string.Empty),
    };

    public static MimeMessage Message(string subject)
    {
        var message = new MimeMessage { Subject = subject, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId() };
        message.From.Add(MailboxAddress.Parse("from@example.com"));
        message.To.Add(MailboxAddress.Parse("to@example.com"));
        message.Body = new TextPart("plain") { Text = "Body of " + subject };
        return message;
    }

    /// <summary>Puts messages into folders (created as needed) of the user's mailbox.</summary>
    public static void Seed(string user, params (string folder, MimeMessage message)[] messages)
    {
        using var client = new ImapClient();
        client.Connect("127.0.0.1", int.Parse(ImapPort), MailKit.Security.SecureSocketOptions.None);
        client.Authenticate(user, "secret");
        foreach (var (folder, message) in messages)
        {
            var target = folder == "INBOX" ? client.Inbox : client.GetFolder(client.PersonalNamespaces[0]);
            if (folder != "INBOX")
                foreach (var name in folder.Split('/'))
                    target = target.GetSubfolders().FirstOrDefault(f => f.Name == name) ?? target.Create(name, true);
            target.Append(message);
        }
        client.Disconnect(true);
    }
}

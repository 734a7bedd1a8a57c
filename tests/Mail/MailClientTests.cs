/*
 * Checks the mail client plug-ins that MailClientLoader returns for option dictionaries built by
 * MailServer.Options. Connect has to be called before any folder or message call, and
 * GetAllFolders returns a tree that Traverse flattens into MailFolderInfo entries. The tests cover
 * the loader's set of keys, folder creation and lookup, message lookup, the limits of POP3,
 * authentication and STARTTLS failures, the three-way result of MailService's connection check,
 * and private folder-path helpers that Call reaches by reflection.
 */
using System.Reflection;
using MailKit.Security;
using MailKit;
using MailFolder = Prisafen.CloudBackup.Common.MailBackup.MailFolder;
using Prisafen.CloudBackup.Common.DynamicLoader;
using Prisafen.CloudBackup.Common.MailBackup;
using Xunit;

namespace Backend.Tests.Mail;

public class MailClientTests
{
    [Fact]
    public void LoaderClientListsTheFolderTreeAndFetchesMessages()
    {
        var user = MailServer.NewUser();
        var a = MailServer.Message("a");
        MailServer.Seed(user, ("INBOX", MailServer.Message("in")), ("Work/Sub", a), ("Work/Sub", MailServer.Message("b")));
        using var client = MailClientLoader.GetModule(MailServer.Options(user));
        Assert.Equal("imap", client.ClientName);
        client.Connect();
        var folders = new List<MailFolderInfo>();
        client.GetAllFolders().Traverse(folders.Add);
        // "Work" holds no messages but still appears, because it is the parent of "Work/Sub".
        // Ordering by path makes the comparison independent of traversal order.
        Assert.Equal(new[] { ("INBOX", 1L), ("Work", 0L), ("Work/Sub", 2L) }, folders.Select(f => (f.Path, f.MessageCount)).OrderBy(x => x.Path));
        var messages = client.GetMessages(folders.Single(f => f.Path == "Work/Sub"));
        // Messages come back in seeding order, so the first one carries the Message-Id of the
        // seeded message "a".
        Assert.Equal(new[] { "a", "b" }, messages.Select(m => m.Message.Subject));
        Assert.Equal(a.MessageId, messages[0].Message.MessageId);
        Assert.All(messages, m => Assert.Equal("Work/Sub", m.Path));
        Assert.Equal(2, messages.Select(m => m.UniqueId).Distinct().Count());
        client.Disconnect();
    }

    [Fact]
    public void EveryClientNameTheHelperGivesHasAPlugIn()
    {
        // The keys are compared in ordinal order against an exact list, so adding or removing a
        // plug-in changes the expected set.
        Assert.Equal(
            new[] { "imap", "imap.gazeta", "imap.gmail", "imap.int", "imap.interia", "imap.o12", "imap.onet", "imap.outlook", "imap.prisafen", "imap.wp", "imap.yandex",
                    "pop3", "pop3.int", "pop3.interia", "pop3.o12", "pop3.outlook", "pop3.prisafen" },
            MailClientLoader.Keys.OrderBy(k => k, StringComparer.Ordinal));
        var options = MailServer.Options("x", "pop3");
        // Setting the host to a provider's server makes the loader pick that provider's POP3
        // plug-in instead of the plain "pop3" one.
        options["mail-client-host"] = "poczta.interia.pl";
        using var client = MailClientLoader.GetModule(options);
        Assert.Equal("pop3.interia", client.ClientName);
    }

    [Fact]
    public void CreatesANestedFolderChainOnceAndFindsItAgain()
    {
        using var client = MailClientLoader.GetModule(MailServer.Options(MailServer.NewUser()));
        client.Connect();
        // A missing folder gives null. CreateFolderIfNotExists accepts either a parent folder
        // object or a parent name.
        Assert.Null(client.GetFolderByName("", "Archive"));
        var archive = client.CreateFolderIfNotExists("", "Archive");
        var year = client.CreateFolderIfNotExists(archive, "2026");
        Assert.Equal("Archive/2026", year.FullName);
        // Creating a folder that already exists returns the existing one, so "Archive" still has a
        // single subfolder.
        Assert.Equal("Archive/2026", client.CreateFolderIfNotExists("Archive", "2026").FullName);
        Assert.Equal("Archive/2026", client.GetFolderByName("Archive", "2026").FullName);
        Assert.Single(archive.GetSubfolders());
    }

    [Fact]
    public void MessageExistsOnlyAfterItIsAppended()
    {
        var user = MailServer.NewUser();
        MailServer.Seed(user, ("INBOX", MailServer.Message("other")));
        using var client = MailClientLoader.GetModule(MailServer.Options(user));
        client.Connect();
        var folder = client.GetFolderByName("", "INBOX");
        // The folder is opened read-write before Append is called. MessageExists is false before
        // the append and true after it.
        folder.Open(FolderAccess.ReadWrite);
        var message = MailServer.Message("new");
        Assert.False(client.MessageExists(folder, message));
        folder.Append(message);
        Assert.True(client.MessageExists(folder, message));
    }

    [Fact]
    public void Pop3FetchesTheInboxOnly()
    {
        var user = MailServer.NewUser();
        // The "Other" folder is seeded only to show that POP3 never sees it. The client exposes
        // just INBOX with its two messages and rejects folder creation.
        MailServer.Seed(user, ("INBOX", MailServer.Message("one")), ("INBOX", MailServer.Message("two")), ("Other", MailServer.Message("no")));
        using var client = MailClientLoader.GetModule(MailServer.Options(user, "pop3"));
        Assert.Equal("pop3", client.ClientName);
        client.Connect();
        var folders = new List<MailFolderInfo>();
        client.GetAllFolders().Traverse(folders.Add);
        var inbox = Assert.Single(folders);
        Assert.Equal(("INBOX", 2L, "INBOX"), (inbox.Path, inbox.MessageCount, inbox.Folder.Name));
        Assert.Equal(new[] { "one", "two" }, client.GetMessages(inbox).Select(m => m.Message.Subject));
        Assert.Throws<NotSupportedException>(() => client.CreateFolderIfNotExists("", "X"));
    }

    [Fact]
    public void WrongPasswordFailsWithAnAuthenticationError()
    {
        using var client = MailClientLoader.GetModule(MailServer.Options(MailServer.WrongPasswordUser, password: "wrong"));
        // Connect throws an AuthenticationException or a subtype of it, and MailHelper classifies
        // that error as IMAP related.
        var error = Assert.ThrowsAny<AuthenticationException>(() => client.Connect());
        Assert.True(MailHelper.CheckIfExceptionIsImapRelated(error));
    }

    [Fact]
    public async Task StartTlsRefusesAServerThatDoesNotOfferItBeforeSendingCredentials()
    {
        // Port 0 gives a free ephemeral port for a fake server. It greets with capabilities that
        // do not include STARTTLS and then reads one line from the client.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var received = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            using var stream = socket.GetStream();
            await stream.WriteAsync("* OK [CAPABILITY IMAP4rev1 AUTH=PLAIN] ready\r\n"u8.ToArray());
            return await new StreamReader(stream).ReadLineAsync();
        });
        var options = MailServer.Options("x");
        options["mail-client-port"] = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
        using (var client = MailClientLoader.GetModule(options))
            Assert.Throws<NotSupportedException>(() => client.Connect());
        // ReadLineAsync returns null only when the client closed the connection without sending a
        // line, which shows no login command was sent.
        Assert.Null(await received);
        listener.Stop();
    }

    [Fact]
    public void MailServiceTellsGoodBadCredentialsAndUnreachableServers()
    {
        var service = new Prisafen.CloudBackup.Server.Services.MailService();
        Assert.True(service.CheckConnection(MailServer.Options(MailServer.NewUser())));
        // CheckConnection returns true for working credentials and null for rejected ones. With
        // port 1, where nothing is expected to listen, it returns false.
        Assert.Null(service.CheckConnection(MailServer.Options(MailServer.WrongPasswordUser, password: "wrong")));
        var closed = MailServer.Options("x");
        closed["mail-client-port"] = "1";
        Assert.False(service.CheckConnection(closed));
    }

    private static T Call<T>(object client, string name, params object[] args)
        => (T)typeof(MailBackupClient).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, args.Select(a => a.GetType()).ToArray())!.Invoke(client, args);

    [Fact]
    public void FolderPathHelpers()
    {
        var client = (MailBackupClient)MailClientLoader.GetModule(MailServer.Options("x", "pop3"));
        // Formats each folder as parent>name=full and joins the entries with " | ".
        string Show(IEnumerable<MailFolder> list) => string.Join(" | ", list.Select(f => $"{f.ParentFolderFullName}>{f.FolderName}={f.FullFolderName}"));

        // The list runs from the deepest folder up to INBOX, and each entry holds its parent's
        // full name.
        Assert.Equal("INBOX/a>b:c=INBOX/a/b:c | INBOX>a=INBOX/a | >INBOX=INBOX", Show(client.CreateMailFolderList("INBOX/a/b:c")));
        // When the private overload is called with true, the INBOX prefix is dropped from the
        // names while INBOX is still appended as a root entry. "Sent", which has no INBOX prefix,
        // gets no INBOX entry.
        Assert.Equal("a>b:c=a/b:c | >a=a | >INBOX=INBOX", Show(Call<IList<MailFolder>>(client, "CreateMailFolderList", "INBOX/a/b:c", true)));
        Assert.Equal(">Sent=Sent", Show(Call<IList<MailFolder>>(client, "CreateMailFolderList", "Sent", true)));
        Assert.Empty(client.CreateMailFolderList("/"));
        // The tab inside a folder name becomes an underscore in the full name.
        Assert.Equal("x_y", Show(client.CreateMailFolderList("x\ty")).Split('=')[1]);

        // AddInboxPath maps an empty path to INBOX, prefixes other paths with "INBOX/", and leaves
        // "inbox/x" unchanged. TrimStartInboxPath reverses this and leaves paths outside INBOX
        // alone.
        Assert.Equal("INBOX", Call<string>(client, "AddInboxPath", "", "INBOX"));
        Assert.Equal("INBOX/Work", Call<string>(client, "AddInboxPath", "Work", "INBOX"));
        Assert.Equal("inbox/x", Call<string>(client, "AddInboxPath", "inbox/x", "INBOX"));
        Assert.Equal("Work", Call<string>(client, "TrimStartInboxPath", "INBOX/Work", "INBOX"));
        Assert.Equal("", Call<string>(client, "TrimStartInboxPath", "INBOX", "INBOX"));
        Assert.Equal("Sent", Call<string>(client, "TrimStartInboxPath", "Sent", "INBOX"));

        Assert.Equal(new[] { "a", "b" }, client.SplitFolderPath("a/b"));
        // BuildFolderPath joins the parts with "/" and replaces a "/" inside a part with "_".
        // SplitFolderPath throws on null.
        Assert.Equal("a/b_c", client.BuildFolderPath(new[] { "a", "b/c" }));
        Assert.Throws<ArgumentNullException>(() => client.SplitFolderPath(null));

        // When the structure is flat, every level becomes a top-level folder with an empty parent,
        // named by joining the path with "_".
        client.FlatDirectoryStructure = true;
        Assert.Equal(">a_b_c=a_b_c | >a_b=a_b | >a=a", Show(client.CreateMailFolderList("a/b/c")));
    }
}

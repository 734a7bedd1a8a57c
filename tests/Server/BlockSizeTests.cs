/*
 * Exercises the block-size endpoint and the service behind it. The Put helper starts a RestServer
 * on a free port, sends one body, stops the server and returns the status and text, so each
 * request gets its own listener but sees the state prepared by Start. The tests pin the order in
 * which the handler rejects requests, what a valid change writes and queues, how the service
 * treats plain, incomplete, failing and setting-less backups, and where the default block size
 * comes from. Flurl's HttpTest intercepts outgoing API calls so their answers can be scripted.
 */
using System.Net;
using Common.Serialization;
using Common.WebServer;
using Flurl.Http.Testing;
using Prisafen.CloudBackup.Server;
using Prisafen.CloudBackup.Server.Services;
using Server;
using Xunit;
using static Backend.Tests.Server.TestServer;

namespace Backend.Tests.Server;

[Collection("Server")]
public class BlockSizeTests
{
    /// <summary>
    /// Cancelling only after the response has arrived, and awaiting the run task before returning,
    /// makes sure shutdown has finished before the next call starts. The body can still be read
    /// after shutdown because PutAsync buffers the content by default. A null body is sent as empty
    /// content.
    /// </summary>
    private static async Task<(HttpStatusCode, string)> Put(string body)
    {
        var port = FreePort();
        using var stop = new CancellationTokenSource();
        var server = new RestServer(port, typeof(Startup).Assembly).RunAsync(stop.Token);
        using var http = new HttpClient();
        var response = await http.PutAsync($"http://127.0.0.1:{port}/api/v1/dblocksize", new StringContent(body ?? ""));
        stop.Cancel();
        await server;
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PutRejectsInOrderBodyTopUpJsonAndToken()
    {
        Start();
        // The empty-body check comes before the token check. A body with no token and one with the
        // token "refused" both give "Invalid token" when no API answers are scripted.
        Assert.Equal((HttpStatusCode.BadRequest, "{\"Error\":\"Missing data object\"}"), await Put(""));
        Assert.Equal((HttpStatusCode.BadRequest, "{\"Error\":\"Invalid token\"}"), await Put("{\"dblock-size\":\"8mb\"}"));
        Assert.Equal((HttpStatusCode.BadRequest, "{\"Error\":\"Invalid token\"}"), await Put("{\"dblock-size\":\"8mb\",\"token\":\"refused\"}"));
        // Only the prefix of the parse error is checked, because the parser's own detail follows
        // it.
        var (code, text) = await Put("{not json");
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.StartsWith("Unable to parse data object: ", Newtonsoft.Json.Linq.JObject.Parse(text)["Error"]!.ToString());

        using (var api = new HttpTest())
        {
            // The scripted answers come in order: a token, then a top-up link. Once a link is
            // returned, the handler refuses with the top-up error even though the token is
            // accepted.
            api.RespondWithJson(new { response = new { token = "t" } }).RespondWithJson(new { result = new { ppuLink = "https://topup" } });
            Assert.Equal((HttpStatusCode.BadRequest, "{\"Error\":\"Service inactive (PPU top-up needed)\"}"), await Put("{\"token\":\"t\"}"));
        }
        // None of the rejected requests may leave a task in the queue.
        Assert.Empty(Queued);
    }

    [Fact]
    public async Task PutWithAValidTokenChecksTheSizeThenQueuesTheChange()
    {
        Start();
        AddBackup("a");
        AddBackup("b");
        Db.ApplicationSettings.DefaultDblockSize = "4mb";
        // With no scripted answers, each outgoing call gets Flurl's default empty success, and
        // that is enough for token "t" to pass.
        using var api = new HttpTest();
        // The size is checked before anything changes. The value 16mb is refused as incorrect, and
        // 4mb, which equals the current default, is refused as unchanged.
        Assert.Equal((HttpStatusCode.BadRequest, "{\"Error\":\"Incorrect dblock size\"}"), await Put("{\"dblock-size\":\"16mb\",\"token\":\"t\"}"));
        Assert.Equal((HttpStatusCode.BadRequest, "{\"Error\":\"The same block sizes.\"}"), await Put("{\"dblock-size\":\"4mb\",\"token\":\"t\"}"));
        Assert.Equal(HttpStatusCode.OK, (await Put("{\"dblock-size\":\"8mb\",\"token\":\"t\"}")).Item1);
        // A successful change also makes an API call whose body carries the ChangeDblockSize
        // context.
        api.ShouldHaveMadeACall().WithRequestBody("*\"context\":\"ChangeDblockSize\"*");
        Assert.Equal("8mb", Db.ApplicationSettings.DefaultDblockSize);
        // Backups a and b got IDs 1 and 2 in insertion order, and one task is queued for each.
        Assert.Equal(new[] { "1", "2" }, Queued.Select(t => t.BackupID));
    }

    /// <summary>
    /// Backups get IDs 1 to 4, and IncompleteBackups "2" marks the second as incomplete. The
    /// failing backup 3 gets a Repair task carrying its failure reason. Backups 2 and 3 are only
    /// flagged BlockToBeChanged, while 1 and 4 get ChangedDblockSize tasks.
    /// </summary>
    [Fact]
    public void ChangeMarksTheOriginalAndItsCopyAndDefersIncompleteOrFailingBackups()
    {
        Start();
        AddBackup("plain");
        AddBackup("incomplete", new() { ["RunIfRestart"] = "true" });
        AddBackup("failing", new() { ["FailureReason"] = "Corrupted" });
        var last = AddBackup("last");
        // Removing the last backup's dblock-size setting shows, at the end, that its copy is not
        // given one.
        last.Settings = last.Settings.Where(s => s.Name != "dblock-size").ToArray();
        Db.AddOrUpdateBackup(last);
        Db.ApplicationSettings.IncompleteBackups = "2";
        Db.ApplicationSettings.DefaultDblockSize = "4mb";
        Db.ApplicationSettings.TargetUrl = "file:///remote/$dir$";
        new BlockSizeService().ChangeBlockSizeBackups("8mb");

        Assert.Equal(new[] { (OperationType.Repair, "3"), (OperationType.ChangedDblockSize, "1"), (OperationType.ChangedDblockSize, "4") },
            Queued.Select(t => (t.Operation, t.BackupID)));
        Assert.Equal("True", Db.GetBackup("2").Metadata["BlockToBeChanged"]);
        Assert.Equal("True", Db.GetBackup("3").Metadata["BlockToBeChanged"]);
        Assert.Equal("Corrupted", Queued[0].ExtraOptions["failure-reason"]);

        // For backup 1, the original is flagged ToBeDeleted and a copy with the same name is
        // stored, flagged ChangingDblockSize and set to 8mb. The upload options point at the
        // copy's database, keep the $dir$ target template and carry the new size.
        var first = Queued[1];
        Assert.Equal("True", Db.GetBackup("1").Metadata["ToBeDeleted"]);
        var copy = Db.GetBackup(first.BackupCopy.ID);
        Assert.Equal(("plain", "True", "8mb"), (copy.Name, copy.Metadata["ChangingDblockSize"], copy.Settings.Single(s => s.Name == "dblock-size").Value));
        Assert.Equal((copy.DBPath, "file:///remote/$dir$", "8mb"), (first.UploadOptions["dbpath"], first.UploadOptions["targetUrl"], first.UploadOptions["dblock-size"]));
        Assert.Single(Db.GetScheduleIDsFromTags(new[] { "ID=" + copy.ID }));
        // Only the final change task, the one for backup 4, is marked is-last.
        Assert.False(first.ExtraOptions.ContainsKey("is-last"));
        Assert.Equal("True", Queued[2].ExtraOptions["is-last"]);
        Assert.DoesNotContain(Queued[2].BackupCopy.Settings, s => s.Name == "dblock-size");

        // Even with no default, ChangeBlockSizeBackup still writes the requested size into the
        // copy.
        Db.ApplicationSettings.DefaultDblockSize = null;
        new BlockSizeService().ChangeBlockSizeBackup(Db.GetBackup("1"), "8mb");
        Assert.Equal("8mb", Queued.Last().BackupCopy.Settings.Single(s => s.Name == "dblock-size").Value);
    }

    [Fact]
    public void BlockSizeDefaultsToTheEngineDefaultOrTheFirstBackupsSetting()
    {
        Start();
        var service = new BlockSizeService();
        // With no backups, both GetBlockSize and SetDefaultDblockSize fall back to 50mb.
        Assert.Equal("50mb", service.GetBlockSize());
        service.SetDefaultDblockSize();
        Assert.Equal("50mb", Db.ApplicationSettings.DefaultDblockSize);

        Start();
        AddBackup("a");
        // After backup a is added, the default is taken from that backup, which gives 4mb.
        service.SetDefaultDblockSize();
        Assert.Equal("4mb", service.GetBlockSize());
        // A stored default of 64mb is not what GetBlockSize reports; it still returns 50mb, so the
        // stored default alone does not decide the result.
        Db.ApplicationSettings.DefaultDblockSize = "64mb";
        Assert.Equal("50mb", service.GetBlockSize());
    }
}

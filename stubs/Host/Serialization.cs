// Stand-in for the host program: the serializable shapes of backups, schedules, settings and notifications.
using Newtonsoft.Json;

namespace Common.Serialization
{
    public enum OperationType
    {
        Backup, Restore, OtherRestore, Repair, RepairUpdate, Delete, DeleteAll, DeleteLatest, List,
        MailBackup, MailRestore, ChangedDblockSize, ChangedPassword, BackupRepair,
        Operation_Delete, Operation_Remove, Operation_RemoveUnfinishedFilesets, Operation_RemoveAllRemoteFilesets
    }

    /// <summary>How far the last backup of a local database came; the order matters.</summary>
    public enum BackupStage { None, Started_Prepare, AttemptingToRunBackup, Completed_SpecificVersion, Complete }

    public enum NotificationType { Information, TrialInformation, PpuTopUpNeeded, Warning, Error }

    public interface ISetting
    {
        string Name { get; set; }
        string Value { get; set; }
    }

    public interface IBackup
    {
        string ID { get; set; }
        string Name { get; set; }
        string TargetURL { get; set; }
        string DBPath { get; set; }
        string[] Sources { get; set; }
        ISetting[] Settings { get; set; }
        IDictionary<string, string> Metadata { get; set; }
    }

    public interface ISchedule
    {
        long ID { get; set; }
        string[] Tags { get; set; }
        DateTime Time { get; set; }
        string Repeat { get; set; }
        DateTime LastRun { get; set; }
        string Rule { get; set; }
        DayOfWeek[] AllowedDays { get; set; }
    }

    public interface INotification
    {
        string Action { get; }
    }

    /// <summary>JSON (Newtonsoft) with the host's interfaces read as its own classes.</summary>
    public static class Serializer
    {
        public static readonly JsonSerializerSettings Settings = new()
        {
            Formatting = Formatting.Indented,
            Converters =
            {
                new As<IBackup, global::Server.Database.Backup>(), new As<ISchedule, global::Server.Database.Schedule>(),
                new As<ISetting, global::Server.Database.Setting>(), new As<Utility.IFilter, global::Server.Filter>(),
            }
        };

        public static T Deserialize<T>(TextReader reader) => JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), Settings);

        /// <summary>
        /// preparedForExport is not read, so output meant for export is written exactly like any
        /// other, unlike the host program's serializer, which takes the flag into account.
        /// </summary>
        public static void SerializeJson(TextWriter writer, object item, bool preparedForExport)
        {
            writer.Write(JsonConvert.SerializeObject(item, Settings));
            writer.Flush();
        }

        private class As<TInterface, TClass> : JsonConverter where TClass : TInterface
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);
            public override bool CanWrite => false;
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => serializer.Deserialize<TClass>(reader);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }
    }
}

namespace Server.Serializable
{
    /// <summary>A backup with its schedule, as exported to config.json and imported again.</summary>
    public class ImportExportStructure
    {
        public Common.Serialization.IBackup Backup { get; set; }
        public Common.Serialization.ISchedule Schedule { get; set; }
    }
}

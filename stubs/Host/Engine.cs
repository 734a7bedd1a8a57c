// Stand-in for the host program's backup engine (Core.*).
using System.Globalization;
using Common.Interface;
using Microsoft.Data.Sqlite;

namespace Core
{
    public class Options
    {
        public static string DefaultVolumeSize => "50mb";
    }

    public class ListResultFileset : IListResultFileset
    {
        public long Version { get; set; }
        public DateTime Time { get; set; }
    }

    public class ListResults : IListResults
    {
        public IEnumerable<IListResultFileset> Filesets { get; set; } = new List<IListResultFileset>();

        /// <summary>The versions of a backup from the names of its remote dlist files, newest first as version 0.</summary>
        public static ListResults FromRemote(string targetUrl, Dictionary<string, string> options)
        {
            using var backend = Common.DynamicLoader.BackendLoader.GetBackend(targetUrl, options);
            var times = backend.List().Select(x => x.Name).Where(x => x.Contains(".dlist."))
                .Select(x => DateTime.ParseExact(x.Split('-')[1].Split('.')[0], "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal))
                .OrderByDescending(x => x).ToList();
            return new ListResults { Filesets = times.Select((t, i) => new ListResultFileset { Version = i, Time = t }).ToList() };
        }
    }
}

namespace Core.Database
{
    public class LocalDatabase
    {
        /// <summary>A value the engine recorded in the State table of a local database, or null.</summary>
        public static string ReadState(string dbPath, string key)
        {
            if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath)) return null;
            using var con = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT Value FROM State WHERE Key = @key";
            cmd.Parameters.AddWithValue("@key", key);
            try { return cmd.ExecuteScalar() as string; }
            catch (SqliteException) { return null; }
        }
    }
}

/*
 * Keeps the extra server settings in memory as a name-to-string dictionary and exposes them as
 * typed properties. The constructor seeds one key for each string declared in CONST, then fills in
 * values from the database while holding the connection's lock. Every setter and UpdateSettings
 * push the whole dictionary to Program.DataConnection.ApplicationSettings. Timestamps are stored
 * as UTC tick counts in decimal text. Intervals are stored as strings, with a default used when
 * empty. Each NextXxx time is worked out by Timeparser from an interval and the matching
 * last-check time.
 */
using Server.Database;
using System;
using Common.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Interface;
using Common.Server;
using Server;
using Common.Logging;

namespace Prisafen.CloudBackup.Server
{
    public class ExtraServerSettings
    {
        /// <summary>
        /// Keys are the CONST names, and a null value means unset. The getters index this
        /// dictionary directly, so they rely on the constructor having seeded every key; a missing
        /// key would throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, string> extraSettings;
        /// <summary>
        /// Its m_lock serializes the constructor's load and UpdateSettings. The property setters
        /// write without taking it.
        /// </summary>
        private readonly global::Server.Database.Connection databaseConnection;
        /// <summary>
        /// Names that SanitizeSettings strips from a caller's dictionary. Two of them come from
        /// SERVER_CONST and are never seeded into extraSettings.
        /// </summary>
        private List<string> sanitizeSettings;

        public ExtraServerSettings(global::Server.Database.Connection connection)
        {
            extraSettings = new Dictionary<string, string>();
            databaseConnection = connection;

            sanitizeSettings = new List<string>()
            {
                CONST.CLOUD_BACKUP_PREV_PASSPHRASE,
                SERVER_CONST.SERVICE_PASSPHRASE,
                SERVER_CONST.SERVICE_TARGET_URL
            };

            // The lock is held across the seed, the database read and the push, so no other holder
            // of m_lock sees a half-filled dictionary.
            lock (databaseConnection.m_lock)
            {
                extraSettings.Clear();

                // Reflection picks every public static field declared directly on CONST and casts
                // its value to string. A non-string field added to CONST would make this cast
                // throw. SERVER_CONST names are not seeded.
                foreach (string s in typeof(CONST).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public).Select(x => (string)x.GetValue(null)))
                {
                    extraSettings[s] = null;
                }

                // Read all exiting settings
                var settings = databaseConnection.GetSettings(-2);
                // Only names already seeded are copied. Any other stored setting is ignored, so
                // unknown keys never enter the dictionary.
                foreach (var v in settings)
                {
                    if (extraSettings.ContainsKey(v.Name))
                    {
                        extraSettings[v.Name] = v.Value;
                    }
                }
                
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Maps four ExtraSettingType values to SERVER_CONST names. Any other value falls through
        /// to string.Empty.
        /// </summary>
        public static string GetExtraSettingName(ExtraSettingType extraSettingType)
        {
            switch (extraSettingType)
            {
                case ExtraSettingType.Passphrase:
                    return SERVER_CONST.SERVICE_PASSPHRASE;
                case ExtraSettingType.ServiceId:
                    return SERVER_CONST.SERVICE_ID;
                case ExtraSettingType.URL:
                    return SERVER_CONST.SERVICE_TARGET_URL;
                case ExtraSettingType.ActivationCode:
                    return SERVER_CONST.CLOUD_BACKUP_ACTIVATION_CODE;
            }

            return string.Empty;
        }

        /// <summary>
        /// The ActivationVerified setter pushes the dictionary first, with the flag now "False",
        /// and only then is ApplicationSettings cleared. The other values in extraSettings are left
        /// as they are.
        /// </summary>
        public void Clear()
        {
            ActivationVerified = false;
            global::Server.Program.DataConnection.ApplicationSettings.Clear();
        }
 
        /// <summary>
        /// Changes the caller's dictionary in place: the three listed names are removed before the
        /// rest is handed to ApplicationSettings.SanitizeSettings.
        /// </summary>
        public void SanitizeSettings(Dictionary<string, string> dict)
        {
            foreach (var x in sanitizeSettings)
            {
                if (dict.ContainsKey(x))
                    dict.Remove(x);
            }
            
            global::Server.Program.DataConnection.ApplicationSettings.SanitizeSettings(dict);
        }

        /// <summary>
        /// Merges new values into known keys only; unknown keys are dropped. clearExisting first
        /// unsets every known key, so only the new values remain.
        /// </summary>
        public void UpdateSettings(Dictionary<string, string> newsettings, bool clearExisting)
        {
            if (newsettings == null)
                throw new ArgumentNullException();

            lock (databaseConnection.m_lock)
            {
                // With clearExisting, every known key is set to null but kept, so afterwards only
                // keys present in newsettings hold values.
                if (clearExisting)
                    foreach (var key in extraSettings.Keys.ToList())
                        extraSettings[key] = null;

                // Update existing, but retain "extra" settings
                foreach (var x in newsettings)
                {
                    // A null value under a name starting with "--" removes that entry instead of
                    // storing null, and only when not clearing. No CONST name begins with "--", so
                    // this branch cannot drop a key the properties read.
                    if (!clearExisting && newsettings[x.Key] == null && x.Key.StartsWith("--", StringComparison.Ordinal))
                    {
                        // For updates with the key set (like --delete-xxx), we also delete it from the database
                        extraSettings.Remove(x.Key);
                    }
                    else if (extraSettings.ContainsKey(x.Key))
                    {
                        extraSettings[x.Key] = newsettings[x.Key];
                    }
                }

                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Parsed with Utility.ParseBool using false as the second argument, and written back as
        /// "True" or "False" by bool.ToString.
        /// </summary>
        public bool FoundConfigs
        {
            get
            {
                return Utility.ParseBool(extraSettings[CONST.CLOUD_BACKUP_FOUND_CONFIGS], false);
            }
            set
            {
                extraSettings[CONST.CLOUD_BACKUP_FOUND_CONFIGS] = value.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        public bool ActivationVerified
        {
            get
            {
                return Utility.ParseBool(extraSettings[CONST.CLOUD_BACKUP_VERIFIED], false);
            }
            set
            {
                extraSettings[CONST.CLOUD_BACKUP_VERIFIED] = value.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// The setter stores ToUniversalTime().Ticks as text, and the getter rebuilds a UTC
        /// DateTime from it. A null or non-numeric value gives tick 0, which is DateTime.MinValue
        /// in UTC.
        /// </summary>
        public DateTime LastExpireCheck
        {
            get
            {
                if (long.TryParse(extraSettings[CONST.EXPIRE_CHECK_LAST], out var t))
                {
                    return new DateTime(t, DateTimeKind.Utc);
                }

                return new DateTime(0, DateTimeKind.Utc);
            }
            set
            {
                extraSettings[CONST.EXPIRE_CHECK_LAST] = value.ToUniversalTime().Ticks.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// If Timeparser throws, the result is the last check plus 5 minutes. For a check that
        /// never ran, that is tick 0 plus 3,000,000,000 ticks (5 × 60 s × 10,000,000 ticks per
        /// second).
        /// </summary>
        public DateTime NextExpireCheck
        {
            get
            {
                try
                {
                    return Timeparser.ParseTimeInterval(ExpireCheckInterval, LastExpireCheck);
                }
                catch
                {
                    return LastExpireCheck.AddMinutes(5);
                }
            }

        }

        /// <summary>
        /// Same tick scheme as LastExpireCheck, under its own key.
        /// </summary>
        public DateTime LastExpiredCheck
        {
            get
            {
                if (long.TryParse(extraSettings[CONST.EXPIRED_CHECK_LAST], out var t))
                {
                    return new DateTime(t, DateTimeKind.Utc);
                }

                return new DateTime(0, DateTimeKind.Utc);
            }
            set
            {
                extraSettings[CONST.EXPIRED_CHECK_LAST] = value.ToUniversalTime().Ticks.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Same fallback as NextExpireCheck: five minutes after LastExpiredCheck when parsing
        /// throws.
        /// </summary>
        public DateTime NextExpiredCheck
        {
            get
            {
                try
                {
                    return Timeparser.ParseTimeInterval(ExpiredCheckInterval, LastExpiredCheck);
                }
                catch
                {
                    return LastExpiredCheck.AddMinutes(5);
                }
            }
        }

        /// <summary>
        /// An empty, whitespace-only or null value gives "8h". The default is returned but not
        /// written back to the dictionary.
        /// </summary>
        public string ExpireCheckInterval
        {
            get
            {
                var s = extraSettings[CONST.EXPIRE_CHECK_INTERVAL];
                if (string.IsNullOrWhiteSpace(s))
                    s = "8h";
                return s;
            }
            set
            {
                extraSettings[CONST.EXPIRE_CHECK_INTERVAL] = value;
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }
       
        /// <summary>
        /// Same pattern as ExpireCheckInterval, with "24h" as the default.
        /// </summary>
        public string ExpiredCheckInterval
        {
            get
            {
                var s = extraSettings[CONST.EXPIRED_CHECK_INTERVAL];
                if (string.IsNullOrWhiteSpace(s))
                    s = "24h";
                return s;
            }
            set
            {
                extraSettings[CONST.EXPIRED_CHECK_INTERVAL] = value;
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Stored and read as UTC ticks, like the other LastXxx properties.
        /// </summary>
        public DateTime LastTrialActiveCheck
        {
            get
            {
                if (long.TryParse(extraSettings[CONST.TRIAL_ACTIVE_CHECK_LAST], out var t))
                {
                    return new DateTime(t, DateTimeKind.Utc);
                }
                return new DateTime(0, DateTimeKind.Utc);
            }
            set
            {
                extraSettings[CONST.TRIAL_ACTIVE_CHECK_LAST] = value.ToUniversalTime().Ticks.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Defaults to "24h" when unset or blank.
        /// </summary>
        public string TrialActiveInterval
        {
            get
            {
                var s = extraSettings[CONST.TRIAL_ACTIVE_CHECK_INTERVAL];
                if (string.IsNullOrWhiteSpace(s))
                    s = "24h";
                return s;
            }
            set
            {
                extraSettings[CONST.TRIAL_ACTIVE_CHECK_INTERVAL] = value;
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Falls back to five minutes after LastTrialActiveCheck if Timeparser throws.
        /// </summary>
        public DateTime NextTrialActiveCheck
        {
            get
            {
                try
                {
                    return Timeparser.ParseTimeInterval(TrialActiveInterval, LastTrialActiveCheck);

                }
                catch
                {
                    return LastTrialActiveCheck.AddMinutes(5);
                }
            }
        }

        /// <summary>
        /// Stored and read as UTC ticks; tick 0 when unset.
        /// </summary>
        public DateTime LastPpuCheck
        {
            get
            {
                if (long.TryParse(extraSettings[CONST.PPU_CHECK_LAST], out var t))
                {
                    return new DateTime(t, DateTimeKind.Utc);
                }
                return new DateTime(0, DateTimeKind.Utc);
            }
            set
            {
                extraSettings[CONST.PPU_CHECK_LAST] = value.ToUniversalTime().Ticks.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Defaults to "5m", the shortest default interval in this class.
        /// </summary>
        public string PpuCheckInterval
        {
            get
            {
                var s = extraSettings[CONST.PPU_CHECK_INTERVAL];
                if (string.IsNullOrWhiteSpace(s))
                    s = "5m";
                return s;
            }
            set
            {
                extraSettings[CONST.PPU_CHECK_INTERVAL] = value;
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }
        /// <summary>
        /// Falls back to LastPpuCheck plus five minutes if parsing throws.
        /// </summary>
        public DateTime NextPpuCheck
        {
            get
            {
                try
                {
                    return Timeparser.ParseTimeInterval(PpuCheckInterval, LastPpuCheck);

                }
                catch
                {
                    return LastPpuCheck.AddMinutes(5);
                }
            }
        }
        
        /// <summary>
        /// Stored and read as UTC ticks under the mail-logs key.
        /// </summary>
        public DateTime LastMailLogsCheck
        {
            get
            {
                if (long.TryParse(extraSettings[CONST.MAIL_LOGS_CHECK_LAST], out var t))
                {
                    return new DateTime(t, DateTimeKind.Utc);
                }
                return new DateTime(0, DateTimeKind.Utc);
            }
            set
            {
                extraSettings[CONST.MAIL_LOGS_CHECK_LAST] = value.ToUniversalTime().Ticks.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Defaults to "24h" when unset or blank.
        /// </summary>
        public string MailLogsCheckInterval
        {
            get
            {
                var s = extraSettings[CONST.MAIL_LOGS_INTERVAL];
                if (string.IsNullOrWhiteSpace(s))
                    s = "24h";
                return s;
            }
            set
            {
                extraSettings[CONST.MAIL_LOGS_INTERVAL] = value;
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Falls back to LastMailLogsCheck plus five minutes if parsing throws.
        /// </summary>
        public DateTime NextMailLogsCheck
        {
            get
            {
                try
                {
                    return Timeparser.ParseTimeInterval(MailLogsCheckInterval, LastMailLogsCheck);

                }
                catch
                {
                    return LastMailLogsCheck.AddMinutes(5);
                }
            }
        }

        /// <summary>
        /// Read with ParseBool and false as the second argument, like FoundConfigs.
        /// </summary>
        public bool IsTrial
        {
            get
            {
                return Utility.ParseBool(extraSettings[CONST.CLOUD_BACKUP_TRIAL], false);
            }
            set
            {
                extraSettings[CONST.CLOUD_BACKUP_TRIAL] = value.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// The getter returns the raw stored string, which may be null. This key is also removed by
        /// SanitizeSettings.
        /// </summary>
        public string PreviousPassphrase
        {
            set
            {
                extraSettings[CONST.CLOUD_BACKUP_PREV_PASSPHRASE] = value;
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
            get
            {
                return extraSettings[CONST.CLOUD_BACKUP_PREV_PASSPHRASE];
            }
        }

        /// <summary>
        /// Unlike the other flags, this one passes true as the second argument to ParseBool.
        /// </summary>
        public bool IsPpuService
        {
            get
            {
                return Utility.ParseBool(extraSettings[CONST.IS_PPU_SERVICE], true);
            }
            set
            {
                extraSettings[CONST.IS_PPU_SERVICE] = value.ToString();
                global::Server.Program.DataConnection.ApplicationSettings.UpdateSettings(extraSettings, false);
            }
        }

        /// <summary>
        /// Every public const string here becomes a dictionary key through the reflection scan in
        /// the constructor, so adding a field here adds a setting.
        /// </summary>
        private static class CONST
        {
            // Checks
            public const string EXPIRE_CHECK_LAST = "last-expire-check";
            public const string EXPIRED_CHECK_LAST = "last-expired-check";

            // Verification
            public const string CLOUD_BACKUP_PREV_PASSPHRASE = "cloud-backup-prev-passphrase";
            public const string CLOUD_BACKUP_VERIFIED = "cloud-backup-verified";
            public const string CLOUD_BACKUP_FOUND_CONFIGS = "cloud-backup-found-configs";

            // Next-time settings (and the default values)
            public const string EXPIRE_CHECK_INTERVAL = "expire-check-interval";
            public const string EXPIRED_CHECK_INTERVAL = "expired-check-interval";
            public const string TRIAL_ACTIVE_CHECK_LAST = "last-trial-active-check";
            public const string TRIAL_ACTIVE_CHECK_INTERVAL = "trial-active-check-interval";
            public const string CLOUD_BACKUP_TRIAL = "cloud-backup-trial";

            // PPU checks
            public const string PPU_CHECK_LAST = "last-ppu-check";
            public const string PPU_CHECK_INTERVAL = "ppu-check-interval";
            public const string IS_PPU_SERVICE = "is-ppu-service";

            // Mail logs check
            public const string MAIL_LOGS_CHECK_LAST = "last-mail-logs-check";
            public const string MAIL_LOGS_INTERVAL = "mail-logs-check-interval";
        }

        /// <summary>
        /// These names are not scanned by the constructor. They are used only by
        /// GetExtraSettingName and the sanitize list.
        /// </summary>
        private static class SERVER_CONST // Constants used only on the server side... 
        {
            // Issued by the admin
            public const string CLOUD_BACKUP_ACTIVATION_CODE = "cloud-backup-activation-code";

            // From the activation code:
            public const string SERVICE_PASSPHRASE = "cloud-backup-passphrase";
            public const string SERVICE_ID = "cloud-backup-service-id";
            public const string SERVICE_TARGET_URL = "cloud-backup-target-url";
        }
    }
}

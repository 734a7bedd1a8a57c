/*
 * Base class for server services. It gives each instance its own activator and loads an exported
 * backup configuration from a file, decrypting it first when the file starts with an AES marker.
 * It then strips the backup's ID, database path and schedule ID, and optionally its metadata,
 * before returning the structure.
 */
using Common.Serialization;
using DynamicModule.Encryption;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Common.Utility;
using Server.Serializable;
using System;
using System.IO;

namespace Prisafen.CloudBackup.Server.Services
{
    public class BaseService
    {
        protected readonly IActivator Activator = new CloudBackupActivator();

        public ImportExportStructure LoadConfiguration(string filename, bool importMetadata, Func<string> getPassword)
        {
            ImportExportStructure settings;
            // Only three bytes are peeked. Position is reset to 0 so that either branch reads the
            // file from its first byte, the marker included.
            var preamble = new byte[3];
            using (var fs = File.OpenRead(filename))
            {
                global::Common.Utility.Utility.ForceStreamRead(fs, preamble, preamble.Length);
                fs.Position = 0;
                if (preamble[0] == 'A' && preamble[1] == 'E' && preamble[2] == 'S')
                {
                    // getPassword is invoked only in this branch, so a plain file never asks for a
                    // password.
                    using (var eng = new AESEncryption(getPassword(), new System.Collections.Generic.Dictionary<string, string>()))
                    using (var cryptoStream = eng.Decrypt(fs))
                    using (var sr = new StreamReader(cryptoStream))
                        settings = Serializer.Deserialize<ImportExportStructure>(sr);
                }
                else
                    using (var sr = new StreamReader(fs))
                        settings = Serializer.Deserialize<ImportExportStructure>(sr);
            }

            // A file with no Backup section is rejected. A missing Schedule is allowed.
            if (settings.Backup == null)
                throw new Exception("No backup found in document");

            // After this step callers can rely on Metadata being non-null, even when
            // importMetadata is false and it ends up empty.
            if (settings.Backup.Metadata == null)
                settings.Backup.Metadata = new System.Collections.Generic.Dictionary<string, string>();

            if (!importMetadata)
                settings.Backup.Metadata.Clear();

            // The identity of the source backup is cleared, and the schedule ID is set to -1, so
            // the loaded settings carry no reference to existing records.
            settings.Backup.ID = null;
            settings.Backup.DBPath = null;

            if (settings.Schedule != null)
                settings.Schedule.ID = -1;

            return settings;
        }
    }
}

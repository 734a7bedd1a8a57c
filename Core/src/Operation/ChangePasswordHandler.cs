/*
 * Re-encrypts every file of a remote backup from an old passphrase to a new one and brings the
 * local database in line. Run lists the remote files once, settles the leftovers of an interrupted
 * run and deletes the files ending in dindex.zip.aes. It then passes each remaining file through
 * TryChangePassword, which downloads, decrypts, re-encrypts, uploads under a temporary name,
 * deletes the original and renames the upload. The new SHA256 hash is stored for each file's
 * remote volume. At the end the salted new passphrase is hashed into the database options and set
 * as the passphrase option for later operations; Initialize must be called before Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Common.Core;
using Common.DynamicLoader;
using Common.Interface;
using Common.Logging;
using Common.Utility;
using Core.Database;
using DynamicModule.Encryption;

namespace Prisafen.CloudBackup.Core.Operation
{
    public class ChangePasswordHandler : Handler, IChangePasswordHandler
    {
        /// <summary>
        /// Algorithm name for the stored volume hashes, resolved by HashAlgorithmHelper.
        /// </summary>
        private const string VolumeHash = "SHA256";
        /// <summary>
        /// Suffix of the upload written before the original is replaced; a file with it at startup
        /// marks an interrupted change.
        /// </summary>
        private const string TemporaryFileExtension = ".new";
        /// <summary>
        /// Files with this ending are deleted, not re-encrypted.
        /// </summary>
        private const string DbIndexFileExtension = "dindex.zip.aes";

        private readonly IOptions m_options;
        private readonly string m_backendurl;
        private IChangePasswordResults m_result;
        private bool _initialized;
 
        private static readonly string LogTag = Log.LogTagFromType<ChangePasswordHandler>();

        public ChangePasswordHandler(string backendurl, IOptions options)
            : base(nameof(ChangePasswordHandler), backendurl, options)
        {
            m_options = options;
            m_backendurl = backendurl;
        }

        /// <summary>
        /// Must precede Run, which throws while no result object is set.
        /// </summary>
        public void Initialize(IChangePasswordResults result)
        {
            m_result = result;
            _initialized = true;
        }

        /// <summary>
        /// A CryptographicException on one file only skips that file, while any other exception
        /// aborts the run, leaving the files done so far under the new passphrase.
        /// </summary>
        public void Run()
        {
            Log.WriteInformationMessage(LogTag, "Run", "Run method started.");

            if (!_initialized)
            {
                throw new Exception("Uninitialized parameters");
            }

            m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeEncryptionPassword_Prepare);

            Log.WriteInformationMessage(LogTag, "ChangePasswordStarted", "Change password process started");

            using (var database = new LocalDatabase(m_options.Dbpath, "ChangePassword", true))
            using (var backend = BackendLoader.GetBackend(m_backendurl, m_options.RawOptions))
            {
                m_result.SetDatabase(database);

                // The listing is taken once; every later filter works on this snapshot, so files
                // renamed or deleted during cleanup keep their original names in it.
                var allEntries = backend.List().Where(x => !x.IsFolder).ToList();
                if (allEntries.Count == 0)
                {
                    Log.WriteInformationMessage(LogTag, "ChangePasswordEmptyRemoteLocation", "No files were found at the remote location");
                    return;
                }

                Log.WriteInformationMessage(LogTag, "ChangePasswordStarted", "Change password process started, found {0} files", allEntries.Count);

                // Leftover ".new" files from an interrupted run are removed before any new ones
                // are written, so each file can be re-uploaded under the same temporary name. One
                // whose original was already deleted is the only copy left: its rename is finished.
                foreach (var entry in allEntries.Where(x => x.Name.EndsWith(TemporaryFileExtension)))
                {
                    var originalName = entry.Name.Substring(0, entry.Name.Length - TemporaryFileExtension.Length);
                    if (!allEntries.Any(x => x.Name == originalName))
                    {
                        (backend as IListableBackend).Rename(entry.Name, originalName);
                        continue;
                    }
                    Log.WriteVerboseMessage(LogTag, "ChangePasswordDeleteTemporary", "Removing temporary file {0}", entry.Name);
                    backend.Delete(entry.Name);
                }

                foreach (var entry in allEntries.Where(x => x.Name.EndsWith(DbIndexFileExtension)))
                {
                    Log.WriteVerboseMessage(LogTag, "ChangePasswordDeleteDbIndex", "Removing dbindex file {0}", entry.Name);
                    
                    backend.Delete(entry.Name);
                }

                var index = 0;
                // Files finished by the cleanup rename appear in the snapshot only under their
                // ".new" name, so this filter keeps them from being re-encrypted again.
                foreach (var entry in allEntries.Where(x => !x.Name.EndsWith(TemporaryFileExtension) && !x.Name.EndsWith(DbIndexFileExtension)))
                {
                    m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeEncryptionPassword_Running);
                    Log.WriteInformationMessage(LogTag, "ChangePasswordFile", "Changing password for file {0}", entry.Name);
                    
                    index++;
                    if (allEntries.Count == 1)
                    {
                        m_result.OperationProgressUpdater.UpdateProgress(0.5f);
                    }
                    else
                    {
                        // The fraction divides by the whole listing, including the skipped
                        // temporary and index files: with 10 listed files of which 2 are skipped,
                        // progress ends at 0.8.
                        m_result.OperationProgressUpdater.UpdateProgress(index / (float)allEntries.Count);
                    }

                    // If the file is the general configuration, use general passphrase, otherwise use the salted passphrase
                    string oldPassphrase = entry.Name.Equals("config.json", StringComparison.OrdinalIgnoreCase) ? 
                        m_options.RawOptions["old-passphrase"] : 
                        m_options.RawOptions["old-salted-passphrase"];

                    string passphrase = entry.Name.Equals("config.json", StringComparison.OrdinalIgnoreCase) ?
                        m_options.RawOptions["new-passphrase"] :
                        m_options.RawOptions["new-salted-passphrase"];

                    try
                    {
                        var newFileHash = TryChangePassword(backend, entry, oldPassphrase, passphrase);
                        UpdateVolumeHash(entry, newFileHash, database);

                        m_result.ChangedFiles++;
                        Log.WriteInformationMessage(LogTag, "ChangePasswordFile", "Password changed for file {0}, hash: {1}", entry.Name, newFileHash);
                    }
                    catch (CryptographicException e)
                    {
                        // A file that cannot be decrypted, for example under a wrong old
                        // passphrase, keeps its old encryption and stored hash, and is not counted
                        // in ChangedFiles.
                        Log.WriteInformationMessage(LogTag, "ChangePasswordFile", "Password change for file {0} failed: {1}", entry.Name, e.Message);
                    }
                    m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeEncryptionPassword_PrepareDatabase);
                }
                
                // Make sure that the passphrase is updated in the database
                ChangePassphraseInLocalDb(database, m_options.RawOptions["new-salted-passphrase"]);

                // Use the new passphrase for any subsequent operation
                m_options.RawOptions["passphrase"] = m_options.RawOptions["new-salted-passphrase"];
            }

            Log.WriteInformationMessage(LogTag, "ChangePasswordFinished", "Change password process finished");

            // Only a run whose is-last option equals "True" reports completion; otherwise the
            // phase stays at PrepareDatabase.
            if (m_options.RawOptions.TryGetValue("is-last", out string isLast) && isLast == bool.TrueString)
            {
                m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeEncryptionPassword_Complete);
            }
            else
            {
                m_result.OperationProgressUpdater.UpdatePhase(OperationPhase.ChangeEncryptionPassword_PrepareDatabase);
            }
            Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");
        }

        /// <summary>
        /// Writes the new hash for the file's remote volume, keeping the name, state and size read
        /// from the database.
        /// </summary>
        private void UpdateVolumeHash(IFileEntry fileEntry, string hash, LocalDatabase db)
        {
            // The configuration file is not tracked as a remote volume
            if (fileEntry.Name.Equals("config.json", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var data = db.GetRemoteVolume(fileEntry.Name);
            db.UpdateRemoteVolume(data.Name, data.State, data.Size, hash);
        }

        /// <summary>
        /// Updates the passphrase hash in the database
        /// </summary>
        /// <param name="db">Database connection wrapper</param>
        /// <param name="passphrase">New passphrase</param>
        private void ChangePassphraseInLocalDb(LocalDatabase db, string passphrase)
        {
            // Keeps the stored passphrase-salt when present; otherwise a salt of "v1:" plus 64 hex
            // characters from 32 random bytes is made for this hash.
            var dbOptions = db.GetDbOptions(null);
            dbOptions.TryGetValue("passphrase-salt", out string salt);
            if (string.IsNullOrEmpty(salt))
            {
                byte[] bytes = new byte[32];
                RandomNumberGenerator.Fill(bytes);
                salt = "v1:" + Utility.ByteArrayAsHexString(bytes);
            }
            // The passphrase is hashed with the salt over 1200 rounds, and the hex result replaces
            // the passphrase entry written back through SetDbOptions.
            string hexPassphrase = Utility.ByteArrayAsHexString(Utility.RepeatedHashWithSalt(passphrase, salt, 1200));

            dbOptions["passphrase"] = hexPassphrase;
            db.SetDbOptions(dbOptions, null);
        }

        /// <summary>
        /// Computes the hash of a file stream
        /// </summary>
        /// <param name="stream">File stream</param>
        /// <returns>SHA256 hash of the stream</returns>
        private static string CalculateFileHash(Stream stream)
        {
            // Returns the SHA256 digest as Base64: its 32 bytes give a 44-character string.
            using (HashAlgorithm hash = HashAlgorithmHelper.Create(VolumeHash))
            {
                return Convert.ToBase64String(hash.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Helper method to re-encrypt a file and update the hash
        /// </summary>
        /// <param name="backend">Backend where the file is stored</param>
        /// <param name="fileEntry">File entry</param>
        /// <param name="oldPassphrase">Current backend passphrase</param>
        /// <param name="passphrase">New passphrase</param>
        /// <returns>Hashed value</returns>
        private string TryChangePassword(IBackend backend, IFileEntry fileEntry, string oldPassphrase, string passphrase)
        {
            IStreamingBackend streaming = backend as IStreamingBackend;

            // Temporary file
            string temporaryFilename = fileEntry.Name + TemporaryFileExtension;

            string newHash;

            // The whole file is held in memory three times: the download, the plaintext and the
            // new ciphertext.
            using (MemoryStream remoteStream = new MemoryStream())
            {
                using (AESEncryption decrypt = new AESEncryption(oldPassphrase, new Dictionary<string, string>()))
                {
                    streaming.Get(fileEntry.Name, remoteStream);
                    remoteStream.Seek(0, SeekOrigin.Begin);

                    // Decrypted backend file
                    using (MemoryStream plain = new MemoryStream())
                    {
                        decrypt.Decrypt(remoteStream, plain);
                        plain.Seek(0, SeekOrigin.Begin);

                        // Data stored in the cloud
                        using (MemoryStream encrypted = new MemoryStream())
                        {
                            using (AESEncryption encrypt = new AESEncryption(passphrase, new Dictionary<string, string>()))
                            {
                                encrypt.Encrypt(plain, encrypted);
                            }

                            // Hashing and uploading read this same copied buffer, so the stored
                            // hash matches the uploaded bytes.
                            using (MemoryStream s = new MemoryStream(encrypted.ToArray()))
                            {
                                s.Seek(0, SeekOrigin.Begin);

                                newHash = CalculateFileHash(s);
                                
                                // Ensure that the stream is at the beginning, because it is shared between both operations (upload its hash & the file itself)
                                s.Seek(0, SeekOrigin.Begin);

                                // The upload is waited on synchronously; a failure surfaces here
                                // wrapped in an AggregateException, before the original is
                                // touched.
                                streaming.PutAsync(temporaryFilename, s, CancellationToken.None).Wait();
                            }
                        }
                    }
                }
            }

            // Remove the original file
            streaming.Delete(fileEntry.Name);

            // Rename filename.new to filename
            (backend as IListableBackend).Rename(temporaryFilename, fileEntry.Name);

            // The file is back under its original name at this point; an interruption between the
            // delete and the rename leaves only the ".new" copy, which Run's cleanup renames on
            // the next run.
            return newHash;
        }
    }
}

/*
 * Runs one mailbox backup as four concurrent pipeline stages and stores their output as a version.
 * Initialize must come before Run, which reads the results object for the backend writer, the
 * progress updater and the message counts. Run opens the database, backend and block store, begins
 * the backup, and blocks until every stage ends. Only a run that was not aborted flushes the store
 * and completes the version with the files that BackupDatabase collected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Core;
using Common.Interface;
using Common.Logging;
using Core;
using Core.Database;
using Core.Operation;
using Core.Operation.Backup;
using Prisafen.CloudBackup.Core.Operation.Backup;

namespace Prisafen.CloudBackup.Core.Operation
{
    /// <summary>
    /// Backs up a mailbox: its folders and messages pass from MailEnumerationProcess through
    /// MailChangeDetectionProcess and MailBlockProcessor to the engine, which stores them as a new
    /// version. The abort token stops the run before the version is written.
    /// </summary>
    public class MailBackupHandler : global::Common.Core.Handler, IMailBackupHandler
    {
        private static readonly string LogTag = Log.LogTagFromType<MailBackupHandler>();

        private readonly string _backupUrl;
        private readonly IOptions _options;
        private readonly CancellationTokenSource _abortTokenSource;
        private IMailBackupResults _result;
        private bool _initialized;

        public MailBackupHandler(string backupUrl, IOptions options, CancellationTokenSource abortTokenSource) : base("MailBackupHandler", backupUrl, options)
        {
            _backupUrl = backupUrl;
            _options = options;
            _abortTokenSource = abortTokenSource;
        }

        public void Initialize(IMailBackupResults result)
        {
            _result = result;
            _initialized = true;
        }

        public void Run()
        {
            Log.WriteInformationMessage(LogTag, "Run", "Run method started.");

            if (!_initialized)
            {
                throw new Exception("Uninitialized parameters");
            }

            // Disposed in reverse order (store, then backend, then db), also when a stage throws
            // or the run is aborted.
            using (var db = new LocalDatabase(_options.Dbpath, "MailBackup", true))
            using (var backend = new BackendManager(_backupUrl, _options, _result.BackendWriter, db))
            using (var store = new BlockStore(backend, db, _options))
            {
                BackupSteps.Begin(db, backend, _options, _result.BackendWriter);

                var database = new BackupDatabase(db);
                // Must precede the stages, which take no channel arguments and meet through the
                // shared Channels.
                Channels.Reset();
                // Blocks until every stage ends and rethrows a failed stage's own exception rather
                // than an AggregateException.
                Task.WhenAll(
                    MailEnumerationProcess.Run(_options, _result, _abortTokenSource.Token),
                    MailChangeDetectionProcess.Run(database),
                    MailBlockProcessor.Run(_options, database, new BackupStatsCollector(), _result),
                    DataBlockProcessor.Run(store)).GetAwaiter().GetResult();

                // Only the enumeration stage gets this token; a cancelled run throws
                // OperationCanceledException here, which skips Flush and Complete, so no version
                // is written.
                _abortTokenSource.Token.ThrowIfCancellationRequested();

                store.Flush();
                BackupSteps.Complete(db, backend, _options, database.Files, DateTime.UtcNow);
            }

            _result.OperationProgressUpdater.UpdatePhase(OperationPhase.Backup_Complete);
            Log.WriteInformationMessage(LogTag, "Run", "Run method completed. Added: {0}, changed: {1}.", _result.AddedMessages, _result.ChangedMessages);
        }
    }
}

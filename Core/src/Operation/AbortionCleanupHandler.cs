/*
 * Removes every remote volume that the local database lists as not verified, both from the backend
 * and from the database. Initialize must be called before Run, because the results object supplies
 * the database link, the backend writer and the progress updater. Run opens the database, starts
 * one transaction, refreshes and checks the options against the database, and then calls DoRun.
 * DoRun lists the backend files, deletes the ones that match unverified volumes and drops the
 * database records, all inside that transaction. The changes are committed only if DoRun returns
 * without throwing.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Common.Core;
using Common.Core.Database;
using Common.Core.Volumes;
using Common.Interface;
using Core;
using Core.Database;

namespace Prisafen.CloudBackup.Core.Operation;

using Common = global::Common;

public class AbortionCleanupHandler : Common.Core.Handler, IAbortionCleanupHandler
{
    private static readonly string LogTag = Common.Logging.Log.LogTagFromType<AbortionCleanupHandler>();

    private readonly IOptions _options;
    private readonly string _backendUrl;
    private IAbortionCleanupResults _result = null!;
    private bool _initialized;

    public AbortionCleanupHandler(string backendUrl, IOptions options) : base("AbortionCleanupHandler", backendUrl, options)
    {
        _options = options;
        _backendUrl = backendUrl;
    }

    public void Initialize(IAbortionCleanupResults result)
    {
        _result = result;
        _initialized = true;
    }

    public void Run()
    {
        Common.Logging.Log.WriteInformationMessage(LogTag, "Run", "Run method started.");

        if (!_initialized)
        {
            // Without Initialize, _result is still null, so this guard stops the run before the
            // first use of it.
            throw new Exception("Uninitialized parameters");
        }

        if (!File.Exists(_options.Dbpath))
        {
            throw new UserInformationException(
                $"Database file does not exist: {_options.Dbpath}",
                "DatabaseFileMissing");
        }

        using (var db = new LocalDeleteDatabase(_options.Dbpath, "AbortionBackup"))
        {
            var tr = db.BeginTransaction();

            try
            {
                _result.SetDatabase(db);
                // The options are updated from the database and checked before any deletion, so a
                // mismatch throws while nothing has been changed yet.
                Common.Utility.OptionsHelper.UpdateOptionsFromDb(db, _options, tr);
                Common.Utility.OptionsHelper.VerifyParameters(db, _options, tr);
                
                // The backend manager and every database call use this one transaction, so all
                // record removals are committed or rolled back together.
                DoRun(db, ref tr);

                using (new Common.Logging.Timer(LogTag, "AbortionBackup", "AbortionBackup"))
                    tr.Commit();

                db.WriteResults();
                // Setting tr to null marks success so the finally block skips the rollback. If
                // anything above throws, the rollback runs, and its own errors are swallowed so
                // the first exception is the one that propagates.
                tr = null;
            }
            finally
            {
                if (tr != null)
                    try { tr.Rollback(); }
                    catch { }
            }
        }

        Common.Logging.Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");
    }

    private void DoRun(ILocalDeleteDatabase db, ref IDbTransaction tr)
    {
        Common.Logging.Log.WriteInformationMessage(LogTag, "AbortionCleanup", "Abortion cleanup process started.");

        using (var backendManager = new BackendManager(_backendUrl, _options, _result.BackendWriter, db))
        {
            backendManager.Transaction = tr;

            // Only listed files whose names parse as volumes and carry the configured prefix are
            // kept, keyed by file name. ToDictionary throws if two kept entries share a name.
            var filteredList = backendManager.List()
                .Select(n => new { n, p = VolumeBase.ParseFilename(n) })
                .Where(f => f.p != null && f.p.Prefix == _options.Prefix)
                .Select(f => f.p!)
                .ToDictionary(x => x.File.Name, x => x);

            var remoteVolumes = db.GetNotVerifiedRemoteVolumes(tr).ToList();

            var count = 0;
            foreach (var remoteVolumeEntry in remoteVolumes)
            {
                Common.Logging.Log.WriteInformationMessage(LogTag, "AbortionCleanup", "Data cleaning for remote volume {0}.", remoteVolumeEntry.Name);

                var isExists = filteredList.TryGetValue(remoteVolumeEntry.Name, out _);

                count++;
                // Progress is count divided by total, so with 4 volumes it reads 0.25, 0.5, 0.75
                // and 1.0. A single volume reports 0.5 instead of 1.0.
                if (remoteVolumes.Count == 1)
                {
                    _result.OperationProgressUpdater.UpdateProgress(0.5f);
                }
                else
                {
                    _result.OperationProgressUpdater.UpdateProgress(count / (float)remoteVolumes.Count);
                }

                // The remote delete happens only when the file was found in the listing. The
                // database record is removed either way, so volumes already gone from the backend
                // are still cleared locally.
                if (isExists)
                {
                    backendManager.Delete(remoteVolumeEntry.Name, remoteVolumeEntry.Size, true);
                }
                
                db.RemoveRemoteVolume(remoteVolumeEntry.Name, tr);
                
                Common.Logging.Log.WriteInformationMessage(LogTag, "AbortionCleanup", $"Finished data cleaning.");
            }

            Common.Logging.Log.WriteInformationMessage(LogTag, "AbortionCleanup", "Data cleaning completed.");
        }

    }
}

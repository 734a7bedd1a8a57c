/*
 * Tries to recover from a failed backup by running repair actions chosen by failure reason and
 * then running the backup again. Each reason maps to an ordered list of actions: repair, delete
 * the local database and repair, compact, or purge broken files. After an action, a new
 * BackupHandler run decides success. If the action or the backup throws, the reason extracted from
 * the exception picks the next step. One attempt counter, shared across recursive calls, limits
 * the total number of actions. Initialize must be called before Run.
 */
using Common;
using Common.Core;
using Common.Interface;
using Common.Logging;
using Common.Utility;
using Core;
using Core.Operation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Prisafen.CloudBackup.Core.Operation;

public class AutoRepairHandler : global::Common.Core.Handler, global::Common.Core.IAutoRepairHandler
{
    private static readonly string LogTag = Log.LogTagFromType<AutoRepairHandler>();
    private static readonly string LogId = "AutoRepair";

    private readonly string _backendUrl;
    private readonly global::Common.Core.IOptions _options;
    private IAutoRepairResults _result = default!;
    private bool _initialized;
    private readonly CancellationTokenSource _abortTokenSource;
    private readonly IDictionary<FailureBackupReason, IEnumerable<string>> _solutions;

    /// <summary>
    /// The counter is never reset, so one handler instance spends its attempt budget only once.
    /// </summary>
    private int _currentAttempt = 0;
    private readonly int _maxAttempts;
    private readonly FailureBackupReason _primaryReason;

    private const string RepairAction = "repair";
    private const string DelDbAndRepairAction = "delete-local-db-and-repair";
    private const string CompactAction = "compact";
    private const string PurgeBrokenFilesAction = "purge-broken-files";

    public AutoRepairHandler(string backendUrl, global::Common.Core.IOptions options, CancellationTokenSource abortTokenSource) :
        base("AutoRepairHandler", backendUrl, options)
    {
        _backendUrl = backendUrl;
        _options = options;
        _abortTokenSource = abortTokenSource;

        _solutions = new Dictionary<FailureBackupReason, IEnumerable<string>>()
        {
            {
                FailureBackupReason.DatabaseIsBrokenConsiderPurgeOrRepair,
                new[] { RepairAction, DelDbAndRepairAction, CompactAction }
            },
            {
                FailureBackupReason.DatabaseFileIsLockedByAnotherProcess,
                new[] { DelDbAndRepairAction }
            },
            {
                FailureBackupReason.DatabaseReportedAsBrokenByCanary,
                new[] { RepairAction, DelDbAndRepairAction }
            },
            {
                FailureBackupReason.NoRemoteFilesFoundForNonEmptyDatabase,
                new[] { RepairAction, DelDbAndRepairAction }
            },
            {
                FailureBackupReason.BlocksInBlocklistsWereUsedAndDoNotExist,
                new[] { RepairAction, DelDbAndRepairAction }
            },
            {
                FailureBackupReason.SqlCommandTimedOut,
                new[] { RepairAction, DelDbAndRepairAction }
            },
            {
                FailureBackupReason.MissingRemoteFilesInDatabaseReportedAsEmpty,
                new[] { DelDbAndRepairAction }
            },
            {
                FailureBackupReason.RemoteFilesFoundWereNotListedInDatabase,
                new[] { PurgeBrokenFilesAction }
            }
        };

        // The sum of all list lengths is 3+1+2+2+2+2+1+1 = 14, so at most 14 actions run and
        // progress is reported in fourteenths.
        _maxAttempts = _solutions.SelectMany(x => x.Value).Count();

        // The reason is read from the options when the handler is constructed, not when Run is
        // called.
        _primaryReason = options.FailureBackupReason;
    }

    public void Initialize(IAutoRepairResults result)
    {
        _result = result;
        _initialized = true;
    }

    public void Run(string[] sources, IFilter filter)
    {
        Log.WriteInformationMessage(LogTag, "Run", "Run method started.");

        if (!_initialized)
        {
            throw new Exception("Uninitialized parameters");
        }

        _result.OperationProgressUpdater.UpdatePhase(OperationPhase.AutoRepair_Started);

        // This check comes before the None check, so a missing database file throws even when
        // there is nothing to repair.
        if (!File.Exists(_options.Dbpath))
        {
            throw new Exception("Database file does not exist: " + _options.Dbpath);
        }

        if (_primaryReason == FailureBackupReason.None)
        {
            Log.WriteInformationMessage(LogTag, LogId, $"There is no reason to repair.");
            // Returning here leaves Complete unset.
            return;
        }

        Log.WriteInformationMessage(LogTag, LogId, $"Auto repair started with reason: {_primaryReason}.");

        var solutions = _solutions[_primaryReason].ToList();
        ApplySolutions(sources, filter, solutions, _primaryReason);

        Log.WriteInformationMessage(LogTag, "Run", "Run method completed.");
    }

    /// <summary>
    /// Tries each solution in turn. A failure with the reason of the list moves to the next
    /// solution; a different known reason switches to that reason's list by recursion; an unknown
    /// reason stops. The shared attempt counter bounds the recursion.
    /// </summary>
    private void ApplySolutions(string[] sources, IFilter filter, List<string> solutions, FailureBackupReason reason)
    {
        foreach (var solution in solutions)
        {
            try
            {
                // The check is inside the try and returns, and every caller returns after its
                // recursive call, so reaching the limit ends the whole chain.
                if (_currentAttempt >= _maxAttempts)
                {
                    Log.WriteInformationMessage(LogTag, LogId, $"Solution '{solution}' stopped. Max attempts.");
                    return;
                }

                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.AutoRepair_ApplySolution);

                _currentAttempt++;
                // For example, the third attempt reports 3 / 14, about 0.21.
                var progress = _currentAttempt / (float)_maxAttempts;
                _result.OperationProgressUpdater.UpdateProgress(progress);

                Log.WriteInformationMessage(LogTag, LogId, $"Auto repair solution started. Solution name: {solution}.");

                switch (solution)
                {
                    case RepairAction:
                        Repair();
                        break;

                    case DelDbAndRepairAction:
                        // The local database file is removed first, and then the same repair as
                        // RepairAction runs.
                        File.Delete(_options.Dbpath);
                        Repair();
                        break;

                    case CompactAction:
                        Compact();
                        break;

                    case PurgeBrokenFilesAction:
                        PurgeBrokenFiles();
                        break;
                }

                Log.WriteInformationMessage(LogTag, LogId, $"Auto repair solution completed. Solution name: {solution}.");

                // The backup runs after every action. An exception from either the action or the
                // backup goes to the catch below, and Complete is set only when both succeed.
                Backup(sources, filter);

                _result.Complete = true;
                _result.OperationProgressUpdater.UpdatePhase(OperationPhase.AutoRepair_Complete);
                Log.WriteInformationMessage(LogTag, LogId, "Auto repair is complete.");
                return;
            }
            catch (Exception ex)
            {
                Log.WriteErrorMessage(LogTag, LogId, ex, $"Auto repair failed.");

                var failureReason = global::Common.Utility.Utility.GetFailureBackupReason(ex);

                // An exception that gives no known reason ends the auto repair quietly, with
                // Complete left unset.
                if (failureReason == FailureBackupReason.None)
                {
                    return;
                }

                // The same reason moves on to the next action in the current list. For example, if
                // DatabaseIsBrokenConsiderPurgeOrRepair fails again after repair, the next action
                // is delete-local-db-and-repair.
                if (failureReason == reason)
                {
                    continue;
                }

                // A different reason starts that reason's list from its first action. Returning
                // afterwards means the rest of the current list is not tried.
                var newSolutions = _solutions[failureReason].ToList();
                ApplySolutions(sources, filter, newSolutions, failureReason);
                return;
            }
        }
    }

    private void Backup(string[] sources, IFilter filter)
    {
        Log.WriteInformationMessage(LogTag, LogId, $"Auto repair backup started.");

        // The cast throws InvalidCastException if the results object is not a BackupResults.
        var backupResults = (BackupResults)_result.BackupResults;

        using (var backupHandler = new global::Core.Operation.BackupHandler(_backendUrl, _options, backupResults, _abortTokenSource))
        {
            backupHandler.Run(sources, filter);
        }

        Log.WriteInformationMessage(LogTag, LogId, $"Auto repair backup completed.");
    }

    private void Repair()
    {
        // A fresh RepairResults is used here and is not linked to _result, unlike Compact, which
        // wraps _result.
        var repairResults = new RepairResults();

        var repairHandler = new global::Core.Operation.RepairHandler(_backendUrl, _options, repairResults);
        repairHandler.Run();
    }

    private void Compact()
    {
        var compactResults = new CompactResults(_result);

        var compactHandler = new global::Core.Operation.CompactHandler(_backendUrl, _options, compactResults);
        compactHandler.Run();
    }

    private void PurgeBrokenFiles()
    {
        Log.WriteInformationMessage(LogTag, LogId, $"Auto repair purge broken files started.");

        var purgeResults = (PurgeBrokenFilesResults)_result.PurgeBrokenFilesResults;

        var purgeHandler = new global::Core.Operation.PurgeBrokenFilesHandler(_backendUrl, _options, purgeResults);
        purgeHandler.Run();

        Log.WriteInformationMessage(LogTag, LogId, $"Auto repair purge broken files completed.");
    }
}

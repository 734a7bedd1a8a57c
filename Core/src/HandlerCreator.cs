/*
 * Factory that builds one operation handler per call, passing the backend or backup URL and the
 * options straight to the matching handler in the Operation namespace; the mail backup and
 * auto-repair handlers also receive the caller's cancellation token source, so the caller can
 * cancel the work they run.
 */
using System.Threading;
using Common.Core;

namespace Prisafen.CloudBackup.Core;

public class HandlerCreator : IHandlerCreator
{
    public IAbortionCleanupHandler CreateAbortionCleanupHandler(string backendUrl, IOptions options)
    {
        return new Operation.AbortionCleanupHandler(backendUrl, options);
    }

    public IChangeBlockSizeHandler CreateChangeBlockSizeHandler(string backendUrl, IOptions options)
    {
        return new Operation.ChangeBlockSizeHandler(backendUrl, options);
    }

    public IChangePasswordHandler CreateChangePasswordHandler(string backendUrl, IOptions options)
    {
        return new Operation.ChangePasswordHandler(backendUrl, options);
    }

    public IMailRestoreHandler CreateMailRestoreHandler(string backupUrl, IOptions options)
    {
        return new Operation.MailRestoreHandler(backupUrl, options);
    }

    /// <summary>
    /// The same CancellationTokenSource instance is handed on, not a new one, so cancelling it from
    /// the caller affects the created handler.
    /// </summary>
    public IMailBackupHandler CreateMailBackupHandler(string backupUrl, IOptions options, CancellationTokenSource abortTokenSource)
    {
        return new Operation.MailBackupHandler(backupUrl, options, abortTokenSource);
    }


    public IAutoRepairHandler CreateAutoRepairHandler(string backupUrl, IOptions options, CancellationTokenSource abortTokenSource)
    {
        return new Operation.AutoRepairHandler(backupUrl, options, abortTokenSource);
    }
}

/*
 * REST endpoint for reading and changing the default dblock size. PUT runs its checks in order: a
 * non-empty body, no pending PPU top-up, a parseable JSON object, a token valid for the
 * ChangeDblockSize context, an allowed size, and a size different from the current one. Only after
 * all of them pass does the service change the backups' block size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Common.Logging;
using Common.Serialization;
using Common.Server;
using Common.WebServer;
using Prisafen.CloudBackup.Common.Activation;
using Prisafen.CloudBackup.Server.Properties;
using Prisafen.CloudBackup.Server.Services;

namespace Prisafen.CloudBackup.Server.WebServer.RESTMethods
{
    public class DblockSize : IRESTMethodGET, IRESTMethodPUT
    {
        private static readonly string LogTag = Log.LogTagFromType<DblockSize>();

        /// <summary>
        /// Each endpoint object creates its own service instance.
        /// </summary>
        private readonly IBlockSizeService service = new BlockSizeService();

        public void GET(string key, RequestInfo info)
        {
            var blockSize = service.GetBlockSize();

            // Replies with an object holding a single DblockSize property.
            info.OutputOK(new { DblockSize = blockSize });
        }

        public void PUT(string key, RequestInfo info)
        {
            var body = info.GetRequestBody();

            if (string.IsNullOrWhiteSpace(body))
            {
                info.ReportClientError(Resources.Missing_data_object, HttpStatusCode.BadRequest);
                return;
            }

            if (global::Server.Program.ServiceProvider.ApplicationService.IsPpuTopUpNeeded())
            {
                info.ReportClientError(Resources.Service_inactive__PPU_topup_needed_, HttpStatusCode.BadRequest);
                return;
            }
            
            Dictionary<string, string> data = null;
            try
            {
                data = Serializer.Deserialize<Dictionary<string, string>>(new StringReader(body));
                if (data == null)
                {
                    info.ReportClientError(Resources.Data_object_had_no_entry, HttpStatusCode.BadRequest);
                    return;
                }

                // A missing or blank token gets the same Invalid_token response as a token the
                // activator rejects.
                if (!data.TryGetValue("token", out var token) || string.IsNullOrWhiteSpace(token))
                {
                    info.OutputError(null, HttpStatusCode.BadRequest, Resources.Invalid_token);
                    return;
                }

                var activator = new CloudBackupActivator();


                if (!activator.ValidateToken(global::Server.Program.DataConnection.ApplicationSettings.ServiceId,
                        global::Server.Program.InstallationId, token, TokenContext.ChangeDblockSize))
                {
                    info.OutputError(null, HttpStatusCode.BadRequest, Resources.Invalid_token);
                    return;
                }

                // Mail backup allows "4mb" or "8mb"; other installations allow "4mb" or "16mb".
                // The match is exact, so "4MB" is rejected.
                var availableDblockSizes = CloudBackup.Common.CloudBackupApp.MailBackup
                        ? new[] { "4mb", "8mb" }
                        : new[] { "4mb", "16mb" };

                if (!data.TryGetValue("dblock-size", out var dblockSize) ||
                    !Array.Exists(availableDblockSizes, x => x == dblockSize))
                {
                    info.ReportClientError(Resources.Incorrect_dblock_size, HttpStatusCode.BadRequest);
                    return;
                }
 
                service.SetDefaultDblockSize(); // If we have dblock-size = null in settings -> we have options.volume size

                // Rejects a request for the current size in three cases: an exact match (stored
                // "4mb", requested "4mb"); a stored "64mb" with a request equal to the default
                // volume size; or an empty stored value with that same request. Because && binds
                // tighter than ||, the last clause combines the empty check with the size check.
                if (dblockSize ==
                    global::Server.Program.DataConnection.ApplicationSettings.DefaultDblockSize ||
                    (global::Server.Program.DataConnection.ApplicationSettings.DefaultDblockSize.Equals("64mb",
                         StringComparison.OrdinalIgnoreCase) &&
                     dblockSize == Core.Options.DefaultVolumeSize) ||
                    (string.IsNullOrEmpty(global::Server.Program.DataConnection.ApplicationSettings.DefaultDblockSize)) &&
                    dblockSize == Core.Options.DefaultVolumeSize)
                {
                    info.ReportClientError(Resources.The_same_block_sizes_, HttpStatusCode.BadRequest);
                    return;
                }


                // The request is answered only after ChangeBlockSizeBackups returns.
                service.ChangeBlockSizeBackups(dblockSize);

                info.OutputOK();
                return;
            }
            catch (Exception ex)
            {
                Log.WriteErrorMessage(LogTag, "ChangeBlockSize", ex, "Error while changing block size: {0}",
                    ex.Message);

                // A null data means the exception came from parsing, which is reported as a 400
                // with its message; failures after parsing give a 500.
                if (data == null)
                {
                    info.ReportClientError(
                        string.Format(Resources.Unable_to_parse_data_object___0_, ex.Message),
                        HttpStatusCode.BadRequest);
                }
                else
                {
                    info.ReportClientError(Resources.Error,
                        HttpStatusCode.InternalServerError);
                }
                return;
            }

            // Not reached: every path above writes its response and returns.
            info.ReportClientError(Resources.Invalid_request, HttpStatusCode.BadRequest);
        }
    }
}

/*
 * Checks mail settings by building a client from the option dictionary and connecting once,
 * returning true, false or null.
 */
using Common.Logging;
using Common.Server;
using MailKit.Security;
using Prisafen.CloudBackup.Common.DynamicLoader;
using System;
using System.Collections.Generic;

namespace Prisafen.CloudBackup.Server.Services
{
    public class MailService : IMailService
    {
        private static readonly string LogTag = Log.LogTagFromType<MailService>();

        public bool? CheckConnection(Dictionary<string, string> options)
        {
            try
            {
                // The client is disposed when the block ends, so the connection serves only as a
                // probe.
                using (var client = MailClientLoader.GetModule(options))
                {
                    client.Connect();
                }
            }
            catch (AuthenticationException ex)
            {
                Log.WriteErrorMessage(LogTag, "CheckMailConnection", ex, "Error while checking mail connection: {0}", ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                Log.WriteErrorMessage(LogTag, "CheckMailConnection", ex, "Error while checking mail connection: {0}", ex.Message);
                return false;
            }

            return true;
        }
    }
}

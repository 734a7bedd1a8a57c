/*
 * Forwards job notifications to Activator, first turning the action string into a NotifyAction
 * value.
 */
using Common.Logging;
using Common.Server;
using Prisafen.CloudBackup.Common.Activation;
using System;

namespace Prisafen.CloudBackup.Server.Services
{
    public class NotificationService : BaseService, INotificationService
    {

        public string DynamicId
        {
            get
            {
                return "NotificationService";
            }
        }

        public void Notify(string serviceId, string installationId, string action, string name, DateTime startTime, DateTime endTime, bool error, NotificationContextData context)
        {
            Activator.Notify(serviceId, installationId, ParseAction(action), name, startTime, endTime, error, context);
        }

        public void NotifySuccess(string serviceId, string installationId, string action, string name, DateTime startTime, DateTime endTime)
        {
            Activator.NotifySuccess(serviceId, installationId, ParseAction(action), name, startTime, endTime);
        }

        private NotifyAction ParseAction(string action)
        {
            // The match ignores case; a name that matches no member throws ArgumentException
            // before Activator is called.
            return (NotifyAction)Enum.Parse(typeof(NotifyAction), action, true);
        }
    }
}

/*
 * Result of ExpireInfo, holding expiry flags and a date; Failed means the service state could not
 * be read.
 */
using System;

namespace Prisafen.CloudBackup.Common.Activation
{
    public class ExpireInfo
    {
        public bool Expired { get; set; }

        public bool ExpireSoon { get; set; }
        
        public bool TrialExpireSoon { get; set; }

        public DateTime ValidTo { get; set; }

        public bool Failed { get; set; }

        public bool TestService { get; set; }

        public bool TrialService { get; set; }
    }
}

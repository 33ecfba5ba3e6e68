/*
 * Cached subscription snapshot for one email and computer: its licenses plus the last server date
 * and last run date.
 */
using System;
using NORSAVAN.Model.Managers;

namespace NORSAVAN.Model.Licensing
{
    public sealed class SubscriptionState
    {
        public int Version { get; set; } = 1;
        public string Email { get; set; }
        public string ComputerId { get; set; }
        public DateTime LastOnlineDate { get; set; }
        public DateTime LastRunDate { get; set; }
        public LicenseInfo[] Licenses { get; set; }
    }
}

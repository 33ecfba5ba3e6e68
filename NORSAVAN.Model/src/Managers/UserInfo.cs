/*
 * Carries the account credentials, server reply fields and blocking flags that ApiManager builds
 * and caches. SubscriptionLicenses starts as an empty array rather than null.
 */
using System;

namespace NORSAVAN.Model.Managers
{
    public class UserInfo
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Company { get; set; }
        public string ComputerName { get; set; }
        public string AccessToken { get; set; }
        /// <summary>
        /// Null by default; ApiManager starts it as an empty array and Login fills it with matched
        /// installed plugins.
        /// </summary>
        public PluginInfo[] Licenses { get; set; }
        public LicenseInfo[] SubscriptionLicenses { get; set; } = Array.Empty<LicenseInfo>();
        public bool HasLimetExceededError { get; set; }
        public bool HasComputerBlockedError { get; set; }
        public DateTime? ServerDate { get; set; }
    }
}

/*
 * Holds one subscription license parsed from the server reply. SpentTrial is excluded from
 * Json.NET serialization.
 */
using System;

namespace NORSAVAN.Model.Managers
{
    public class LicenseInfo
    {
        public string ProgramCode { get; set; }
        public string LicenseType { get; set; }
        public DateTime ExpirationDate { get; set; }
        public bool TrialUnavailable { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string SpentTrial { get; set; }
    }
}

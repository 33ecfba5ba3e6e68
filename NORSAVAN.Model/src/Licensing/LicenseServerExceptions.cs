/*
 * Two exceptions without messages: one for an unreachable server, which the manager treats as
 * offline, and one for an unusable response.
 */
using System;

namespace NORSAVAN.Model.Licensing
{
    public sealed class LicenseServerUnavailableException : Exception
    {
        public LicenseServerUnavailableException() { }
    }

    public sealed class LicenseServerResponseException : Exception
    {
        public LicenseServerResponseException() { }
    }
}

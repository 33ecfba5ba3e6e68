using System;
using System.Security.Cryptography;
using System.Text;
using NORSAVAN.Model.Security;

namespace NORSAVAN.Library.Licensing;

/// <summary>
/// Protects text for the current Windows user (DPAPI); the protected form is Base64, so ASCII.
/// Off Windows, DPAPI is missing and both directions throw CryptographicException.
/// </summary>
public sealed class DpapiCredentialProtector : ICredentialProtector
{
    public string Protect(string value) =>
        Convert.ToBase64String(Dpapi(() => ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)));

    public string Unprotect(string value) =>
        Encoding.UTF8.GetString(Dpapi(() => ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)));

    static byte[] Dpapi(Func<byte[]> call)
    {
        try { return call(); }
        catch (PlatformNotSupportedException error) { throw new CryptographicException(error.Message, error); }
    }
}

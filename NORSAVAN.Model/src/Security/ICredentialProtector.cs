/*
 * A pair of reversible string transforms for stored credentials.
 */
namespace NORSAVAN.Model.Security
{
    public interface ICredentialProtector
    {
        string Protect(string value);
        string Unprotect(string value);
    }
}

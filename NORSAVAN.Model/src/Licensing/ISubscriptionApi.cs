/*
 * Fetches an account's subscription details from the server for one computer.
 */
using System.Threading.Tasks;
using NORSAVAN.Model.Managers;

namespace NORSAVAN.Model.Licensing
{
    public interface ISubscriptionApi
    {
        Task<UserInfo> GetSubscriptionInfo(string email, string password, string computerId);
    }
}

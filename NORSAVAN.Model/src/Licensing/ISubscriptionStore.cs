/*
 * Persists one cached subscription state, which can be read, overwritten or removed.
 */
namespace NORSAVAN.Model.Licensing
{
    public interface ISubscriptionStore
    {
        SubscriptionState Read();
        void Save(SubscriptionState state);
        void Delete();
    }
}

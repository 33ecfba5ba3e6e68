/*
 * Fixed code and display name of this product, used for license lookups.
 */
namespace NORSAVAN.Model.Licensing
{
    public static class SubscriptionProduct
    {
        public const string Code = "3578";
        public const string Name = "LANBEREX Deviation";
    }
}

/*
 * String codes that tell a company billing party from a person.
 */
namespace DraviLin.Shared.Models
{
    public static class BillingPartyTypes
    {
        public const string Company = "company";
        public const string Person = "person";
    }
}

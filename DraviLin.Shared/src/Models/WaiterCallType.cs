/*
 * String codes for a waiter call's kind: six fixed lowercase words, plus CustomPrefix, which ends
 * in a colon that separates it from the free text after it.
 */
namespace DraviLin.Shared.Models
{
    public static class WaiterCallType
    {
        public const string Waiter = "waiter";
        public const string Bill = "bill";
        public const string Water = "water";
        public const string Menu = "menu";
        public const string Other = "other";
        public const string Feedback = "feedback";
        // Free-text request stored as custom:<text>.
        public const string CustomPrefix = "custom:";
    }
}

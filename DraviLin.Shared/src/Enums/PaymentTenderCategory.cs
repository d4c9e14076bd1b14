namespace DraviLin.Shared.Enums;

// Payment tender categories. Values from 8 up are finer tender subtypes.
public enum PaymentTenderCategory
{
    /// <summary>
    /// Values start at 1, so 0 is not a valid category.
    /// </summary>
    Cash = 1,
    Card = 2,
    Digital = 3,
    BankTransfer = 4,
    Check = 5,
    Credit = 6,
    Other = 7,

    /// <summary>
    /// From 8 up, the values refine Card and Digital, for example CreditCard and DebitCard under
    /// Card.
    /// </summary>
    CreditCard = 8,
    DebitCard = 9,
    DigitalWallet = 10,
    Voucher = 11,
    CustomerAccount = 12,

    /// <summary>
    /// From 13 up, tenders that the POS kernel names on its own and reversals map back to.
    /// </summary>
    MobilePayment = 13,
    BankPaymentChannel = 14,
    OnlinePayment = 15,
    GiftCard = 16,
    PublicInstitutionSupport = 17,
    MealCard = 18
}

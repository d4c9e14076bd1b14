/*
 * Declares payment creation outcomes, the tender categories a payment can use, and the
 * stored-value ledger kinds, with None at 0.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosPaymentCreateDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}

/// <summary>
/// Values run from 0 to 25 without gaps; a new category takes the next unused number so every
/// existing one keeps its value.
/// </summary>
public enum PosPaymentTenderCategory
{
    Cash = 0,
    CreditCard = 1,
    DebitCard = 2,
    GiftCard = 3,
    Provider = 4,
    DigitalWallet = 5,
    Voucher = 6,
    CustomerAccount = 7,
    CustomerCredit = 8,
    Credit = 9,
    Card = 10,
    Digital = 11,
    BankTransfer = 12,
    Check = 13,
    Other = 14,
    CardIntegrated = 15,
    OnlinePlatform = 16,
    Complimentary = 17,
    CourierCollection = 18,
    LoyaltyPoints = 19,
    Campaign = 20,
    MobilePayment = 21,
    BankPaymentChannel = 22,
    OnlinePayment = 23,
    PublicInstitutionSupport = 24,
    MealCard = 25,
}

public enum PosPaymentValueLedgerKind
{
    None = 0,
    GiftCard = 1,
    StoreCredit = 2,
    Loyalty = 3,
}

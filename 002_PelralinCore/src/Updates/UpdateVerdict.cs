/*
 * Lists update check outcomes with explicit values 0 to 12; Offer is 0, so a default-initialised
 * verdict reads as Offer.
 */
namespace Pelralin.Core.Updates
{
    /// <summary>نتيجة فحص التحديث.</summary>
    public enum UpdateVerdict
    {
        Offer = 0,
        Corrupt = 1,
        UnknownKey = 2,
        BadSignature = 3,
        WrongProduct = 4,
        Expired = 5,
        Replayed = 6,
        NotNewer = 7,
        TooOld = 8,
        Paused = 9,
        NotInRing = 10,
        NoKeys = 11,
        NeedsFullSetup = 12,
    }
}

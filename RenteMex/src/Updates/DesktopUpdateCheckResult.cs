namespace RenteMex.Updates;

/// <summary>
/// Members have explicit numbers, so reordering them does not change any stored or compared value.
/// </summary>
public enum DesktopUpdateCheckResult
{
    None = 0,
    Offer = 1,
    Offline = 2,
    Timeout = 3,
    Untrusted = 4,
    BadSignature = 5,
    Withdrawn = 6,
    Current = 7,
}

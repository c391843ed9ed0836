namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// The length of a tag's UID: 4, 7 or 10 bytes.
/// </summary>
public enum UidType
{
    Unknown,
    Single,
    Double,
    Triple
}

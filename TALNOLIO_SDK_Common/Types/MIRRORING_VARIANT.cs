namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// What the tag mirrors into a record: its UID, its read counter, or both.
/// </summary>
public enum MIRRORING_VARIANT
{
    NO_MIRRORING,
    UID,
    CNT,
    UIDxCNT
}

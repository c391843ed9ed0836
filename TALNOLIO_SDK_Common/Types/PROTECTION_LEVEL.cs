namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// What a tag's password protects, as written to its access configuration.
/// </summary>
public enum PROTECTION_LEVEL : byte
{
    WRITE_PROTECTION = 0
}

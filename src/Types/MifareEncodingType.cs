namespace DRARONIX.Types;

/// <summary>
/// What a Mifare card is prepared for.
/// </summary>
public enum MifareEncodingType
{
    /// <summary>An NDEF message (MAD and NDEF application) that records can be written to.</summary>
    Ndef
}

namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// The chips a tag can have, by chip name (without spaces) and user memory in bytes, 0 where it
/// is not known.
/// </summary>
public class TagType
{
    public static readonly TagType NTag203 = new("NTAG203", 144);
    public static readonly TagType NTag213 = new("NTAG213", 144);
    public static readonly TagType NTag215 = new("NTAG215", 504);
    public static readonly TagType NTag216 = new("NTAG216", 888);
    public static readonly TagType NTag413 = new("NTAG413");
    public static readonly TagType NTag424 = new("NTAG424");
    public static readonly TagType NTag213TT = new("NT2H1311TT");
    public static readonly TagType TagNT3H = new("NT3H1101");
    public static readonly TagType Ultralight = new("MF0ICU1", 48);
    public static readonly TagType UltralightC = new("MF0ICU2", 144);
    public static readonly TagType UltralightEV1 = new("MF0UL11", 64);
    public static readonly TagType Desfire = new("DESFire");
    public static readonly TagType Unknown = new("Unknown");

    private TagType(string chipName, int userDataSize = 0)
    {
        ChipName = chipName;
        UserDataSize = userDataSize;
    }

    public string ChipName { get; }
    public int UserDataSize { get; }
}

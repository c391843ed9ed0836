using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Model;

/// <summary>
/// A tag as read from a reader, or the content to write to one.
/// </summary>
public class Tag
{
    public string? Uid { get; set; }
    public UidType UidType { get; set; }
    public TagType TagType { get; set; } = TagType.Unknown;
    public bool IsLocked { get; set; }

    /// <summary>True when the same tag was already reported on the last read.</summary>
    public bool AlreadyRead { get; set; }

    public List<NdefRecord> NdefRecords { get; set; } = new();
}

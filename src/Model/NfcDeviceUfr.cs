using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace DRARONIX.Model;

/// <summary>
/// A uFR reader: its place in the uFCoder reader list, serial, handle, and the UID read last.
/// </summary>
public class NfcDeviceUfr : NfcDevice
{
    public NfcDeviceUfr(string readerName, ReaderType readerType) : base(readerName, readerType)
    {
    }

    public int Index { get; set; }
    public string SerialNb { get; set; } = "";
    public UIntPtr Handle { get; set; }

    /// <summary>The UID of the card read last, null when no card was there.</summary>
    public string? LastUid { get; set; }

    public bool Opened { get; set; }
}

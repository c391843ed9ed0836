using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Model;

/// <summary>
/// An NFC reader as the API lists it.
/// </summary>
public class NfcDevice
{
    public NfcDevice(string readerName, ReaderType readerType)
    {
        ReaderName = readerName;
        ReaderType = readerType;
    }

    public string ReaderName { get; }
    public ReaderType ReaderType { get; }
}

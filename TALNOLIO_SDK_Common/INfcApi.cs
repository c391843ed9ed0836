using TALNOLIO_SDK_Common.Model;

namespace TALNOLIO_SDK_Common;

/// <summary>
/// Common API of the NFC readers: monitoring devices for tags and the events it raises.
/// </summary>
public interface INfcApi : IDisposable
{
    delegate void OnErrorWhileTagReadingHandler(object sender, NfcApiEventArgs e);
    delegate void OnErrorWhileTagWritingHandler(object sender, NfcApiEventArgs e);
    delegate void OnTagReadHandler(object sender, NfcApiEventArgs e);
    delegate void OnTagRemovedHandler(object sender, NfcApiEventArgs e);

    /// <summary>
    /// Opens the given devices and raises OnTagRead and OnTagRemoved for them until monitoring stops.
    /// </summary>
    bool StartMonitoring(List<NfcDevice> devices);

    /// <summary>
    /// Stops monitoring without a device list; returns false where the reader needs one.
    /// </summary>
    bool StopMonitoring();

    /// <summary>
    /// Stops monitoring and closes the given devices.
    /// </summary>
    bool StopMonitoring(List<NfcDevice> devices);

    /// <summary>
    /// The device an event comes from and the tag it concerns, if any.
    /// </summary>
    class NfcApiEventArgs : EventArgs
    {
        public NfcApiEventArgs(NfcDevice device, Tag? tag)
        {
            Device = device;
            Tag = tag;
        }

        public NfcDevice Device { get; }
        public Tag? Tag { get; }
    }
}

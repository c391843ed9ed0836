/*
 * Lists the readers the uFCoder library reports, opens chosen ones, polls them on a background
 * worker for tag arrivals and removals, and passes tag writes on to UfrUtil. GetAllReaders uses
 * the reader-list API and gives each device its list index and a handle. GetReaders instead opens
 * the first reader directly and can probe serial ports, saving the answering port in the static
 * UfrNanoOnlinePort for StartMonitoring to reuse. StartMonitoring opens every device, stores the
 * list in _nfcDevices and starts the worker, whose loop runs while _isPolling is true;
 * StopMonitoring clears that flag and closes each handle. Each write method turns an
 * NfcWritingException into a false result plus an OnErrorWhileTagWriting event, and any other
 * exception passes through to the caller.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Text;
using TALNOLIO_SDK_Common;
using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;
using DRARONIX.Model;
using DRARONIX.Types;
using DRARONIX.Util;


namespace DRARONIX;

/// <summary>
/// API for all uFR NFC-Readers of D-Logic.
/// </summary>
public sealed class NfcApiUfr : INfcApi
{
    /// <summary>
    /// Logger named after this class; shared by all instances.
    /// </summary>
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    public static bool TagIsDna = false;

    /// <summary>
    /// Static, so a port found by one instance's GetReaders is seen by every instance's
    /// StartMonitoring; it stays null until some port answers with UFR_OK.
    /// </summary>
    public static string? UfrNanoOnlinePort;

    public event INfcApi.OnErrorWhileTagReadingHandler? OnErrorWhileTagReading;
    public event INfcApi.OnErrorWhileTagWritingHandler? OnErrorWhileTagWriting;
    /// <summary>
    /// Raised from the BackgroundWorker's thread-pool thread, not the caller's thread, so handlers
    /// that touch UI state must marshal back themselves.
    /// </summary>
    public event INfcApi.OnTagReadHandler? OnTagRead;
    public event INfcApi.OnTagRemovedHandler? OnTagRemoved;

    /// <summary>
    /// One helper serves both the polling loop and all write calls.
    /// </summary>
    private readonly UfrUtil _ufrUtil;
    /// <summary>
    /// Loop condition for the worker: set true just before RunWorkerAsync and cleared by
    /// StopMonitoring.
    /// </summary>
    private bool _isPolling;
    private readonly BackgroundWorker _monitoring;
    /// <summary>
    /// Devices the worker iterates; assigned by StartMonitoring just before the worker starts.
    /// </summary>
    private List<NfcDevice>? _nfcDevices;

    /// <summary>
    /// Milliseconds slept after each full pass over all devices, so a device is polled about every
    /// 300 ms plus the time its reads take.
    /// </summary>
    private const int PollingDelay = 300;

    public NfcApiUfr()
    {
        _ufrUtil = new UfrUtil();
        // WorkerSupportsCancellation must be true, or the CancelAsync call in StopMonitoring would
        // throw InvalidOperationException.
        _monitoring = new BackgroundWorker { WorkerSupportsCancellation = true };
        // The handler runs on a thread-pool thread each time RunWorkerAsync is called.
        _monitoring.DoWork += monitoring_DoWork;
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <summary>
    /// Lists every reader the uFCoder reader list knows. Each one is opened only to read its serial
    /// and type and is closed again; a reader that was open before stays open.
    /// </summary>
    public List<NfcDevice> GetAllReaders()
    {
        var readerList = new List<NfcDevice>();
        DL_STATUS status;

        // GetReaderCount also refreshes the list and returns 0 on failure, so the loop then runs
        // zero times and an empty list is returned.
        var count = GetReaderCount();
        for (int i = 0; i < count; i++)
        {
            unsafe
            {
                UIntPtr h;
                var openSuccessful = false;

                var openRet = uFCoder.ReaderList_OpenByIndex(i, &h);
                // A reader that is already open is left open: it was not opened here.
                if (openRet == DL_STATUS.UFR_OK)
                {
                    openSuccessful = true;
                }
                
                // Eight bytes of serial description, decoded as UTF-8; any zero bytes stay in the
                // string as NUL characters.
                var s = new byte[8];
                status = uFCoder.ReaderList_GetSerialDescriptionByIndex(i, s);
                
                uint uiType;
                status = uFCoder.ReaderList_GetTypeByIndex(i, &uiType);
                // The type code only selects the display name and ReaderType; a code not listed
                // falls to default, which still adds the device, labelled unknown and typed as a
                // Classic.
                switch (uiType)
                {
                    case 3510108194:
                    {
                        var device = new NfcDeviceUfr("D-Logic uFR Nano", ReaderType.DLogicUfrNano)
                        {
                            Index = i,
                            SerialNb = "SN: " + Encoding.UTF8.GetString(s),
                            Handle = h
                        };
                        readerList.Add(device);
                        Log.Debug("Added uFR Nano reader to device list");
                        break;
                    }
                    case 3510174242:
                    {
                        var device = new NfcDeviceUfr("D-Logic uFR Nano Online", ReaderType.DLogicUfrNanoOnline)
                        {
                            Index = i,
                            SerialNb = "SN: " + Encoding.UTF8.GetString(s),
                            Handle = h
                        };
                        readerList.Add(device);
                        Log.Debug("Added uFR Nano Online reader to device list");
                        break;
                    }
                    case 3510304802:
                    {
                        var device = new NfcDeviceUfr("D-Logic uFR Classic", ReaderType.DLogicUfrClassic)
                        {
                            Index = i,
                            SerialNb = "SN: " + Encoding.UTF8.GetString(s),
                            Handle = h
                        };
                        readerList.Add(device);
                        Log.Debug("Added uFR Classic reader to device list");
                        break;
                    }
                    // Shares ReaderType.DLogicUfrClassic with the case above; only the display
                    // name differs.
                    case 3527016482:
                    {
                        var device = new NfcDeviceUfr("D-Logic uFR Classic CS Plus", ReaderType.DLogicUfrClassic)
                        {
                            Index = i,
                            SerialNb = "SN: " + Encoding.UTF8.GetString(s),
                            Handle = h
                        };
                        readerList.Add(device);
                        Log.Debug("Added uFR Classic CS Plus reader to device list");
                        break;
                    }
                    case 3527082018:
                    {
                        var device = new NfcDeviceUfr("D-Logic uFR XL", ReaderType.DLogicUfrXl)
                        {
                            Index = i,
                            SerialNb = "SN: " + Encoding.UTF8.GetString(s),
                            Handle = h
                        };
                        readerList.Add(device);
                        Log.Debug("Added uFR XL reader to device list");
                        break;
                    }
                    default:
                    {
                        var device = new NfcDeviceUfr("Unknown Reader Type", ReaderType.DLogicUfrClassic)
                        {
                            Index = i,
                            SerialNb = "SN: " + Encoding.UTF8.GetString(s),
                            Handle = h
                        };
                        readerList.Add(device);
                        Log.Debug("Added unknown reader to device list");
                        break;
                    }
                }

                // Closes by handle, so only this reader is affected.
                if (openSuccessful)
                {
                    Log.Debug("Close Reader after Opening");
                    uFCoder.ReaderClose(h);
                }
            }
        }

        // Handles of readers opened here have just been closed; StartMonitoring reopens each
        // device by Index and overwrites Handle.
        return readerList;
    }
    
    /// <summary>
    /// Returns plain NfcDevice objects carrying no index or handle; with nanoOnline set, serial
    /// ports are also probed for a networked reader.
    /// </summary>
    public List<NfcDevice> GetReaders(bool nanoOnline)
    {
        Log.Debug("Loading available D-Logic-Readers");

        var readerList = new List<NfcDevice>();

        Log.Trace("uFCoder open D-Logic devices");
        // Opens the first reader without a handle; on success AddDeviceToReaderList identifies the
        // reader and closes it again.
        if (uFCoder.ReaderOpen() == DL_STATUS.UFR_OK)
        {
            Log.Debug("Open Reader successful");
            readerList = AddDeviceToReaderList(readerList);
        }
        if (nanoOnline)
        {
            string[] allPorts = SerialPort.GetPortNames();
            // Ports are tried in the reverse of the order GetPortNames returned them.
            Array.Reverse(allPorts);

            Log.Debug("ports counts {0}", allPorts.Length);
            foreach (string port in allPorts)
            {
                Log.Debug("Try Port {0}", port);
                var ufrStatus = DL_STATUS.UNKNOWN_ERROR;            // Transfer variable for UFR-Status
                // The open runs on a pool task so a port that never answers can be abandoned after
                // five seconds; ufrStatus is read only after Wait returns true, and an abandoned
                // task keeps running.
                var task = Task.Run(() =>
                    ufrStatus = uFCoder.ReaderOpenEx(2, port, 0, "UNIT_OPEN_RESET_DISABLE"));

                // Wait returning true means only that the call finished; ufrStatus decides
                // success. The first port reporting UFR_OK wins and ends the loop; if none does,
                // UfrNanoOnlinePort keeps whatever value it had before.
                if (task.Wait(TimeSpan.FromSeconds(5)))
                {
                    Log.Debug("Found port of Ufr Nano Online");
                    if (ufrStatus == DL_STATUS.UFR_OK)
                    {
                        Log.Debug("Found port of Ufr Nano Online - status is ok");
                        UfrNanoOnlinePort = port;
                        readerList = AddDeviceToReaderList(readerList);
                        break;
                    }
                    Log.Debug("Found something but not the correct device");
                }
                else
                {
                    Log.Debug("Wrong port");
                }
            }
        }

        // Closes without a handle, whichever path above ran.
        uFCoder.ReaderClose();
        return readerList;
    }


    /// <summary>
    /// Asks the reader currently open without a handle for its type, adds at most one device for
    /// the two Nano codes, closes that reader in every case and returns the same list it was given.
    /// </summary>
    private unsafe List<NfcDevice> AddDeviceToReaderList(List<NfcDevice> devices)
    {
        uint uiTransfer;
        var status = uFCoder.GetReaderType(&uiTransfer);
        if (status == DL_STATUS.UFR_OK)
        {
            Log.Trace("Reader Open successfully - which reader is connected?");
            switch (uiTransfer)
            {
                case 3510108194:
                {
                    // uFR nano
                    NfcDevice device = new NfcDevice("D-Logic uFR Nano", ReaderType.DLogicUfrNano);
                    devices.Add(device);
                    Log.Debug("Added uFR Nano reader to device list");
                    break;
                }
                case 3510174242:
                {
                    // uFR nano online
                    devices.Add(new NfcDevice("D-Logic uFR Nano Online", ReaderType.DLogicUfrNanoOnline));
                    Log.Debug("Added uFR Nano Online reader to device list");
                    break;
                }
                default:
                    // Any other code, including the Classic and XL codes that GetAllReaders
                    // recognises, is only logged and no device is added.
                    Log.Trace("D-Logic reader type incompatible with emulator or unknown. Type: {}", uiTransfer);
                    break;
            }
        }
        else
        {
            Log.Error("Error while open readers. Status: " + status);
        }
        Log.Debug("Close Reader after Opening");
        uFCoder.ReaderClose();
        return devices;
    }
    
    
    /// <summary>
    ///     Get Number of attached and bound D-Logic devices 
    /// </summary>
    /// <returns>Number of attached devices</returns>
    private int GetReaderCount()
    {
        DL_STATUS status;
        int readerCount;
        
        unsafe
        {
            // One call refreshes the reader list and reads its length; any status other than
            // UFR_OK makes the method return 0.
            status = uFCoder.ReaderList_UpdateAndGetCount(&readerCount);
        }
        
        if (status != DL_STATUS.UFR_OK)
        {
            return 0;
        }
        
        return readerCount;
    }

    /// <inheritdoc />
    public bool StartMonitoring(List<NfcDevice> devices)
    {
        Log.Trace("Start Monitoring");

        // Every device must be an NfcDeviceUfr, or the cast throws. Devices are opened in order,
        // and the first one that fails to open throws, closing the earlier ones again, and the
        // worker is not started.
        foreach (var device in devices.Cast<NfcDeviceUfr>())
        {
            var dlStatus = DL_STATUS.UNKNOWN_ERROR;
                    
            // A Nano Online is recognised by its ReaderName and opened on the port saved by
            // GetReaders; this path opens without a handle and leaves device.Handle as it was.
            // Without a saved port the device is opened by index like any other.
            if (device.ReaderName == ReaderType.DLogicUfrNanoOnline.Fullname && 
                !string.IsNullOrEmpty(UfrNanoOnlinePort))
            {
                Log.Debug("Selected device is uFR Nano Online");
                dlStatus = uFCoder.ReaderOpenEx(2, UfrNanoOnlinePort, 0, "UNIT_OPEN_RESET_DISABLE");
            }
            else
            {
                Log.Debug("Open Reader to start monitoring");
                UIntPtr ufrHandle;
                unsafe
                {
                    // The handle from this open is stored on the device, so polling and
                    // StopMonitoring use this connection.
                    dlStatus = uFCoder.ReaderList_OpenByIndex(device.Index, &ufrHandle);
                }
                device.Handle = ufrHandle;
            }
            if (dlStatus != DL_STATUS.UFR_OK)
            {
                // TakeWhile yields the devices before the failing one, which are exactly those
                // opened in this call; a failure on the third device closes the first two.
                _ufrUtil.CloseReader(devices.TakeWhile(d => d != device).ToList());
                throw new NfcDeviceException("Cannot open the selected reader");
            }
            
            // Marked only after the open succeeded, so a device that failed is never flagged as
            // opened.
            device.Opened = true;
        }

        // Stored before the flag is set and the worker is started, so the loop has its devices on
        // its first pass.
        _nfcDevices = devices;

        _isPolling = true;
        // The list is also handed to the worker as its argument, but Monitoring reads _nfcDevices
        // instead.
        _monitoring.RunWorkerAsync(devices);

        // Success is reported only by returning true; any failure throws instead of returning
        // false.
        return true;
    }

    /// <inheritdoc />
    public bool StopMonitoring()
    {
        // Always returns false without touching the readers; the overload that takes the device
        // list does the actual stopping.
        Log.Error("To stop monitoring for uFR readers, a list of available readers is needed");
        return false;
    }

    /// <inheritdoc />
    public bool StopMonitoring(List<NfcDevice> devices)
    {
        Log.Trace("Stopping monitoring for uFR readers");
        foreach (var device in devices)
        {
            Log.Info("Stopping monitoring on device {0}", device.ReaderName);
        }

        // Once cleared, the loop exits after finishing its current pass, which can include a sleep
        // of up to PollingDelay.
        _isPolling = false;
        
        if (_monitoring.IsBusy)
        {
            // The loop never reads CancellationPending, so _isPolling is what actually stops it.
            _monitoring.CancelAsync();
        }

        foreach (var device in devices.Cast<NfcDeviceUfr>())
        {
            // Each device is closed by its stored Handle; Opened is not reset here.
            uFCoder.ReaderClose(device.Handle);
        }

        return true;
    }

    private void monitoring_DoWork(object? sender, DoWorkEventArgs e)
    {
        Log.Debug("Starting Monitoring");
        // An as-cast, so worker is null if the sender is not a BackgroundWorker; Monitoring never
        // uses it.
        var worker = sender as BackgroundWorker;
        Monitoring(worker);
    }

    private void Monitoring(BackgroundWorker bw)
    {
        // The flag is re-read only between passes, never in the middle of one.
        while (_isPolling)
        {
            foreach (var device in _nfcDevices)
            {
                // Removal is checked before reading, so in a single pass a device can report a
                // removed tag and then a newly read one.
                if (_ufrUtil.CheckIfCardRemoved((NfcDeviceUfr)device))
                {
                    OnTagRemoved?.Invoke(this, new INfcApi.NfcApiEventArgs(device, null));
                }

                var tag = _ufrUtil.ReadTag((NfcDeviceUfr)device);
                
                // A null tag means nothing was read; tags with AlreadyRead set are skipped, so
                // OnTagRead fires only for tags that UfrUtil marks as new.
                if (tag != null && !tag.AlreadyRead)
                {
                    Log.Info("Reading new ufr tag");
                    OnTagRead?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                }
            }
            
            Thread.Sleep(PollingDelay);
        }
    }

    public bool WriteTag(NfcDevice device, Tag tag, bool writeLockTag = false, bool overrideTag = true, bool writePayload = true, bool writeCC = false,
        bool writeConfiguration = false, bool authWrite = false)
    {
        try
        {
            // The casts mean a device or tag of another type throws InvalidCastException, which
            // this catch does not handle.
            _ufrUtil.WriteTag((NfcDeviceUfr) device, (TagUfr) tag, writeLockTag, overrideTag);
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("Tag writing exception: {0}", nfcWritingException);
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));

            return false;
        }
        return true;
    }

    public bool WriteMifareTag(NfcDevice device, MifareEncodingType mifareEncodingType)
    {
        try
        {
            _ufrUtil.WriteMifareTag((NfcDeviceUfr) device, mifareEncodingType);
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("Mifare Tag writing exception: {0}", nfcWritingException);
            // No tag object is involved here, so the error event carries a null tag.
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, null));

            return false;
        }
        return true;
    }

    public bool WriteDnaTag(NfcDevice device, Tag tag, string currentMasterKey, string newMasterKey, string sdmMetaKey,
        string sdmFileKey)
    {
        try
        {
            // The four key strings are handed to UfrUtil unchanged.
            _ufrUtil.WriteDnaTag((NfcDeviceUfr) device, (TagUfr) tag, currentMasterKey, newMasterKey,
                sdmMetaKey, sdmFileKey);
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("Tag writing exception: {0}", nfcWritingException);
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));

            return false;
        }
        return true;
    }

    public bool WriteTagWithPassword(NfcDevice device, Tag tag, string password, PROTECTION_LEVEL passwordMode,
        bool writeLockTag = false, bool overrideTag = true, bool writePayload = true,
        bool writeCC = false, bool writeConfiguration = false, bool authWrite = false)
    {
        try
        {
            _ufrUtil.WriteTag((NfcDeviceUfr) device, (TagUfr) tag, writeLockTag, overrideTag);
            // The password is set only after the write succeeds; if SetPassword throws, the tag
            // stays written and the method still returns false.
            _ufrUtil.SetPassword((TagUfr) tag, password, passwordMode);
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("Tag writing exception: {0}", nfcWritingException);
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));

            return false;
        }
        return true;
    }

    public bool TagEmulator(NfcDevice device, TagUfr tag)
    {
        try
        {
            // The device is passed without a cast, unlike the other write methods.
            _ufrUtil.TagEmulator(device, tag);
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("Tag writing exception: {0}", nfcWritingException);
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));

            return false;
        }
        return true;
    }

    public bool StopTagEmulator(NfcDevice device, TagUfr tag)
    {
        try
        {
            // Stopping takes no device; device and tag are used only for the error event.
            _ufrUtil.StopTagEmulator();
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("Tag writing exception: {0}", nfcWritingException);
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));

            return false;
        }
        return true;
    }


    public bool WriteWifiTag(NfcDevice device, TagUfr tag)
    {
        try
        {
            // Same pattern as the other writes: the tag is cast to the uFR device type, and a
            // writing failure becomes false plus the error event.
            _ufrUtil.WriteWiFiTag((NfcDeviceUfr) device, tag);
        }
        catch (NfcWritingException nfcWritingException)
        {
            Log.Error("WiFi Tag writing exception: {0}", nfcWritingException);
            OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));

            return false;
        }
        return true;
    }
}

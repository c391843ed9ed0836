/*
 * Exercises NfcApiUfr and UfrUtil against the in-memory uFCoder readers and cards. Each test
 * attaches readers and cards to uFCoder.Readers, drives the API, then checks the simulated card
 * state or the events the API raised. The constructor resets the static reader list and the API's
 * static switches before every test. Monitoring events come from a worker and are gathered in
 * blocking collections: Next waits up to five seconds for one, while TryTake with a one-second
 * timeout checks that no further event comes. Dispose stops any monitoring a test left running.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using DRARONIX;
using DRARONIX.Model;
using DRARONIX.Types;
using DRARONIX.Util;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;
using Xunit;

// The uFCoder stand-in is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class NfcApiUfrTests : IDisposable
{
    /// <summary>
    /// Reader type numbers as the API reads them from uFCoder; the tests expect Nano and Xl to list
    /// as DLogicUfrNano and DLogicUfrXl, and NanoOnline under the name "D-Logic uFR Nano Online".
    /// </summary>
    private const uint Nano = 3510108194;
    private const uint NanoOnline = 3510174242;
    private const uint Xl = 3527082018;
    /// <summary>
    /// A 7-byte UID, so tags read from it are expected as UidType.Double with Uid "04A1B2C3D4E5F6".
    /// </summary>
    private static readonly byte[] CardUid = [0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6];

    private readonly NfcApiUfr _api = new();
    private readonly UfrUtil _util = new();
    /// <summary>
    /// Reads and removals are raised by the monitoring worker, so they go into blocking collections
    /// that a test can wait on.
    /// </summary>
    private readonly BlockingCollection<Tag> _reads = new();
    private readonly BlockingCollection<NfcDevice> _removals = new();
    private readonly List<Tag?> _writeErrors = new();
    /// <summary>
    /// Set by Monitor and cleared by a test that stops monitoring itself, so Dispose stops only
    /// what is still running.
    /// </summary>
    private List<NfcDevice>? _monitored;

    public NfcApiUfrTests()
    {
        // These three are static and outlive a test, so each test starts with no readers, TagIsDna
        // off and no remembered port.
        uFCoder.Readers.Clear();
        NfcApiUfr.TagIsDna = false;
        NfcApiUfr.UfrNanoOnlinePort = null;
        _api.OnTagRead += (_, e) => _reads.Add(e.Tag!);
        _api.OnTagRemoved += (_, e) => _removals.Add(e.Device);
        _api.OnErrorWhileTagWriting += (_, e) => _writeErrors.Add(e.Tag);
    }

    public void Dispose()
    {
        if (_monitored != null) _api.StopMonitoring(_monitored);
    }

    private static uFCoder.Reader Attach(DLOGIC_CARD_TYPE? cardType, uint readerType = Nano, string? port = null)
    {
        // Serials count up with the list: the first reader gets SN000000, the second SN000001,
        // which the API is expected to report with an "SN: " prefix.
        var reader = new uFCoder.Reader(readerType, "SN00000" + uFCoder.Readers.Count, port);
        if (cardType != null) reader.Card = new uFCoder.Card(cardType.Value, CardUid);
        uFCoder.Readers.Add(reader);
        return reader;
    }

    /// <summary>Lists the readers and opens them, as a program does before it writes.</summary>
    private NfcDeviceUfr OpenFirst()
    {
        var devices = _api.GetAllReaders();
        // Writing needs open handles, and GetAllReaders alone leaves the readers closed.
        _util.OpenReader(devices);
        return (NfcDeviceUfr)devices[0];
    }

    /// <summary>
    /// Starts monitoring outside xunit's synchronization context, which would otherwise wait for
    /// the monitoring worker to end before Dispose stops it.
    /// </summary>
    private List<NfcDevice> Monitor(List<NfcDevice>? devices = null)
    {
        _monitored = devices ?? _api.GetAllReaders();
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            Assert.True(_api.StartMonitoring(_monitored));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
        return _monitored;
    }

    private static T Next<T>(BlockingCollection<T> events)
    {
        // Fails the test after five seconds without an event instead of blocking it.
        Assert.True(events.TryTake(out var item, TimeSpan.FromSeconds(5)), "no event came");
        return item!;
    }

    private static TagUfr Content(params NdefRecord[] records)
    {
        var tag = new TagUfr();
        tag.NdefRecords.AddRange(records);
        return tag;
    }

    /// <summary>
    /// Stores a library record on the card as written, with an empty id and no mirroring.
    /// </summary>
    private static uFCoder.Record OnCard(NdefRecord record) =>
        new((byte)record.TypeNameFormat, record.Type, [], record.Payload);

    /// <summary>
    /// The text a reader shows: a URI with its prefix expanded, a text without its language code,
    /// any other payload decoded as UTF-8.
    /// </summary>
    private static string Plain(NdefRecord record) => record switch
    {
        NdefUriRecord uri => uri.Uri,
        NdefTextRecord text => text.Text,
        _ => Encoding.UTF8.GetString(record.Payload)
    };

    // Listing and finding readers

    [Fact]
    public void GetAllReadersListsEachReaderWithTypeAndSerialAndLeavesItClosed()
    {
        Attach(null);
        Attach(null, Xl);

        var devices = _api.GetAllReaders().Cast<NfcDeviceUfr>().ToList();

        Assert.Equal(["D-Logic uFR Nano", "D-Logic uFR XL"], devices.Select(d => d.ReaderName));
        Assert.Equal([ReaderType.DLogicUfrNano, ReaderType.DLogicUfrXl], devices.Select(d => d.ReaderType));
        Assert.Equal(["SN: SN000000", "SN: SN000001"], devices.Select(d => d.SerialNb));
        Assert.Equal([uFCoder.Readers[0].Handle, uFCoder.Readers[1].Handle], devices.Select(d => d.Handle));
        // Listing opens readers only to query them and must leave them closed.
        Assert.All(uFCoder.Readers, r => Assert.False(r.Open));
    }

    [Fact]
    public void GetAllReadersWhileMonitoringLeavesTheMonitoredReaderOpen()
    {
        var reader = Attach(null);
        Monitor();

        _api.GetAllReaders();
        // The card is laid on after the listing, so its read proves the monitored reader still
        // works.
        reader.Card = new uFCoder.Card(DLOGIC_CARD_TYPE.DL_NTAG_213, CardUid);

        Assert.True(reader.Open);
        Assert.Equal("04A1B2C3D4E5F6", Next(_reads).Uid);
    }

    [Fact]
    public void GetReadersFindsUsbAndNanoOnlineReadersAndMonitoringReopensTheNanoOnlineByPort()
    {
        // The search goes through this machine's serial ports. Where it has none, the Nano Online
        // is not found, and monitoring is given the port that a search would have remembered.
        var port = SerialPort.GetPortNames().FirstOrDefault();
        Attach(null);
        var online = Attach(DLOGIC_CARD_TYPE.DL_NTAG_213, NanoOnline, port ?? "/dev/ttyUSB7");

        var found = _api.GetReaders(true);

        string[] expected = port == null ? ["D-Logic uFR Nano"] : ["D-Logic uFR Nano", "D-Logic uFR Nano Online"];
        Assert.Equal(expected, found.Select(d => d.ReaderName));
        // The search remembers the port it found the Nano Online on, or null where the machine has
        // no serial port.
        Assert.Equal(port, NfcApiUfr.UfrNanoOnlinePort);
        Assert.All(uFCoder.Readers, r => Assert.False(r.Open));
        NfcApiUfr.UfrNanoOnlinePort = online.Port;

        // Opened once more by index, it would answer "already opened"; by its port it opens.
        online.Open = true;
        Monitor(_api.GetAllReaders().Where(d => d.ReaderName == "D-Logic uFR Nano Online").ToList());
        Assert.Equal("04A1B2C3D4E5F6", Next(_reads).Uid);
    }

    // Monitoring

    [Fact]
    public void MonitoringReportsATagWithItsRecordsOnceAndItsRemoval()
    {
        var reader = Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        var card = reader.Card!;
        var vCard = new NdefVcardRecordBase { Payload = Encoding.UTF8.GetBytes("BEGIN:VCARD\nFN:Ann\nEND:VCARD") };
        var json = new NdefRecord
        {
            TypeNameFormat = NdefRecord.TypeNameFormatType.Mime,
            Type = Encoding.ASCII.GetBytes("application/json"),
            Payload = Encoding.UTF8.GetBytes("{\"a\":1}")
        };
        var csv = new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.Mime, Type = "text/csv"u8.ToArray(), Payload = "a,b"u8.ToArray() };
        // Five records of four kinds, to check each is read back as its own record type with its
        // own text.
        card.Ndef = [.. new[] { new NdefUriRecord { Uri = "https://example.com/a" }, new NdefTextRecord { Text = "Hello" }, vCard, json, csv }.Select(OnCard)];
        var devices = Monitor();

        var tag = Next(_reads);
        Assert.Same(TagType.NTag213, tag.TagType);
        Assert.Equal("04A1B2C3D4E5F6", tag.Uid);
        Assert.Equal(UidType.Double, tag.UidType);
        Assert.False(tag.IsLocked);
        Assert.Equal(["https://example.com/a", "Hello", "BEGIN:VCARD\nFN:Ann\nEND:VCARD", "{\"a\":1}", "a,b"], tag.NdefRecords.Select(Plain));
        Assert.IsType<NdefVcardRecordBase>(tag.NdefRecords[2]);
        Assert.Equal(["application/json", "text/csv"], tag.NdefRecords[3..].Select(r => Encoding.ASCII.GetString(r.Type)));
        // The tag stays on the reader, yet no second read may follow within a second.
        Assert.False(_reads.TryTake(out _, TimeSpan.FromSeconds(1)));

        reader.Card = null;
        // Removing the card reports the very device object that was monitored, and only once.
        Assert.Same(devices[0], Next(_removals));
        Assert.False(_removals.TryTake(out _, TimeSpan.FromSeconds(1)));

        // Laying the same card on again with TagIsDna set gives a read without records.
        NfcApiUfr.TagIsDna = true;
        reader.Card = card;
        Assert.Empty(Next(_reads).NdefRecords);
    }

    [Fact]
    public void StopMonitoringClosesTheReadersAndNoEventFollows()
    {
        var reader = Attach(null);
        var devices = Monitor();

        Assert.True(_api.StopMonitoring(devices));
        // Already stopped, so Dispose must not stop it again.
        _monitored = null;
        Assert.False(reader.Open);
        reader.Card = new uFCoder.Card(DLOGIC_CARD_TYPE.DL_NTAG_213, CardUid);
        Assert.False(_reads.TryTake(out _, TimeSpan.FromSeconds(1)));
        // Without a device list the uFR API cannot stop and reports false.
        Assert.False(_api.StopMonitoring());
    }

    [Fact]
    public void StopMonitoringWhenNotRunningClosesTheReaders()
    {
        var reader = Attach(null);
        OpenFirst();

        // A fresh API that never monitored still closes readers opened through UfrUtil.
        Assert.True(new NfcApiUfr().StopMonitoring(_api.GetAllReaders()));
        Assert.False(reader.Open);
    }

    // Writing records

    [Fact]
    public void WriteTagOverridesTheRecordsOnTheCard()
    {
        var reader = Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        reader.Card!.Ndef = [OnCard(new NdefUriRecord { Uri = "https://example.com/old" })];
        var device = OpenFirst();

        Assert.True(_api.WriteTag(device, Content(new NdefTextRecord { Text = "Hello" })));

        // Only the new text record is left; the old URI is gone.
        Assert.Equal(["Hello"], _util.ReadTag(device).NdefRecords.Select(Plain));
    }

    [Fact]
    public void WriteTagWithoutOverrideAppendsAndKeepsTheUrlsOnTheCard()
    {
        Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        var device = OpenFirst();
        _api.WriteTag(device, Content(new NdefUriRecord { Uri = "https://example.com/old" }));

        Assert.True(_api.WriteTag(device, Content(new NdefUriRecord { Uri = "tel:+4912345" }), overrideTag: false));

        // Appending keeps the record written before, and the new one follows it.
        Assert.Equal(["https://example.com/old", "tel:+4912345"], _util.ReadTag(device).NdefRecords.Select(Plain));
    }

    [Theory]
    [InlineData("https://example.com/r?to=http://www.example.org&u={uid}", "https://example.com/r?to=http://www.example.org&u=04A1B2C3D4E5F6")]
    [InlineData("http://www.example.com/?m={uidxcnt}", "http://www.example.com/?m=04A1B2C3D4E5F6x000001")]
    public void WriteTagMirrorsUidAndCounterInPlaceOfTheUrlPlaceholder(string written, string read)
    {
        Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        var device = OpenFirst();

        Assert.True(_api.WriteTag(device, Content(new NdefUriRecord { Uri = written })));

        Assert.Equal(read, Plain(_util.ReadTag(device).NdefRecords.Single()));
    }

    [Fact]
    public void WriteTagMirrorsTheCounterInPlaceOfTheTextPlaceholder()
    {
        Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        var device = OpenFirst();

        Assert.True(_api.WriteTag(device, Content(new NdefTextRecord { Text = "read {cnt} times" })));

        // Each read raises the counter: 000001 on the first, 000002 on the second.
        Assert.Equal("read 000001 times", Plain(_util.ReadTag(device).NdefRecords.Single()));
        Assert.Equal("read 000002 times", Plain(_util.ReadTag(device).NdefRecords.Single()));
    }

    // Locking and passwords

    [Fact]
    public void WriteTagWithLockLocksTheTag()
    {
        Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        var device = OpenFirst();

        Assert.True(_api.WriteTag(device, Content(new NdefTextRecord { Text = "Hello" }), writeLockTag: true));

        Assert.True(_util.ReadTag(device).IsLocked);
    }

    [Fact]
    public void AFailedLockLeavesTheTagUnlockedAndReachesTheCaller()
    {
        Attach(null);
        var device = OpenFirst();
        var tag = new TagUfr();

        // With no card the lock fails with an exception, and the tag must not be marked locked.
        Assert.Throws<NfcWritingException>(() => UfrUtil.LockNTag(device, tag));
        Assert.False(tag.IsLocked);
    }

    [Fact]
    public void WriteTagWithPasswordProtectsAnNtag213AndAFailedRemovalReachesTheCaller()
    {
        var reader = Attach(DLOGIC_CARD_TYPE.DL_NTAG_213);
        var pages = reader.Card!.Pages;
        // On an NTAG213 page 0x29 byte 3 is AUTH0, page 0x2A byte 0 holds the PROT bit 0x80 and
        // page 0x2B is the password; both start set here so that the write must clear them.
        pages[0x29 * 4 + 3] = 0xFF;
        pages[0x2A * 4] = 0x80;
        var device = OpenFirst();
        var tag = Content(new NdefTextRecord { Text = "Hello" });
        tag.TagType = TagType.NTag213;

        Assert.True(_api.WriteTagWithPassword(device, tag, "A1B2C3D4", PROTECTION_LEVEL.WRITE_PROTECTION));

        Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, pages[(0x2B * 4)..(0x2B * 4 + 4)]);
        // AUTH0 at 0 protects from page 0 on, and a cleared PROT bit asks for the password on
        // writes only.
        Assert.Equal(0x00, pages[0x29 * 4 + 3]);
        Assert.Equal(0x00, pages[0x2A * 4]);

        reader.Card = null;
        // With the card gone, removing the password throws rather than returning false.
        Assert.Throws<NfcWritingException>(() => _util.RemovePassword(tag, "A1B2C3D4"));
    }

    [Fact]
    public void WriteTagWithPasswordSetsNoneThatIsNotEightHexDigits()
    {
        var pages = Attach(DLOGIC_CARD_TYPE.DL_NTAG_213).Card!.Pages;
        var device = OpenFirst();
        var tag = Content(new NdefTextRecord { Text = "Hello" });
        tag.TagType = TagType.NTag213;

        // The X makes the password invalid; the write still succeeds, but no page is touched, as
        // the records go to the NDEF message and not to page memory.
        Assert.True(_api.WriteTagWithPassword(device, tag, "A1B2C3DX", PROTECTION_LEVEL.WRITE_PROTECTION));

        Assert.All(pages, b => Assert.Equal(0, b));
    }

    // NTAG 424 DNA, Mifare, emulation, Wi-Fi

    [Fact]
    public void WriteDnaTagWritesTheSecureDynamicMessageAndItsKeys()
    {
        var card = Attach(DLOGIC_CARD_TYPE.DL_NTAG_424).Card!;
        var device = OpenFirst();
        string Key(char c) => new(c, 32);

        Assert.True(_api.WriteDnaTag(device, Content(new NdefUriRecord { Uri = "https://example.com/dna" }),
            Key('0'), Key('1'), Key('2'), Key('3')));

        var file = Encoding.ASCII.GetString(card.File).TrimEnd('\0');
        Assert.Equal(new byte[] { 0xD1, 0x01, (byte)(file.Length - 6), 0x55, 0x04 }, card.File[2..7]);
        Assert.Equal(file.Length - 2, card.File[1]);
        Assert.Equal("example.com/dna&m=" + new string('0', 32) + "&s=" + new string('0', 16), file[7..]);
        var sdm = card.Sdm!;
        // The PICC data placeholder starts right after "&m=", at 25 in that file; the MAC starts
        // after "&s=", at 60; and the MAC input 16 before it, at 44.
        Assert.Equal(file.IndexOf("&m=") + 3, (int)sdm.PiccDataOffset);
        Assert.Equal(file.IndexOf("&s=") + 3, (int)sdm.MacOffset);
        Assert.Equal(sdm.MacOffset - 16, sdm.MacInputOffset);
        Assert.Equal(15, sdm.WriteKeyNo);
        // The three new keys are expected in key slots 0, 2 and 3, in that order.
        Assert.Equal([Key('1'), Key('2'), Key('3')], new[] { 0, 2, 3 }.Select(i => Convert.ToHexString(card.Keys[i])));
    }

    [Fact]
    public void WriteMifareTagGivesABlankCardAnNdefMessageThatTakesRecords()
    {
        var card = Attach(DLOGIC_CARD_TYPE.DL_MIFARE_CLASSIC_1K).Card!;
        // A null NDEF message is a card that takes no records until it is initialized.
        card.Ndef = null;
        var device = OpenFirst();

        Assert.True(_api.WriteMifareTag(device, MifareEncodingType.Ndef));
        Assert.Empty(card.Ndef!);

        Assert.True(_api.WriteTag(device, Content(new NdefUriRecord { Uri = "https://example.com/m" })));
        Assert.Equal(["https://example.com/m"], _util.ReadTag(device).NdefRecords.Select(Plain));
    }

    [Fact]
    public void TagEmulatorEmulatesTheRecordUntilStopped()
    {
        var reader = Attach(null);
        var device = OpenFirst();
        var record = new NdefUriRecord { Uri = "https://example.com/e" };

        Assert.True(_api.TagEmulator(device, Content(record)));
        Assert.True(reader.Emulating);
        // The emulated record keeps the URI record's payload and its type "U".
        Assert.Equal(record.Payload, reader.EmulationRecord!.Payload);
        Assert.Equal("U"u8.ToArray(), reader.EmulationRecord.Type);

        Assert.True(_api.StopTagEmulator(device, Content(record)));
        Assert.False(reader.Emulating);
    }

    [Fact]
    public void WriteWifiTagWritesTheDppUriAsTheNdefFile()
    {
        const string dpp = "DPP:C:81/1;M:0a1b2c3d4e5f;K:MDkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDIgAD;;";
        var card = Attach(DLOGIC_CARD_TYPE.DL_NTAG_424).Card!;
        var device = OpenFirst();

        Assert.True(_api.WriteWifiTag(device, Content(new NdefUriRecord { Uri = dpp })));

        // Prefix code 0 keeps the whole DPP text. The payload is the text plus the code byte, and
        // the two-byte file length adds the header, type length, payload length and type bytes to
        // that.
        byte[] expected = [0x00, (byte)(dpp.Length + 5), 0xD1, 0x01, (byte)(dpp.Length + 1), 0x55, 0x00, .. Encoding.ASCII.GetBytes(dpp)];
        Assert.Equal(expected, card.File[..expected.Length]);
        Assert.All(card.File[expected.Length..], b => Assert.Equal(0, b));
    }

    // Opening and closing readers

    [Fact]
    public void OpenReaderAndCloseReaderWithAndWithoutADeviceList()
    {
        var usb = Attach(null);
        var online = Attach(null, NanoOnline, "/dev/ttyUSB7");
        var devices = _api.GetAllReaders();

        _util.OpenReader(devices);
        // Opening with a list reaches the Nano Online too, through its port.
        Assert.True(usb.Open && online.Open);
        Assert.All(devices.Cast<NfcDeviceUfr>(), d => Assert.True(d.Opened));
        _util.CloseReader(devices);
        Assert.False(usb.Open || online.Open);

        // Without a list only the reader without a port opens; the Nano Online stays closed.
        _util.OpenReader();
        Assert.True(usb.Open && !online.Open);
        _util.CloseReader();
        Assert.False(usb.Open);
    }

    // Error paths

    [Fact]
    public void EachWriteWithNoCardReturnsFalseAndRaisesTheWritingError()
    {
        Attach(null);
        var device = OpenFirst();
        var tag = Content(new NdefUriRecord { Uri = "https://example.com/x" });
        tag.TagType = TagType.NTag213;

        Assert.False(_api.WriteTag(device, tag));
        Assert.False(_api.WriteTag(device, tag, writeLockTag: true, overrideTag: false));
        Assert.False(_api.WriteTagWithPassword(device, tag, "A1B2C3D4", PROTECTION_LEVEL.WRITE_PROTECTION));
        Assert.False(_api.WriteDnaTag(device, tag, new string('0', 32), "", "", ""));
        Assert.False(_api.WriteMifareTag(device, MifareEncodingType.Ndef));
        Assert.False(_api.WriteWifiTag(device, tag));
        // One error event per failed write, in order; WriteMifareTag takes no content, so its
        // event carries a null tag.
        Assert.Equal(new Tag?[] { tag, tag, tag, tag, null, tag }, _writeErrors);
    }

    [Fact]
    public void StartMonitoringAReaderThatCannotBeOpenedThrows()
    {
        Attach(null);
        var devices = _api.GetAllReaders();
        // The listed devices point at readers that no longer exist, so opening them fails.
        uFCoder.Readers.Clear();

        Assert.Throws<NfcDeviceException>(() => _api.StartMonitoring(devices));
    }
}

// Stand-in for D-Logic's uFCoder native library and the uFR readers and cards it drives, none of
// which this machine has. It simulates them in memory: a program or a test puts readers in
// uFCoder.Readers and cards on them, and reads a card back through the same public state. It
// checks no keys or passwords. Only the calls the library makes are here, in the forms it makes
// them.
using System.Runtime.CompilerServices;
using System.Text;

namespace DRARONIX;

public enum DL_STATUS
{
    UFR_OK,
    UNKNOWN_ERROR,
    UFR_NO_CARD,
    UFR_DEVICE_ALREADY_OPENED
}

public enum DLOGIC_CARD_TYPE : byte
{
    DL_NO_CARD,
    DL_NTAG_203,
    DL_NTAG_213,
    DL_NTAG_215,
    DL_NTAG_216,
    DL_NTAG_413,
    DL_NTAG_424,
    NFC_T2T_GENERIC,
    DL_NT3H_1101,
    DL_NT3H_1201,
    DL_NT3H_2111,
    DL_NT3H_2211,
    DL_MIFARE_ULTRALIGHT,
    DL_MIFARE_ULTRALIGHT_C,
    DL_MIFARE_ULTRALIGHT_EV1_11,
    DL_MIFARE_ULTRALIGHT_EV1_21,
    DL_MIFARE_DESFIRE,
    DL_MIFARE_MINI,
    DL_MIFARE_CLASSIC_1K,
    DL_MIFARE_CLASSIC_4K,
    DL_GENERIC_ISO14443_4
}

public static unsafe class uFCoder
{
    /// <summary>A simulated reader: its type number, serial, serial port if any, and card.</summary>
    public class Reader
    {
        private static long _lastHandle;

        public Reader(uint type, string serial, string? port = null)
        {
            Type = type;
            Serial = serial;
            Port = port;
        }

        public uint Type { get; }
        public string Serial { get; }
        public string? Port { get; }
        public UIntPtr Handle { get; } = (UIntPtr)Interlocked.Increment(ref _lastHandle);
        public bool Open { get; set; }
        public Card? Card { get; set; }
        public Record? EmulationRecord { get; set; }
        public bool Emulating { get; set; }
        internal long OpenedAt { get; set; }
    }

    /// <summary>
    /// A simulated card. Ndef is NDEF message 1, null on a card that has no NDEF message yet; it
    /// is replaced, not changed, by each write, so that a read on another thread sees it whole.
    /// </summary>
    public class Card
    {
        public Card(DLOGIC_CARD_TYPE type, byte[] uid)
        {
            Type = type;
            Uid = uid;
        }

        public DLOGIC_CARD_TYPE Type { get; }
        public byte[] Uid { get; }
        public List<Record>? Ndef { get; set; } = new();
        public byte[] Pages { get; } = new byte[256 * 4];
        public byte[] File { get; } = new byte[256];
        public byte[][] Keys { get; } = Enumerable.Range(0, 5).Select(_ => new byte[16]).ToArray();
        public SdmSettings? Sdm { get; set; }
        public (byte FileNo, byte KeyNo, byte CommunicationMode)? GlobalParameters { get; set; }
        public int ReadCounter { get; set; }
    }

    /// <summary>An NDEF record as stored on a card, with where the card mirrors UID and counter.</summary>
    public record Record(byte Tnf, byte[] Type, byte[] Id, byte[] Payload, bool MirrorUid = false,
        bool MirrorCounter = false, uint MirrorPosition = 0);

    public record SdmSettings(byte FileNo, byte ReadKeyNo, byte WriteKeyNo, byte MetaDataKeyNo,
        byte FileDataReadKeyNo, uint PiccDataOffset, uint MacInputOffset, uint MacOffset);

    public static readonly List<Reader> Readers = new();

    private static long _opened;

    private static Reader? ByHandle(UIntPtr handle) => Readers.Find(r => r.Handle == handle && r.Open);

    /// <summary>The reader opened last and still open, which calls without a handle act on.</summary>
    private static Reader? Current =>
        Readers.FindAll(r => r.Open).MaxBy(r => r.OpenedAt);

    private static DL_STATUS Open(Reader? reader)
    {
        if (reader == null) return DL_STATUS.UNKNOWN_ERROR;
        reader.Open = true;
        reader.OpenedAt = Interlocked.Increment(ref _opened);
        return DL_STATUS.UFR_OK;
    }

    private static DL_STATUS CardOn(Reader? reader, out Card card)
    {
        card = reader?.Card!;
        return reader == null ? DL_STATUS.UNKNOWN_ERROR : card == null ? DL_STATUS.UFR_NO_CARD : DL_STATUS.UFR_OK;
    }

    private static DL_STATUS NdefOn(UIntPtr handle, out Card card)
    {
        var status = CardOn(ByHandle(handle), out card);
        return status == DL_STATUS.UFR_OK && card.Ndef == null ? DL_STATUS.UNKNOWN_ERROR : status;
    }

    /// <summary>Adds the record to the card's NDEF message; 1 when it begins the message.</summary>
    private static byte Append(Card card, Record record)
    {
        card.Ndef = [.. card.Ndef!, record];
        return (byte)(card.Ndef.Count == 1 ? 1 : 0);
    }

    // Reader list and connection

    public static DL_STATUS ReaderList_UpdateAndGetCount(int* count)
    {
        *count = Readers.Count;
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS ReaderList_OpenByIndex(int index, UIntPtr* handle)
    {
        if (index < 0 || index >= Readers.Count) return DL_STATUS.UNKNOWN_ERROR;
        *handle = Readers[index].Handle;
        return Readers[index].Open ? DL_STATUS.UFR_DEVICE_ALREADY_OPENED : Open(Readers[index]);
    }

    public static DL_STATUS ReaderList_GetSerialDescriptionByIndex(int index, byte[] serial)
    {
        if (index < 0 || index >= Readers.Count) return DL_STATUS.UNKNOWN_ERROR;
        var bytes = Encoding.ASCII.GetBytes(Readers[index].Serial);
        Array.Copy(bytes, serial, Math.Min(bytes.Length, serial.Length));
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS ReaderList_GetTypeByIndex(int index, uint* type)
    {
        if (index < 0 || index >= Readers.Count) return DL_STATUS.UNKNOWN_ERROR;
        *type = Readers[index].Type;
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS ReaderOpen() => Open(Readers.Find(r => r.Port == null));

    /// <summary>
    /// Ignores readerType, portInterface and arg and opens whichever reader has that port; the
    /// native call uses them to choose how to connect.
    /// </summary>
    public static DL_STATUS ReaderOpenEx(uint readerType, string port, uint portInterface, string arg) =>
        Open(Readers.Find(r => r.Port == port));

    public static DL_STATUS ReaderClose() => Close(Current);

    public static DL_STATUS ReaderClose(UIntPtr handle) => Close(ByHandle(handle));

    private static DL_STATUS Close(Reader? reader)
    {
        if (reader == null) return DL_STATUS.UNKNOWN_ERROR;
        reader.Open = false;
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS GetReaderType(uint* type)
    {
        var reader = Current;
        if (reader == null) return DL_STATUS.UNKNOWN_ERROR;
        *type = reader.Type;
        return DL_STATUS.UFR_OK;
    }

    // Card identification

    public static DL_STATUS GetDlogicCardType(UIntPtr handle, byte* cardType)
    {
        var status = CardOn(ByHandle(handle), out var card);
        *cardType = (byte)(card?.Type ?? DLOGIC_CARD_TYPE.DL_NO_CARD);
        return status;
    }

    public static DL_STATUS GetCardIdEx(UIntPtr handle, byte* cardType, byte* uid, byte* uidLength)
    {
        var status = CardOn(ByHandle(handle), out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        *cardType = (byte)card.Type;
        *uidLength = (byte)card.Uid.Length;
        card.Uid.CopyTo(new Span<byte>(uid, card.Uid.Length));
        return DL_STATUS.UFR_OK;
    }

    // Page memory: a block read fills the buffer from that page on, a block write puts the
    // buffer's first 4 bytes in that page.

    public static DL_STATUS BlockRead_PK(UIntPtr handle, byte[] buffer, byte page, byte authMode, byte[] key) =>
        BlockRead(ByHandle(handle), buffer, page);

    public static DL_STATUS BlockRead_PK(byte[] buffer, byte page, byte authMode, byte[] key) =>
        BlockRead(Current, buffer, page);

    public static DL_STATUS BlockWrite_PKM(UIntPtr handle, byte[] buffer, byte page, byte authMode, byte[] key) =>
        BlockWrite(ByHandle(handle), buffer, page);

    public static DL_STATUS BlockWrite_PK(byte[] buffer, byte page, byte authMode, byte[] key) =>
        BlockWrite(Current, buffer, page);

    private static DL_STATUS BlockRead(Reader? reader, byte[] buffer, byte page)
    {
        var status = CardOn(reader, out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        var length = Math.Min(buffer.Length, card.Pages.Length - page * 4);
        Array.Copy(card.Pages, page * 4, buffer, 0, length);
        return DL_STATUS.UFR_OK;
    }

    private static DL_STATUS BlockWrite(Reader? reader, byte[] buffer, byte page)
    {
        var status = CardOn(reader, out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        Array.Copy(buffer, 0, card.Pages, page * 4, 4);
        return DL_STATUS.UFR_OK;
    }

    // NDEF message 1

    public static DL_STATUS get_ndef_record_count(UIntPtr handle, byte messageNr, out byte recordCount)
    {
        var status = NdefOn(handle, out var card);
        recordCount = status == DL_STATUS.UFR_OK ? (byte)card.Ndef!.Count : (byte)0;
        return status;
    }

    public static DL_STATUS read_ndef_record(UIntPtr handle, byte messageNr, byte recordNr, byte* tnf,
        byte* type, byte* typeLength, byte* id, byte* idLength, byte* payload, uint* payloadLength)
    {
        var status = NdefOn(handle, out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        var records = card.Ndef!;
        if (recordNr < 1 || recordNr > records.Count) return DL_STATUS.UNKNOWN_ERROR;
        var record = records[recordNr - 1];
        var shown = (byte[])record.Payload.Clone();
        var mirror = "";
        if (record.MirrorUid) mirror = Convert.ToHexString(card.Uid);
        if (record.MirrorUid && record.MirrorCounter) mirror += "x";
        // The counter goes up on every record read here, whereas an NTAG21x raises its NFC counter
        // only on the first read after it enters the field, however many records are read.
        if (record.MirrorCounter) mirror += (++card.ReadCounter).ToString("X6");
        Encoding.ASCII.GetBytes(mirror).CopyTo(shown, (int)record.MirrorPosition);

        *tnf = record.Tnf;
        *typeLength = (byte)record.Type.Length;
        *idLength = (byte)record.Id.Length;
        *payloadLength = (uint)shown.Length;
        record.Type.CopyTo(new Span<byte>(type, record.Type.Length));
        record.Id.CopyTo(new Span<byte>(id, record.Id.Length));
        shown.CopyTo(new Span<byte>(payload, shown.Length));
        return DL_STATUS.UFR_OK;
    }

    /// <summary>The out arguments carry the lengths and the TNF in, as they do to the native library.</summary>
    public static DL_STATUS write_ndef_record(UIntPtr handle, byte messageNr, out byte tnf, byte[] type,
        out byte typeLength, byte[] id, out byte idLength, byte[] payload, out uint payloadLength,
        out byte messageBegin)
    {
        Unsafe.SkipInit(out tnf);
        Unsafe.SkipInit(out typeLength);
        Unsafe.SkipInit(out idLength);
        Unsafe.SkipInit(out payloadLength);
        messageBegin = 0;
        var status = NdefOn(handle, out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        messageBegin = Append(card, new Record(tnf, type[..typeLength], id[..idLength], payload[..(int)payloadLength]));
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS write_ndef_record_mirroring(UIntPtr handle, byte messageNr, byte* tnf, byte* type,
        byte* typeLength, byte* id, byte* idLength, byte* payload, uint* payloadLength, byte* messageBegin,
        int mirrorUid, int mirrorCounter, uint payloadMirrorPosition)
    {
        var status = NdefOn(handle, out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        *messageBegin = Append(card, new Record(*tnf, new Span<byte>(type, *typeLength).ToArray(),
            new Span<byte>(id, *idLength).ToArray(), new Span<byte>(payload, (int)*payloadLength).ToArray(),
            mirrorUid == 1, mirrorCounter == 1, payloadMirrorPosition));
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS erase_all_ndef_records(UIntPtr handle, byte messageNr)
    {
        var status = NdefOn(handle, out var card);
        if (status == DL_STATUS.UFR_OK) card.Ndef = new();
        return status;
    }

    /// <summary>Gives a Mifare card an NDEF message (MAD and NDEF application), empty.</summary>
    public static DL_STATUS ndef_card_initialization(UIntPtr handle)
    {
        var status = CardOn(ByHandle(handle), out var card);
        // Accepts any card here and only empties its NDEF message, whereas the native call writes
        // a MAD and an NDEF application, which only a Mifare Classic card takes.
        if (status == DL_STATUS.UFR_OK) card.Ndef = new();
        return status;
    }

    // NTAG 424 DNA

    public static DL_STATUS nt4h_change_key_pk(UIntPtr handle, byte[] authKey, byte keyNo, byte[] newKey, byte[] oldKey)
    {
        var status = CardOn(ByHandle(handle), out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        if (keyNo >= card.Keys.Length) return DL_STATUS.UNKNOWN_ERROR;
        card.Keys[keyNo] = (byte[])newKey.Clone();
        return DL_STATUS.UFR_OK;
    }

    /// <summary>
    /// Keeps eight of the arguments. The communication modes, the other access keys, the UID and
    /// counter options with their offsets, the encryption range and the counter limit are dropped,
    /// whereas the card command applies them all.
    /// </summary>
    public static DL_STATUS nt4h_change_sdm_file_settings_pk(UIntPtr handle, byte[] authKey, byte fileNo,
        byte keyNo, byte currentCommunicationMode, byte newCommunicationMode, byte readKeyNo, byte writeKeyNo,
        byte readWriteKeyNo, byte changeKeyNo, byte uidEnable, byte readCtrEnable, byte readCtrLimitEnable,
        byte encFileDataEnable, byte metaDataKeyNo, byte fileDataReadKeyNo, byte readCtrKeyNo, uint uidOffset,
        uint readCtrOffset, uint piccDataOffset, uint macInputOffset, uint encOffset, uint encLength,
        uint macOffset, uint readCtrLimit)
    {
        var status = CardOn(ByHandle(handle), out var card);
        if (status == DL_STATUS.UFR_OK)
            card.Sdm = new SdmSettings(fileNo, readKeyNo, writeKeyNo, metaDataKeyNo, fileDataReadKeyNo,
                piccDataOffset, macInputOffset, macOffset);
        return status;
    }

    public static DL_STATUS nt4h_set_global_parameters(UIntPtr handle, byte fileNo, byte keyNo, byte communicationMode)
    {
        var status = CardOn(ByHandle(handle), out var card);
        if (status == DL_STATUS.UFR_OK) card.GlobalParameters = (fileNo, keyNo, communicationMode);
        return status;
    }

    public static DL_STATUS LinearWrite_PK(UIntPtr handle, byte[] data, ushort address, ushort length,
        ref ushort bytesWritten, byte authMode, byte[] key)
    {
        var status = CardOn(ByHandle(handle), out var card);
        if (status != DL_STATUS.UFR_OK) return status;
        if (address + length > card.File.Length) return DL_STATUS.UNKNOWN_ERROR;
        Array.Copy(data, 0, card.File, address, length);
        bytesWritten = length;
        return DL_STATUS.UFR_OK;
    }

    // Tag emulation on the reader opened last

    public static DL_STATUS WriteEmulationNdefRam(byte tnf, byte[] type, byte typeLength, byte[] id, byte idLength,
        byte[] payload, uint payloadLength)
    {
        var reader = Current;
        if (reader == null) return DL_STATUS.UNKNOWN_ERROR;
        reader.EmulationRecord = new Record(tnf, type[..typeLength], id[..idLength], payload[..(int)payloadLength]);
        return DL_STATUS.UFR_OK;
    }

    public static DL_STATUS TagEmulationStartRam() => Emulate(true);

    public static DL_STATUS TagEmulationStopRam() => Emulate(false);

    private static DL_STATUS Emulate(bool on)
    {
        var reader = Current;
        if (reader == null) return DL_STATUS.UNKNOWN_ERROR;
        reader.Emulating = on;
        return DL_STATUS.UFR_OK;
    }
}

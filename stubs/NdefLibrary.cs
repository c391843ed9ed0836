// Stand-in for the NdefLibrary package (namespace NdefLibrary.Ndef), which no package registry here
// serves: the NDEF record types the library reads and writes, with only the members it calls.
using System.Text;

namespace NdefLibrary.Ndef;

/// <summary>An NDEF record: type name format, type, id and payload as they go to the tag.</summary>
public class NdefRecord
{
    /// <summary>The NFC Forum type name formats (TNF), at their numbers.</summary>
    public enum TypeNameFormatType : byte
    {
        Empty = 0,
        NfcForumWellKnown = 1,
        Mime = 2,
        AbsoluteUri = 3,
        External = 4,
        Unknown = 5,
        Unchanged = 6,
        Reserved = 7
    }

    public NdefRecord() { }

    protected NdefRecord(TypeNameFormatType typeNameFormat, string type)
    {
        TypeNameFormat = typeNameFormat;
        Type = Encoding.ASCII.GetBytes(type);
    }

    public TypeNameFormatType TypeNameFormat { get; set; }
    public byte[] Type { get; set; } = Array.Empty<byte>();
    public byte[]? Id { get; set; }
    public byte[] Payload { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Well-known URI record ("U"): the payload is the NFC Forum identifier code of the URI's prefix,
/// then the rest of the URI.
/// </summary>
public class NdefUriRecord : NdefRecord
{
    private static readonly string[] Prefixes =
    {
        "", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:",
        "ftp://anonymous:anonymous@", "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://",
        "ftp://", "dav://", "news:", "telnet://", "imap:", "rtsp://", "urn:", "pop:", "sip:",
        "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://", "irdaobex://",
        "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:",
        "urn:nfc:"
    };

    public NdefUriRecord() : base(TypeNameFormatType.NfcForumWellKnown, "U")
    {
        Payload = new byte[1];
    }

    public string Uri
    {
        get => Prefixes[Payload[0]] + Encoding.UTF8.GetString(Payload, 1, Payload.Length - 1);
        set
        {
            var code = Array.FindIndex(Prefixes, 1, p => value.StartsWith(p, StringComparison.Ordinal));
            code = Math.Max(code, 0);
            Payload = [(byte)code, .. Encoding.UTF8.GetBytes(value.Substring(Prefixes[code].Length))];
        }
    }
}

/// <summary>
/// Well-known text record ("T"): the payload is a status byte (the language code's length), the
/// language code and the UTF-8 text.
/// </summary>
public class NdefTextRecord : NdefRecord
{
    public NdefTextRecord() : base(TypeNameFormatType.NfcForumWellKnown, "T")
    {
        Text = "";
    }

    public string LanguageCode { get; } = "en";

    public string Text
    {
        get => Encoding.UTF8.GetString(Payload, 1 + LanguageCode.Length, Payload.Length - 1 - LanguageCode.Length);
        set => Payload = [(byte)LanguageCode.Length, .. Encoding.ASCII.GetBytes(LanguageCode), .. Encoding.UTF8.GetBytes(value)];
    }
}

/// <summary>A vCard record: MIME type "text/x-vCard", the card as payload.</summary>
public class NdefVcardRecordBase : NdefRecord
{
    public NdefVcardRecordBase() : base(TypeNameFormatType.Mime, "text/x-vCard") { }
}

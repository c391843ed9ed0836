using System.Text;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Util;

/// <summary>
/// Turns NDEF records into plain text and tag input into the bytes a tag takes.
/// </summary>
public static class NdefUtil
{
    /// <summary>
    /// The NFC Forum URI prefixes of identifier codes 1 to 35, in code order.
    /// </summary>
    public static readonly string[] UriIdentifierCodes =
    {
        "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:",
        "ftp://anonymous:anonymous@", "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://",
        "ftp://", "dav://", "news:", "telnet://", "imap:", "rtsp://", "urn:", "pop:", "sip:",
        "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://", "irdaobex://",
        "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:",
        "urn:nfc:"
    };

    /// <summary>The text of a text record without its leading language code.</summary>
    public static string GetPlaintextAsString(NdefTextRecord record)
    {
        return record.Text.StartsWith(record.LanguageCode, StringComparison.Ordinal)
            ? record.Text.Substring(record.LanguageCode.Length)
            : record.Text;
    }

    /// <summary>The URI of a URI record, its identifier code expanded to the prefix.</summary>
    public static string GetUrlAsString(NdefRecord record)
    {
        var prefix = UriIdentifierCodes.ElementAtOrDefault(record.Payload[0] - 1) ?? "";
        return prefix + Encoding.UTF8.GetString(record.Payload, 1, record.Payload.Length - 1);
    }

    /// <summary>The text of a text record: the payload after its status byte and language code.</summary>
    public static string GetTextAsString(NdefRecord record)
    {
        var start = 1 + (record.Payload[0] & 0x3F);
        return Encoding.UTF8.GetString(record.Payload, start, record.Payload.Length - start);
    }

    public static string GetVCardAsString(NdefRecord record)
    {
        return GetMimeAsString(record);
    }

    public static string GetMimeAsString(NdefRecord record)
    {
        return Encoding.UTF8.GetString(record.Payload);
    }

    /// <summary>
    /// The 4 bytes of a password given as 8 hex digits ("A1B2C3D4"); an empty array for anything
    /// else.
    /// </summary>
    public static byte[] HexTo32BitPassword(string password)
    {
        return password.Length == 8 && password.All(Uri.IsHexDigit)
            ? Convert.FromHexString(password)
            : Array.Empty<byte>();
    }

    /// <summary>The kind of a UID given as hex, by its byte count.</summary>
    public static UidType GetUidType(string uid)
    {
        return (uid.Length / 2) switch
        {
            4 => UidType.Single,
            7 => UidType.Double,
            10 => UidType.Triple,
            _ => UidType.Unknown
        };
    }
}

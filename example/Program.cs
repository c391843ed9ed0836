using DRARONIX;
using DRARONIX.Model;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common;
using TALNOLIO_SDK_Common.Util;

// What a person does with real hardware: attach a uFR Nano (simulated, see stubs/) and lay an
// NTAG213 on it.
var card = new uFCoder.Card(DLOGIC_CARD_TYPE.DL_NTAG_213, [0x04, 0x2A, 0x3B, 0x4C, 0x5D, 0x6E, 0x7F]);
var reader = new uFCoder.Reader(3510108194, "UN123456") { Card = card };
uFCoder.Readers.Add(reader);

using var api = new NfcApiUfr();
var devices = api.GetAllReaders();
foreach (var device in devices.Cast<NfcDeviceUfr>())
{
    Console.WriteLine($"Reader: {device.ReaderName} {device.SerialNb}");
}

var read = new SemaphoreSlim(0);
api.OnTagRead += (_, e) =>
{
    var tag = e.Tag!;
    Console.WriteLine($"Tag read: {tag.TagType.ChipName}, UID {tag.Uid}, locked: {tag.IsLocked}");
    foreach (var record in tag.NdefRecords)
    {
        Console.WriteLine("  " + record switch
        {
            NdefUriRecord uri => uri.Uri,
            NdefTextRecord text => text.Text,
            _ => NdefUtil.GetMimeAsString(record)
        });
    }
    read.Release();
};
api.OnTagRemoved += (_, _) => Console.WriteLine("Tag removed");
api.OnErrorWhileTagWriting += (_, _) => Console.WriteLine("Writing failed");

api.StartMonitoring(devices);
read.Wait(TimeSpan.FromSeconds(5));

var content = new TagUfr { NdefRecords = { new NdefUriRecord { Uri = "https://example.com/tag?uid={uid}" } } };
Console.WriteLine("Writing: " + api.WriteTag(devices[0], content));

// Take the card off and lay it on again, so that the new content is read.
reader.Card = null;
Thread.Sleep(1000);
reader.Card = card;
read.Wait(TimeSpan.FromSeconds(5));

api.StopMonitoring(devices);

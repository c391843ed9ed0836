using TALNOLIO_SDK_Common.Exceptions;
using DRARONIX.Model;
using DRARONIX.Types;

namespace DRARONIX.Util {
	public partial class UfrUtil {
		/// <summary>
		/// Get the number of records in NDEF message 1 on the card
		/// </summary>
		/// <param name="device">the device to read it with</param>
		/// <returns>the number of records, 0 when the reader reports an error</returns>
		internal byte GetRecordCount(NfcDeviceUfr device) {
			DL_STATUS status = uFCoder.get_ndef_record_count(device.Handle, 1, out byte recordCount);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error("status while counting records not ok: " + status.ToString());
				return 0;
			}
			return recordCount;
		}

		/// <summary>
		/// Erase all records of NDEF message 1, so that the card is written anew
		/// </summary>
		/// <param name="reader">the reader</param>
		internal void FormattingTag(NfcDeviceUfr reader) {
			Log.Debug("Try to erase all records");
			DL_STATUS status = uFCoder.erase_all_ndef_records(reader.Handle, 1);
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException("Error while erasing records: " + status.ToString());
			}
		}

		/// <summary>
		/// Prepare the Mifare card on the reader for the given encoding
		/// </summary>
		/// <param name="device">the device to write it with</param>
		/// <param name="mifareEncodingType">the encoding, an empty NDEF message</param>
		public void WriteMifareTag(NfcDeviceUfr device, MifareEncodingType mifareEncodingType) {
			Log.Debug("Try to prepare Mifare card for {0}", mifareEncodingType);
			DL_STATUS status = uFCoder.ndef_card_initialization(device.Handle);
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException("Error while initializing Mifare card: " + status.ToString());
			} else {
				Log.Info("Mifare card initialization successfull");
			}
		}
	}
}

/*
 * Wraps the uFCoder reader calls that detect, read and write NFC tags through an NfcDeviceUfr
 * reader object. ReadTag combines GetTagType, CheckIfLocked, GetCardUid and GetRecords into a
 * TagUfr. It uses the reader's LastUid to mark cards already seen, and GetTagType clears LastUid
 * when no card is present. WriteTag turns each NDEF record into plain text, looks for {uid}, {cnt}
 * or {uidxcnt} tokens, replaces them with fixed-length placeholder strings and passes their
 * position to the mirroring write call. Separate paths set or remove NTAG21x passwords, build and
 * write a secure dynamic message for DNA tags, write a Wi-Fi URI, drive tag emulation, and open or
 * close readers.
 */
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;
using TALNOLIO_SDK_Common.Util;
using DRARONIX.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DRARONIX.Util {
    public partial class UfrUtil {
        /// <summary>
        /// Class-wide NLog logger shared by the static and the instance members.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// ParsePayload inserts this in place of {uid}, and GetMirrorPos searches for it.
        /// GetCardUid also returns it when its read fails, and ReadTag treats that return as no
        /// UID.
        /// </summary>
        private const String UidMirror = "00000000000000";
        /// <summary>
        /// ParsePayload inserts this in place of {cnt}; its position in the record's text becomes
        /// the mirror start offset.
        /// </summary>
        private const String CntMirror = "000000";
        /// <summary>
        /// ParsePayload inserts this in place of {uidxcnt}; it joins the UID and counter
        /// placeholder lengths with an 'x' between them (14 + 1 + 6 characters).
        /// </summary>
        private const String UidXCntMirror = "00000000000000x000000";
        /// <summary>
        /// WriteTag adds this to the position from GetMirrorPos before passing it to
        /// write_ndef_record_mirroring.
        /// </summary>
        private const UInt32 MirroringCorrectValue = 1;
        private const string tt = "00000000";
        /// <summary>
        /// Hex form of a 16-byte key (32 hex characters). WriteDnaTag falls back to it when no
        /// current master key is given, and WriteWiFiTag authenticates with it.
        /// </summary>
        private const string DefaultMasterKey = "00000000000000000000000000000000";

        #region Get Information

        /// <summary>
        /// Get the type of a card
        /// </summary>
        /// <param name="device">the device to do it with</param>
        /// <returns>the type of the card</returns>
        internal static unsafe TagType GetTagType(NfcDeviceUfr device) {
            // Maps the reader's card type code to one of the TagType values. Any code not listed
            // maps to TagType.Unknown rather than null.
            DL_STATUS status;
            byte cardType = 0;
            status = uFCoder.GetDlogicCardType(device.Handle, &cardType);

            // A UFR_NO_CARD status shares the UFR_OK branch, so in both cases the card type code
            // left by the call decides the result.
            switch (status) {
                case DL_STATUS.UFR_OK:
                case DL_STATUS.UFR_NO_CARD:
                    switch ((DLOGIC_CARD_TYPE)cardType) {
                        case DLOGIC_CARD_TYPE.DL_NO_CARD:
                            device.LastUid = null;
                            break;
                        case DLOGIC_CARD_TYPE.DL_NTAG_203:
                            return TagType.NTag203;

                        case DLOGIC_CARD_TYPE.DL_NTAG_213:
                            return TagType.NTag213;

                        case DLOGIC_CARD_TYPE.DL_NTAG_215:
                            return TagType.NTag215;

                        case DLOGIC_CARD_TYPE.DL_NTAG_216:
                            return TagType.NTag216;

                        case DLOGIC_CARD_TYPE.DL_NTAG_413:
                            return TagType.NTag413;

                        case DLOGIC_CARD_TYPE.DL_NTAG_424:
                            return TagType.NTag424;

                        // The generic Type 2 tag code is reported as NTag213TT, a type of its own
                        // and not NTag213.
                        case DLOGIC_CARD_TYPE.NFC_T2T_GENERIC:
                            return TagType.NTag213TT;

                        case DLOGIC_CARD_TYPE.DL_NT3H_1101:
                            return TagType.TagNT3H;

                        case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT:
                            return TagType.Ultralight;

                        case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_C:
                            return TagType.UltralightC;

                        case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_EV1_11:
                            return TagType.UltralightEV1;

                        case DLOGIC_CARD_TYPE.DL_MIFARE_DESFIRE:
                            return TagType.Desfire;

                        default:
                            return TagType.Unknown;
                    }
                    break;
                default:
                    Log.Error("status while reading cardtype not ok");
                    break;
            }
            // null is the signal ReadTag checks for both a failed status and DL_NO_CARD.
            // DL_NO_CARD also clears LastUid, so the next card is treated as new.
            return null;
        }

        /// <summary>
        /// reading the UID from a card
        /// </summary>
        /// <param name="device">the device to read it with</param>
        /// <returns>a string with with the uid</returns>
        internal static string GetCardUid(NfcDeviceUfr device) {
            // Reads the UID into a 9-byte buffer and returns it as upper-case hex with no
            // separators; the bytes 04 A1 2F give "04A12F".
            byte uidLen = 0;                                    //length of the uid
            byte cardType = 0;                                  //type of card
            byte[] uid = new byte[9];                           //byte array to store uid

            DL_STATUS status;
            unsafe {
                fixed (byte* uidp = uid) {
                    status = uFCoder.GetCardIdEx(device.Handle, &cardType, uidp, &uidLen);
                }
            }

            // Trims the buffer to the length the reader reported. This happens before the status
            // check, and on failure the trimmed array is discarded anyway.
            Array.Resize(ref uid, uidLen);

            if (status != DL_STATUS.UFR_OK) {
                // ReadTag compares against this constant to decide that no UID was read.
                // CheckIfCardRemoved sees it as a UID that differs from LastUid.
                return UidMirror;
            }
            return BitConverter.ToString(uid).Replace("-", "");
        }

        /// <summary>
        /// Get all records from a card
        /// </summary>
        /// <param name="device">the device to read it with</param>
        /// <returns>alist with all records</returns>
        internal unsafe List<NdefRecord> GetRecords(NfcDeviceUfr device) {
			// Reads records 1 up to the count from GetRecordCount, one reader call each. Each
			// record becomes a URI, text, vCard or generic MIME record, chosen by its TNF and type
			// bytes. On the first failed read the method logs and returns the records collected so
			// far, so the list can be partial.
			Log.Trace("Get all Records begins");
			List<NdefRecord> records = new();
            // One payload buffer serves all records. Each record takes only the first
            // payload_length_out bytes of it, so leftovers of a longer earlier payload are never
            // used.
            byte[] payload = new byte[1000];

            byte numberOfRecords = this.GetRecordCount(device);

            // Record indexes passed to read_ndef_record start at 1, not 0.
            for (byte i = 1; i <= numberOfRecords; i++) {
                // New for each record: a record keeps its id, and a shorter type leaves no bytes
                // of the one before.
                byte[] type = new byte[256];    //to store the type
                byte[] id = new byte[256];      //to store the id
                byte tnf_out;
                uint payload_length_out;
                DL_STATUS status;
                fixed (byte* pType = type)
                fixed (byte* pId = id)
                fixed (byte* pPayload = payload) {
                    byte type_length_out, id_length_out;
                    status = uFCoder.read_ndef_record(device.Handle, 1, i, &tnf_out, pType, &type_length_out, pId, &id_length_out, pPayload, &payload_length_out);
                }
                if (status != DL_STATUS.UFR_OK) {
                    Log.Error("status while reading records not ok");
                    return records;
                }

                // Only well-known records with type 'U' or 'T' and MIME records are kept; anything
                // else is logged and left out of the list.
                NdefRecord.TypeNameFormatType tnfOut = (NdefRecord.TypeNameFormatType)tnf_out;
                if (tnfOut == NdefRecord.TypeNameFormatType.NfcForumWellKnown) {
                    if (type[0] == 0x55)        // 0x55 == 85 == 'U' --> URL
                    {
						// The URI record gets the raw payload bytes as read. Its Id is the whole
						// 256-byte id buffer rather than id_length_out bytes; WriteTag later casts
						// that length to a byte, which wraps 256 to 0.
						NdefUriRecord urlRecord = new() {
							Payload = payload[..(int)payload_length_out],
							Id = id
						};
						records.Add(urlRecord);
                        continue;
                    } else if (type[0] == 0x54) { // 0x54 == 84 == 'T' --> Text
						// The text is decoded from the whole payload, so the status byte and the
						// language code are still in it at this point.
						NdefTextRecord textRecord = new() {
							Text = Encoding.UTF8.GetString(payload, 0, (int)payload_length_out),
							Id = id
						};

						// Drops every character except tab, CR, LF, printable ASCII from space to
						// tilde, and ÄäÖöÜüß. For instance, the status byte 0x02 of a text record
						// with a two-letter language code is removed here, before
						// NdefUtil.GetPlaintextAsString runs.
						textRecord.Text = Regex.Replace(textRecord.Text, @"[^\t\r\n -~ÄäÖöÜüß]", "");
                        textRecord.Text = NdefUtil.GetPlaintextAsString(textRecord);
						records.Add(textRecord);
                        continue;
                    }
                }
                // Well-known records that are neither 'U' nor 'T' also reach this test and end in
                // the unknown-type branch below.
                if (tnfOut == NdefRecord.TypeNameFormatType.Mime) {
					// The 256-byte type buffer is decoded whole, trailing NULs included, so
					// Contains is used instead of an exact comparison.
					if (Encoding.UTF8.GetString(type).Contains("text/x-vCard")) {
						NdefVcardRecordBase vCardRecord = new();
						string temp = Encoding.UTF8.GetString(payload, 0, (int)payload_length_out);
                        byte[] recordPayload = Encoding.UTF8.GetBytes(temp);
						vCardRecord.Payload = recordPayload;
						vCardRecord.Id = id;
						records.Add(vCardRecord);
					} else {
						// Any other MIME type is kept as a generic record whose Type GetMimeType
						// cuts at the first NUL.
						NdefRecord record = new();
						record.TypeNameFormat = NdefRecord.TypeNameFormatType.Mime;
						string temp = Encoding.UTF8.GetString(payload, 0, (int)payload_length_out);
						byte[] recordPayload = Encoding.UTF8.GetBytes(temp);
						record.Payload = recordPayload;
						record.Id = id;
						record.Type = GetMimeType(type);
                        records.Add(record);
                    }
                } else {
                    // This branch also covers empty, absolute URI, external and the other TNF
                    // values; such records are skipped, not returned.
                    Log.Error("Unkown type, TODO: Implement");
                }
            }
            return records;
        }

        /// <summary>
        /// Decodes the zero-padded type buffer, keeps only the text before the first NUL and
        /// returns it as UTF-8 bytes. A 256-byte buffer holding "image/png" followed by zeros
        /// yields the 9 bytes of "image/png"; a buffer that starts with NUL yields an empty array.
        /// </summary>
        internal static byte[] GetMimeType(byte[] type) {
			string temp = System.Text.Encoding.Default.GetString(type);
			string[] tnfOutMimetype = temp.Split('\0');
			type = Encoding.UTF8.GetBytes(tnfOutMimetype[0]);
			return type;
		}

		/// <summary>
		/// Get the information of the tnf
		/// </summary>
		/// <param name="tnf">the tnf-type</param>
		/// <returns>the tnf-type as a string</returns>
		internal string GetTnfInfo(NdefRecord.TypeNameFormatType tnf) {
            // Gives a readable name for each TNF value; values outside the listed cases return an
            // empty string.
            string info;

            switch (tnf) {
                case NdefRecord.TypeNameFormatType.Empty:
                    info = "empty record type";
                    break;
                case NdefRecord.TypeNameFormatType.NfcForumWellKnown:
                    info = "NFC Forum well-known type";
                    break;
                case NdefRecord.TypeNameFormatType.Mime:
                    info = "MIME media record type";
                    break;
                case NdefRecord.TypeNameFormatType.AbsoluteUri:
                    info = "absolut URI record type";
                    break;
                case NdefRecord.TypeNameFormatType.External:
                    info = "external record type";
                    break;
                case NdefRecord.TypeNameFormatType.Unchanged:
                    info = "unchanged record type";
                    break;
                case NdefRecord.TypeNameFormatType.Unknown:
                    info = "unknown record type";
                    break;
                case NdefRecord.TypeNameFormatType.Reserved:
                    info = "reserved record type";
                    break;
                default:
                    info = "";
                    break;
            }
            return info;
        }
        #endregion

        #region Bytes Parsing

        /// <summary>
        /// This returns the length of the first prefix code that the string starts with. It
        /// returns 0 when none matches.
        /// </summary>
        internal static int GetUriIdentifierCode(String url) {
            // Scans NdefUtil.UriIdentifierCodes in list order and stops at the first prefix that
            // matches. An earlier short code therefore wins over a later, longer one with the same
            // start. A URL starting with an 8-character code yields 8, and GetMirrorPos subtracts
            // that length from the placeholder index.
            foreach (String code in NdefUtil.UriIdentifierCodes) {
                if (url.StartsWith(code, System.StringComparison.Ordinal)) {
                    return code.Length;
                }
            }
            return 0;
        }

        /// <summary>
        /// Converts a record to the text used for mirroring and DNA writing, through the NdefUtil
        /// helper chosen by TNF and first type byte. Every unsupported combination returns an empty
        /// string, which WriteDnaTag treats as a read error.
        /// </summary>
        internal static string GetPlaintextOfTypes(NdefRecord record) {
            string plaintext = "";
            switch (record.TypeNameFormat) {
                case NdefRecord.TypeNameFormatType.NfcForumWellKnown:
                    // record.Type must hold at least one byte here; the first byte alone separates
                    // URI from text.
                    if (record.Type[0] == 0x55) {    // 0x55 == 85 == 'U' --> URL
                        plaintext = NdefUtil.GetUrlAsString(record);
                    } else if (record.Type[0] == 0x54) { // 0x54 == 84 == 'T' --> Text
                        plaintext = NdefUtil.GetTextAsString(record);
                    }
                    break;

                case NdefRecord.TypeNameFormatType.Mime:
                    // Matches the vCard MIME type anywhere in the decoded type bytes, the same
                    // test GetRecords and ParsePayload use.
                    if (Encoding.UTF8.GetString(record.Type).Contains("text/x-vCard")) {
                        plaintext = NdefUtil.GetVCardAsString(record);
                    } else {
                        plaintext = NdefUtil.GetMimeAsString(record);
                    }
                    break;
                default:
                    break;
            }
            return plaintext;
        }
        #endregion

        #region Checks

        internal bool CheckIfCardRemoved(NfcDeviceUfr device) {
            // True only when a UID was recorded earlier and the current read differs from it.
            // ReadTag never stores UidMirror in LastUid, so once a card has been seen, a failed
            // UID read always counts as removed.
            return !GetCardUid(device).Equals(device.LastUid) && device.LastUid != null;
        }

        internal static bool CheckIfLocked(NfcDeviceUfr device) {
            byte[] buffer = new byte[16];                                           //buffer to select the pages starting with 1 to whatever pagea available on card
            byte[] authKey = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };    //cryptokey of reader to authenticate with

            // The result depends only on the buffer contents; a buffer that stays zeroed yields
            // false.
            uFCoder.BlockRead_PK(device.Handle, buffer, 0x02, 0x60, authKey);

            // Locked means bytes 2 and 3 of block 2 both read 0xFF, the same bytes LockNTag
            // writes.
            return buffer[2] == 0xFF && buffer[3] == 0xFF;
        }

        internal static MIRRORING_VARIANT GetMirrorVariant(String url) {
            // The tokens are tested in this order and only the first hit is returned. A URL
            // holding both {uid} and {cnt} yields UID, and ParsePayload then replaces only {uid}.
            // "{uidxcnt}" does not contain "{uid}", so the first test does not catch it.
            if (url.IndexOf("{uid}", System.StringComparison.Ordinal) != -1) {
                return MIRRORING_VARIANT.UID;
            }
            if (url.IndexOf("{cnt}", System.StringComparison.Ordinal) != -1) {
                return MIRRORING_VARIANT.CNT;
            }
            if (url.IndexOf("{uidxcnt}", System.StringComparison.Ordinal) != -1) {
                return MIRRORING_VARIANT.UIDxCNT;
            }

            return MIRRORING_VARIANT.NO_MIRRORING;
        }      

        /// <summary>
        /// Finds where a placeholder constant sits in the record's plain text and turns that index
        /// into an offset for WriteTag: the URI prefix length is subtracted, and text records gain
        /// 2. A URI with an 8-character code and the placeholder at index 20 gives 12. A text
        /// record with no matching code and the placeholder at index 5 gives 7. The result is -1
        /// when no placeholder is found.
        /// </summary>
        internal static int GetMirrorPos(NdefRecord record) {
            int mirrorPos;
            String url = GetPlaintextOfTypes(record);
            int uicCodeLength = GetUriIdentifierCode(url);
            int textOffset = 0;
            if (record.TypeNameFormat == NdefRecord.TypeNameFormatType.NfcForumWellKnown && record.Type[0] == 0x54) {
                textOffset = 2;
            }

            // UidMirror is searched first, then CntMirror, then UidXCntMirror; the first one
            // present sets the position.
            mirrorPos = url.IndexOf(UidMirror, System.StringComparison.Ordinal);
            if (mirrorPos != -1) {
                mirrorPos = (mirrorPos - uicCodeLength) + textOffset;
                return mirrorPos;
            }
            mirrorPos = url.IndexOf(CntMirror, System.StringComparison.Ordinal);
            if (mirrorPos != -1) {
                mirrorPos = (mirrorPos - uicCodeLength) + textOffset;
                return mirrorPos;
            }
            mirrorPos = url.IndexOf(UidXCntMirror, System.StringComparison.Ordinal);
            if (mirrorPos != -1) {
                mirrorPos = (mirrorPos - uicCodeLength) + textOffset;
                return mirrorPos;
            }
            return mirrorPos;
        }

        /// <summary>
        /// Check for Mirroring
        /// </summary>
        /// <param name="record">the record to check for mirroring</param>
        internal static MIRRORING_VARIANT CheckMirroring(NdefRecord record) {
            // Reduces a record to its plain text and reports which placeholder token it contains;
            // WriteTag calls this for every record before writing it.
            String url = GetPlaintextOfTypes(record);
            if (url == null) {
                throw new TagUnknownException("plaintext is null");
            }
            return GetMirrorVariant(url);
        }

        /// <summary>
        /// Replace the mirroring
        /// </summary>
        /// <param name="record">the record to check with each code</param>
        /// <param name="mirrorVariant">the variant to set</param>
        internal static NdefRecord ParsePayload(NdefRecord record, MIRRORING_VARIANT mirrorVariant) {
            // Builds a new record of the same kind from the plain text with the token replaced,
            // keeping the original Id. Well-known records other than 'U' or 'T', and all other
            // TNFs, return the input record unchanged. With NO_MIRRORING no replacement is made,
            // but a supported record is still rebuilt.
            String url = GetPlaintextOfTypes(record);
            switch (mirrorVariant) {
                case MIRRORING_VARIANT.UID:
                    url = url.Replace("{uid}", UidMirror);
                    break;
                case MIRRORING_VARIANT.CNT:
                    url = url.Replace("{cnt}", CntMirror);
                    break;
                case MIRRORING_VARIANT.UIDxCNT:
                    url = url.Replace("{uidxcnt}", UidXCntMirror);
                    break;
            }

            switch (record.TypeNameFormat) {
                case NdefRecord.TypeNameFormatType.NfcForumWellKnown:
                    if (record.Type[0] == 0x55) {    // 0x55 == 85 == 'U' --> URL
						// The URI record is rebuilt from text through its Uri property rather than
						// from the old payload bytes.
						NdefUriRecord uriRecord = new() {
							Uri = url,
							Id = record.Id
						};
						return uriRecord;
                    } else if (record.Type[0] == 0x54) { // 0x54 == 84 == 'T' --> Text
						NdefTextRecord textRecord = new() {
							Text = url,
							Id = record.Id
						};
						return textRecord;
                    }

                    break;

                case NdefRecord.TypeNameFormatType.Mime:
                    if (Encoding.UTF8.GetString(record.Type).Contains("text/x-vCard")) {
						// vCard and other MIME records get the modified text as a UTF-8 payload;
						// the generic record reuses the original Type bytes.
						NdefVcardRecordBase vCardRecord = new();
						byte[] payload = Encoding.UTF8.GetBytes(url);
						vCardRecord.Payload = payload;
						vCardRecord.Id = record.Id;
						return vCardRecord;
					} else {
						NdefRecord mimeRecord = new();
						mimeRecord.TypeNameFormat = NdefRecord.TypeNameFormatType.Mime;
						byte[] payload = Encoding.UTF8.GetBytes(url);
						mimeRecord.Payload = payload;
						mimeRecord.Id = record.Id;
						mimeRecord.Type = record.Type;
                        return mimeRecord;
					}
			}
            return record;
        }

		#endregion

		#region Locking

		/// <summary>
		/// Locking the tag by writing the static lock bytes
		/// </summary>
		/// <param name="reader">the reader</param>
		/// <param name="tagToLock">the tag to lock</param>
		public static void LockNTag(NfcDeviceUfr reader, TagUfr tagToLock) {
			// Sets bytes 2 and 3 of a 16-byte buffer to 0xFF and writes it to block 2; the other
			// bytes are written as zero. IsLocked is set only after the write succeeded. On
			// failure the method throws NfcWritingException and IsLocked is left as it was.
			byte[] authKey = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
			byte[] buffer = new byte[16];
			buffer[2] = 0xFF;
			buffer[3] = 0xFF;
			DL_STATUS status = uFCoder.BlockWrite_PKM(reader.Handle, buffer, 0x02, 0x60, authKey);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error("Lock failed - error while writing the static lock bytes");
				throw new NfcWritingException("Error while writing the static lock bytes: " + status.ToString());
			}
			tagToLock.IsLocked = true;
			Log.Info("Lock successfull");
		}

		/// <summary>
		/// Parses the password text with NdefUtil.HexTo32BitPassword and forwards it to the byte
		/// overload with the same protection level.
		/// </summary>
		internal void SetPassword (TagUfr tagToLock, string password, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION){
			byte[] passwordBytes = NdefUtil.HexTo32BitPassword(password);

			SetPassword(tagToLock, passwordBytes, pLevel);

		}



		/// <summary>
		/// Set the dynamic password and protection level for exchanging data on the contactless interface
		/// </summary>
		/// <param name="tagToLock">the tag to lock</param>
		/// <param name="pwd">the password to lock</param>
		internal static void SetPassword(TagUfr tagToLock, byte[] pwd, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION) {
			//pLevel => 0 = write Protect on whole user memory; 1 = write protect from page (PasswordPagesProt_Addr) to user memory end plus read protect from page (PasswordPagesProt_Addr); 2 = write protect from page (PasswordPagesProt_Addr) to user memory end plus read protect from page (PasswordPagesProt_Addr) -> need password to do a write-read; 3 = write protect from page (PasswordPagesProt_Addr) to user memory end plus read protect from page (PasswordPagesProt_Addr) -> need password to do a write-read, if false password -> tag invisible for reader

			if (pwd.Length != 4) {
				// A password other than 4 bytes is only reported to the console and the log; the
				// method returns without an exception and the tag is untouched.
				Console.WriteLine("password length is not correct: length must be 4 bytes long");
				Log.Info("password length is not correct: length must be 4 bytes long");
				return;
			}

			// Chips whose name lacks "NTAG21" are skipped silently, also with no exception.
			if (!tagToLock.TagType.ChipName.Contains("NTAG21")) {
				return;
			}

			// Three pages are changed in a fixed order, each addressed by chip name: the password
			// page, then byte 3 of a second page, then byte 0 of the access page. The password is
			// written before either protection setting. Each step throws NfcWritingException on
			// failure, and steps that already succeeded stay on the tag.
			DL_STATUS status;
			byte adrPwd = 0x00;

			byte[] authKey = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
			byte[] pw = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };

			// Copies exactly the 4 password bytes over the 0xFF fill of pw.
			System.Buffer.BlockCopy(pwd, 0, pw, 0, 4);

			switch (tagToLock.TagType.ChipName)
			{
				case "NTAG213":
					adrPwd = 0x2B;
					break;
				case "NTAG215":
					adrPwd = 0x85;
					break;
				case "NTAG216":
					adrPwd = 0xE5;
					break;
				default: break;
			}

			//write the password
			status = uFCoder.BlockWrite_PK (pw, adrPwd, 0x60, authKey);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error("Status while writing the password not ok");
				throw new NfcWritingException("Status while writing the password not ok: " + status.ToString());
			}

			switch (tagToLock.TagType.ChipName)
			{
				case "NTAG213":
					adrPwd = 0x29;
					break;
				case "NTAG215":
					adrPwd = 0x83;
					break;
				case "NTAG216":
					adrPwd = 0xE3;
					break;
				default: break;
			}


			//read bytes (0byte AuthLim + 3bytes reserved for future use)
			byte[] bufferPwdAdr = new byte[4];
			// Read-modify-write: the page is read first, so its other three bytes are written back
			// unchanged.
			status = uFCoder.BlockRead_PK (bufferPwdAdr, adrPwd, 0x60, authKey);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error("Status error while reading password page address");
				throw new NfcWritingException("Status error while reading password page address: " + status.ToString());
			}


			// Byte 3 becomes 0; RemovePassword sets the same byte to 0xFF.
			bufferPwdAdr[3] = 0x00;


			//write page_address in byte 3, the writing will be done from this page
			status = uFCoder.BlockWrite_PK (bufferPwdAdr, adrPwd, 0x60, authKey);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error ("Status error while setting password page address");
				throw new NfcWritingException("Status error while setting password page address: " + status.ToString());
			}

			switch (tagToLock.TagType.ChipName)
			{
				case "NTAG213":
					adrPwd = 0x2A;
					break;
				case "NTAG215":
					adrPwd = 0x84;
					break;
				case "NTAG216":
					adrPwd = 0xE4;
					break;
				default: break;
			}

			//set protection level
			byte[] bufferAccessBytes = new byte[4];
			// As with the page above, the access page is read first so that only byte 0 changes.
			// That byte receives the numeric value of pLevel, described in the comment at the top
			// of this method.
			status = uFCoder.BlockRead_PK(bufferAccessBytes, adrPwd, 0x60, authKey);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error("Status error while reading password authentication level");
				throw new NfcWritingException("Status error while reading password authentication level: " + status.ToString());
			} 
			bufferAccessBytes[0] = (byte)pLevel;
			status = uFCoder.BlockWrite_PK(bufferAccessBytes, adrPwd, 0x60, authKey);
			if (status != DL_STATUS.UFR_OK) {
				Log.Error("Status error while removing password authentication level");
				Log.Info ("Feature read-write protection experimental");
				throw new NfcWritingException("Status error while removing password authentication level: " + status.ToString());
			}
			Log.Info("Password set successfully");
		}

		/// <summary>
		/// Uses the same hex parsing as the SetPassword string overload and forwards to the byte
		/// overload.
		/// </summary>
		internal void RemovePassword (TagUfr tagToRemoveLock, string password, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION){
			byte[] passwordBytes = NdefUtil.HexTo32BitPassword(password);

			RemovePassword(tagToRemoveLock, passwordBytes, pLevel);
		}

        /// <summary>
        /// Remove the dynamic password and reset protection level for exchanging data on the contactless interface
        /// </summary>
        /// <param name="tagToRemoveLock">the tag to unlock</param>
        /// <param name="pwd">the passoword to unlock</param>
        internal static void RemovePassword(TagUfr tagToRemoveLock, byte[] pwd, PROTECTION_LEVEL pLevel = PROTECTION_LEVEL.WRITE_PROTECTION) {
            // The same silent 4-byte check and NTAG21 name check as in SetPassword apply here.
            if (pwd.Length != 4) {
                Console.WriteLine("password length is not correct: length must be 4 bytes long");
                Log.Info("password length is not correct: length must be 4 bytes long");
                return;
            }

            if (!tagToRemoveLock.TagType.ChipName.Contains("NTAG21")) {
                return;
            }

            byte adrPwd = 0x00;

            // Every call here authenticates with mode 0x61 and a 6-byte key whose first four bytes
            // are the password and whose last two stay 0xFF. SetPassword instead uses 0x60 with
            // the all-0xFF key.
            byte[] authKey = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] pw = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };  //new password
            byte[] bufferAuthKey = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            System.Buffer.BlockCopy(pwd, 0, pw, 0, 4);
            System.Buffer.BlockCopy(pwd, 0, bufferAuthKey, 0, 4);

            switch (tagToRemoveLock.TagType.ChipName)
			{
				case "NTAG213":
					adrPwd = 0x2B;
					break;
				case "NTAG215":
					adrPwd = 0x85;
					break;
				case "NTAG216":
					adrPwd = 0xE5;
					break;
				default: break;
			}

            //write password
            if (uFCoder.BlockWrite_PK(pw, adrPwd, 0x61, bufferAuthKey) != DL_STATUS.UFR_OK) {
                // The password page is rewritten with the given password itself, so the stored
                // password value stays the same.
                Log.Error("status while removing the password not ok");
                throw new NfcWritingException("Status while removing the password not ok");
            }

			switch (tagToRemoveLock.TagType.ChipName)
			{
				case "NTAG213":
					adrPwd = 0x29;
					break;
				case "NTAG215":
					adrPwd = 0x83;
					break;
				case "NTAG216":
					adrPwd = 0xE3;
					break;
				default: break;
			}
            byte[] bufferPwdAdr = new byte[4];
            //read bytes (0byte AuthLim + 3bytes reserved for future use)
            if (uFCoder.BlockRead_PK(bufferPwdAdr, adrPwd, 0x61, bufferAuthKey) != DL_STATUS.UFR_OK) {

                Log.Error("status error while reading password page address");
                throw new NfcWritingException("Status error while reading password page address");
            }
            // Byte 3 becomes 0xFF, the counterpart of the 0 that SetPassword writes; as there, the
            // other three bytes come from the read just before.
            bufferPwdAdr[3] = 0xFF;

            //write page_address in byte 3, the maximum value is 0xFF than becomes password protection disable
            if (uFCoder.BlockWrite_PK(bufferPwdAdr, adrPwd, 0x61, bufferAuthKey) != DL_STATUS.UFR_OK) {
                Log.Error("status error while removing password page address");
                throw new NfcWritingException("Status error while removing password page address");
            }

			switch (tagToRemoveLock.TagType.ChipName)
			{
				case "NTAG213":
					adrPwd = 0x2A;
					break;
				case "NTAG215":
					adrPwd = 0x84;
					break;
				case "NTAG216":
					adrPwd = 0xE4;
					break;
				default: break;
			}

			//set protection level
			byte[] bufferAccessBytes = new byte[4];
			if (uFCoder.BlockRead_PK(bufferAccessBytes, adrPwd, 0x61, bufferAuthKey) != DL_STATUS.UFR_OK) {
				Log.Error("status error while reading password authentication level");
				throw new NfcWritingException("Status error while reading password authentication level");
			}
			// The access page gets pLevel in byte 0. With the default WRITE_PROTECTION, this is
			// the same value SetPassword writes by default.
			bufferAccessBytes[0] = (byte)pLevel;
			if (uFCoder.BlockWrite_PK(bufferAccessBytes, adrPwd, 0x61, bufferAuthKey) != DL_STATUS.UFR_OK) {
				Log.Error("status error while removing password authentication level");
				Log.Info ("Feature read-write protection experimental");
				throw new NfcWritingException("Status error while removing password authentication level");
			}

            Log.Info("Password removed successfully");
        }

        #region DNA SEction

        /// <summary>
        /// Turns a hex string into bytes two characters at a time, so "1A2B" becomes {0x1A, 0x2B}
        /// and a 32-character key gives 16 bytes. An odd length throws from Substring at the last
        /// character, non-hex characters throw from Convert.ToByte, and an empty string gives an
        /// empty array.
        /// </summary>
        internal static byte[] KeysFromStringToByteArray(string hex) {
			int numChars = hex.Length;
			byte[] bytes = new byte[numChars / 2];
			for (int i = 0; i < numChars; i += 2) {
				bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			}
			return bytes;
		}

		/// <summary>
		/// Maps a card type code to its user memory size in bytes, taking the NTAG and Ultralight
		/// sizes from TagType and the rest from fixed numbers. Unsupported types are logged and
		/// give 0.
		/// </summary>
		private int GetCardLen (DLOGIC_CARD_TYPE cardType) {
			switch (cardType) {
				case DLOGIC_CARD_TYPE.DL_MIFARE_MINI: return 320; //320 bajta
				case DLOGIC_CARD_TYPE.DL_MIFARE_CLASSIC_1K: return 752;   // 752 bajta
				case DLOGIC_CARD_TYPE.DL_MIFARE_CLASSIC_4K: return 3440;    //3440
				case DLOGIC_CARD_TYPE.DL_NTAG_203: return TagType.NTag203.UserDataSize;  //144 bajta USER_DATA_NTAG203 - user start address 0x04, user end addr 0x27, last page 0x2C
				case DLOGIC_CARD_TYPE.DL_NTAG_213: return TagType.NTag213.UserDataSize;  //144 bajta USER_DATA_NTAG213 - user start address 0x04, user end addr 0x27, last page 0x2C
				case DLOGIC_CARD_TYPE.DL_NTAG_215: return TagType.NTag215.UserDataSize;  //504 bajta USER_DATA_NTAG215 - user start address 0x04, user end addr 0x85, last page 0x86
				case DLOGIC_CARD_TYPE.DL_NTAG_216: return TagType.NTag216.UserDataSize;  //888 bajta USER_DATA_NTAG216 - user start address 0x04, user end addr 0xE3, last page 0x83
				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT: return TagType.Ultralight.UserDataSize;   //48 bajta
				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_C: return TagType.UltralightC.UserDataSize; //144
				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_EV1_11: return TagType.UltralightEV1.UserDataSize; //64
				case DLOGIC_CARD_TYPE.DL_MIFARE_ULTRALIGHT_EV1_21: return 144;      //144
				case DLOGIC_CARD_TYPE.DL_NT3H_1101: return 888; //888
				case DLOGIC_CARD_TYPE.DL_NT3H_1201: return 1904;    //1904
				case DLOGIC_CARD_TYPE.DL_NT3H_2111: return 888;    //888
				case DLOGIC_CARD_TYPE.DL_NT3H_2211: return 888;    //888
				case DLOGIC_CARD_TYPE.DL_GENERIC_ISO14443_4: return 8192;  //8192
				default: Log.Error("cardtyp not supported"); return 0;
			}
		}

		#endregion

		#endregion

		#region Tag Operations

		/// <summary>
		/// Returns null when GetTagType finds no card or fails, and also when the UID read fails.
		/// Otherwise it returns a TagUfr with type, lock state, UID type, UID, AlreadyRead and
		/// records.
		/// </summary>
		public TagUfr ReadTag(NfcDeviceUfr device) {
			Log.Trace("ReadTag Method begin");
			TagUfr tag = null;

			Log.Trace("try to get TagType");
			TagType type = GetTagType(device);

			if (type == null) {
				return null;
			}

			Log.Trace("Tagtype is not null");
			tag = new TagUfr();
			tag.TagType = type;

			Log.Trace("Check if Card is Locked");
			tag.IsLocked = CheckIfLocked(device);
			Log.Trace("Get UID from card");
			string uid = GetCardUid(device);
			tag.UidType = NdefUtil.GetUidType(uid);

			// GetCardUid returns UidMirror when its reader call fails; such a read yields null,
			// and LastUid is left unchanged.
			if (uid == UidMirror) {
				tag = null;
				Log.Trace("UID is null");
			} else {

				// AlreadyRead tells the caller that this UID equals the last one stored on the
				// device. LastUid is updated only for a new UID, and GetTagType clears it when no
				// card is present. So a card removed while ReadTag was being polled reads as new
				// again.
				if (uid.Equals(device.LastUid)) {
					tag.AlreadyRead = true;
				} else {
					tag.AlreadyRead = false;

					device.LastUid = uid;
				}
				tag.Uid = uid;

				// For DNA tags, flagged through the static NfcApiUfr.TagIsDna, no records are read
				// and the list stays empty.
				if (NfcApiUfr.TagIsDna) {
					List<NdefRecord> records = new();
					tag.NdefRecords = records;
				} else {
					Log.Trace("Try to get all records");
					List<NdefRecord> records = GetRecords(device);
					tag.NdefRecords = records;
				}

			}
			return tag;
		}

		/// <summary>
		/// Methode to write a tag for given tagtype
		/// </summary>
		/// <param name="reader">the reader</param>
		/// <param name="tagToWrite">the tag to write</param>
		/// <param name="writeLockTag">if a locked tag needs to be written</param>
		public unsafe void WriteTag(NfcDeviceUfr reader, TagUfr tagToWrite, bool writeLockTag, bool overrideTag) {
			// Writes every record of tagToWrite in turn: the plain write for records without a
			// placeholder token, the mirroring write otherwise. When writeLockTag is set, the tag
			// is locked afterwards. The first failed write throws NfcWritingException, leaving
			// earlier records written and the lock not applied.
			Log.Debug("Write tag on card");
			DL_STATUS status = DL_STATUS.UNKNOWN_ERROR;

			// Without overrideTag, the records already on the card are read before FormattingTag
			// is called and placed in front of the new ones, so they are written back together.
			// tagToWrite.NdefRecords is replaced by this combined list.
			if (!overrideTag) {
				List<NdefRecord> bufferList = GetRecords(reader);
				foreach (NdefRecord ritem in tagToWrite.NdefRecords) {
					bufferList.Add(ritem);
				}
				tagToWrite.NdefRecords = bufferList;
			}

			FormattingTag(reader);

			var itemIndex = 0;
			foreach (NdefRecord item in tagToWrite.NdefRecords) {
				itemIndex++;
				Log.Info("Writing record {0}/{1}", itemIndex, tagToWrite.NdefRecords.Count);
				NdefRecord rec = item;

				// When a token is found, ParsePayload returns a new record with the placeholder in
				// place, and the original item stays as it was.
				MIRRORING_VARIANT mirrorResult = CheckMirroring(item);
				if (mirrorResult != MIRRORING_VARIANT.NO_MIRRORING) {
					rec = ParsePayload(item, mirrorResult);
				}

				byte message_begin;
				byte tnf = (byte)rec.TypeNameFormat;
				var type = rec.Type;
				byte type_length = (byte)type.Length;
				// A missing Id becomes a 256-byte array; when no mirroring happened, that array is
				// stored on the caller's own record. Its length cast to byte wraps 256 to 0, so
				// id_length is 0. Records from GetRecords carry 256-byte Ids and get the same 0.
				if (rec.Id == null)
					rec.Id = new byte[256];
				var id = rec.Id;
				byte id_length = (byte)id.Length;
				var payload = rec.Payload;
				var payload_length = (uint)payload.Length;

				if (mirrorResult == MIRRORING_VARIANT.NO_MIRRORING) {        //if no mirroring is needed use SDK default method

					// tnf and the lengths are passed as out parameters, so the call assigns them.
					status = uFCoder.write_ndef_record(reader.Handle, 1, out tnf, type, out type_length, id, out id_length, payload, out payload_length, out message_begin);

				} else {
					//do not use SDK default method so we can specify the payload start position
					int mirror_uid = 0;
					// If no placeholder position is found, both mirror flags stay 0 and the start
					// position stays 0.
					int mirror_cnt = 0;
					uint payloadStartPos = 0;

					// The start position is the GetMirrorPos offset plus MirroringCorrectValue, so
					// a URI placeholder at offset 12 passes 13. The flags follow the variant: UID
					// sets mirror_uid, CNT sets mirror_cnt, and UIDxCNT sets both.
					int dynamicMirrorPos = GetMirrorPos(rec);
					if (dynamicMirrorPos != -1) {
						payloadStartPos = (uint)dynamicMirrorPos;        //get position after the uri
						payloadStartPos += MirroringCorrectValue;        //look for one more byte, i honestly dont know why but yeah -> works
						switch (mirrorResult) {
							case MIRRORING_VARIANT.UID:
								mirror_uid = 1;
								break;
							case MIRRORING_VARIANT.CNT:
								mirror_cnt = 1;
								break;
							case MIRRORING_VARIANT.UIDxCNT:
								mirror_uid = 1;
								mirror_cnt = 1;
								break;
						}
					}

					fixed (byte* pType = type)
					fixed (byte* pId = id)
					fixed (byte* pPayload = payload)
						status = uFCoder.write_ndef_record_mirroring(reader.Handle, 1, &tnf, pType, &type_length, pId, &id_length, pPayload, &payload_length, &message_begin, mirror_uid, mirror_cnt, payloadStartPos);

				}

				// status holds the result of whichever write call ran for this record.
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException("Error while writing tag: " + status.ToString());
				} else {
					Log.Info("Writing successfull");
				}
			}

			// Locking happens once, after all records were written successfully.
			if (writeLockTag) {
				LockNTag(reader, tagToWrite);
			}
		}

		#endregion

        #region DNA

        /// <summary>
        /// Changes key keyNo after authenticating with authKey, passing the old key value. If any
        /// of the three arrays is not 16 bytes, the method reports it on the console and in the log
        /// and returns without changing anything or throwing.
        /// </summary>
        internal void ChangeKey(NfcDeviceUfr reader, byte keyNo, byte[] authKey, byte[] newKey, byte[] oldKey) {
			if (authKey.Length != 16) {
				Console.WriteLine("Authentification key must be 16 bytes long");
				Log.Error("Authentification key must be 16 bytes long");
				return;
			}
			if (newKey.Length != 16) {
				Console.WriteLine("New key must be 16 bytes long");
				Log.Error("New key must be 16 bytes long");
				return;
			}
			if (oldKey.Length != 16) {
				Console.WriteLine("Old key must be 16 bytes long");
				Log.Error("Old key must be 16 bytes long");
				return;
			}

			DL_STATUS status = uFCoder.nt4h_change_key_pk(reader.Handle, authKey, keyNo, newKey, oldKey);
			// A failed status raises NfcWritingException only for key numbers 0, 2 and 3, each
			// with its own message; for any other key number the method returns normally.
			if (status != DL_STATUS.UFR_OK && keyNo == 0) {
				throw new NfcWritingException("Exception while changing master key");
			}
			if (status != DL_STATUS.UFR_OK && keyNo == 2) {
				throw new NfcWritingException("Exception while changing sdmMeta key");
			}
			if (status != DL_STATUS.UFR_OK && keyNo == 3) {
				throw new NfcWritingException("Exception while changing sdmFile key");
			}
        }

		/// <summary>
		/// Write Method for NTag DNA
		/// </summary>
		/// <param name="reader">the reader</param>
		/// <param name="tagToWrite">the tag to write</param>
		/// <param name="currentMaster">the master key</param>
		public void WriteDnaTag(NfcDeviceUfr reader, TagUfr tagToWrite, String currentMaster, String newMaster, String sdmMeta, String sdmFile) {
			// For each record, builds an NDEF file in linArray: a 7-byte header, the URL, then
			// "&m=" with 32 placeholder characters and "&s=" with 16. It records the offsets of
			// these placeholders in the SDM settings and writes the file with LinearWrite_PK.
			// After the loop it changes the SDM meta and file keys, optionally the master key, and
			// sends the SDM settings again with a different write key number. Failed reader calls
			// throw NfcWritingException, and changes already sent stay on the tag.
			DL_STATUS status;

			// sdm file settings
			byte fileNo = 0;
			byte keyNo = 0;
			byte newCommunicationMode = 0;
			byte readKeyNo = 0;
			byte writeKeyNo = 0;
			byte readWriteKeyNo = 0;
			byte changeKeyNo = 0;
			byte uidEnable = 0;
			byte readCtrEnable = 0;
			byte readCtrLimitEnable = 0;
			byte encFileDataEnable = 0;
			byte metaDataKeyNo = 0;
			byte fileDataReadKeyNo = 0;
			byte readCtrKeyNo = 0;
			uint uidOffset = 0;
			uint readCtrOffset = 0;
			uint piccDataOffset = 0;
			uint encLength = 0;
			uint macOffset = 0;
			uint readCtrLimit = 0;
			uint macInputOffset = 0;
			uint encOffset = 0;

			byte[] linArray = new byte[256];

			// These assignments fix the SDM layout for every tag written here: file 2, key 2 for
			// writing and metadata, key 3 for file-data reading, UID and read-counter mirroring
			// on, and encrypted file data off.
			fileNo = 2;
			newCommunicationMode = 0;
			readKeyNo = 14;
			writeKeyNo = 2;
			readWriteKeyNo = 2;
			metaDataKeyNo = 2;
			uidEnable = 1;
			readCtrEnable = 1;
			encFileDataEnable = 0;
			fileDataReadKeyNo = 3;
			readCtrLimitEnable = 0;
			readCtrLimit = 4;

			// Null keys are replaced before parsing: the current master by DefaultMasterKey, the
			// other three by empty strings, which KeysFromStringToByteArray turns into empty
			// arrays.
			if (currentMaster == null) {
				currentMaster = DefaultMasterKey;
				Log.Info("Current Master Key is set to default, bc the input was null");
			}

			if (newMaster == null) {
				newMaster = "";
				Log.Info("New Master Key is null");
			}

			if (sdmMeta == null) {
				sdmMeta = "";
				Log.Info("SDM Meta Key is null");
			}

			if (sdmFile == null) {
				sdmFile = "";
				Log.Info("SDM File Key is null");
			}

			// Each key string must be even-length hex. ChangeKey later requires 16 bytes, that is
			// 32 hex characters.
			byte[] currentMasterKey = KeysFromStringToByteArray(currentMaster);		//aktueller masterKey als 16 byte array
			byte[] newMasterKey = KeysFromStringToByteArray(newMaster);				//neuer masterKey als 16 byte array
			byte[] sdmMetaKey = KeysFromStringToByteArray(sdmMeta);					//sdmMeta key
			byte[] sdmFileKey = KeysFromStringToByteArray(sdmFile);					//sdmFile key

			// linArray is reused across records, and every record is written from offset 0 of the
			// same file, so the message left on the tag comes from the last record.
			foreach (NdefRecord record in tagToWrite.NdefRecords) {
				Log.Debug("Check all records");
				string plaintext = GetPlaintextOfTypes(record);
				// An empty plain text, which GetPlaintextOfTypes returns for unsupported records,
				// stops the whole write with NfcReadingException.
				if (plaintext == "") {
					throw new NfcReadingException("Error while reading plaintext from record");
				}
				

				// Byte 1 receives the message length and byte 4 the record payload length, both
				// filled in after the URL is placed. Byte 6 is the URI identifier code, 0 here.
				byte[] header = new byte[] { 0x00, 0x00, 0xD1, 0x01, 0x00, 0x55, 0x00 };

				if (plaintext.StartsWith("https://", System.StringComparison.Ordinal)) {
					Array.Copy(new byte[] { 0x00, 0x00, 209, 1, 0, 85, 04 }, header, 7);
					plaintext = plaintext.Remove(0, 8);
				}

				byte[] mirrorURL = Encoding.UTF8.GetBytes(plaintext);
				int bufferLength = mirrorURL.Length;
				// The URL text starts at offset 7, right after the header, and an '&' follows it.
				Array.Copy(mirrorURL, 0, linArray, 7, mirrorURL.Length);
				linArray[bufferLength + 7] = 38; //38 = Zeichen "&"

				bufferLength++;

				// After "m=" come 32 '0' characters, and piccDataOffset is the absolute offset of
				// the first of them. For example, a 5-byte URL puts '&' at 12, "m=" at 13 and 14
				// and the placeholder at 15 to 46, so piccDataOffset is 15 and bufferLength
				// becomes 40.
				linArray[bufferLength + 7] = 0x6D;   //m
				linArray[bufferLength + 7 + 1] = 0x3D;   //=
				Array.Copy(Enumerable.Repeat((byte)0x30, 32).ToArray(), 0, linArray, bufferLength + 7 + 2, 32); //fill piccBuffer with "zeros"
				piccDataOffset = (uint)(bufferLength + 7 + 2);    //set PICCDataOffset 
				bufferLength += 34;

				if (fileDataReadKeyNo != 14) {

					byte numCharsForUid = 16;

					if (encFileDataEnable == 1) {
						byte numCharsUidAndCounter = 0;
						byte numCharsUid = 0;
						byte[] tmpBuffer = System.Text.Encoding.ASCII.GetBytes("123456789");  //placeholder data

						numCharsUid = (byte)(tmpBuffer.Length);

						linArray[bufferLength + 7] = 0x66;   //f
						linArray[bufferLength + 7 + 1] = 0x3D;   //=

						numCharsUidAndCounter = numCharsUid;
						byte mod = (byte)(numCharsUid % 16);        //check if the count of chars is multiple of 16
						if (mod != 0) {
							numCharsUidAndCounter += (byte)(16 - mod);   //ergänze auf volle 16
						}
						numCharsUidAndCounter *= 2; //mal 2, da hex-Zahlen
						Array.Copy(Enumerable.Repeat((byte)0x00, numCharsUidAndCounter).ToArray(), 0, linArray, bufferLength + 7 + 2, numCharsUidAndCounter);


						Array.Copy(tmpBuffer, 0, linArray, bufferLength + 7 + 2, numCharsUid);

						encOffset = (uint)(bufferLength + 7 + 2);
						macInputOffset = encOffset - numCharsForUid;
						encLength = numCharsUidAndCounter;

						bufferLength = bufferLength + numCharsUidAndCounter + 2;
					}

					// The "&s=" marker and 16 '0' characters follow. In the example above they
					// occupy 47 to 49 and 50 to 65, macOffset is 50, macInputOffset is 50 - 16 =
					// 34, and bufferLength becomes 59.
					linArray[bufferLength + 7] = 0x26; //&
					linArray[bufferLength + 7 + 1] = 0x73; //s
					linArray[bufferLength + 7 + 2] = 0x3D; //=
					Array.Copy(Enumerable.Repeat((byte)0x30, 16).ToArray(), 0, linArray, bufferLength + 7 + 3, 16); //fill buffer with 16 zeros

					if (encFileDataEnable == 0) {
						// macInputOffset sits numCharsForUid (16) characters before the MAC
						// placeholder.
						macInputOffset = (uint)(bufferLength + 7 + 3 - numCharsForUid);
					}

					macOffset = (uint)(bufferLength + 7 + 3);
					bufferLength = bufferLength + 19;
				}

				//3. Länge "Payload length" auslesen und in Linear-Array-Mirroring-header kopieren | Länge = dec_anzahl-chars-hex-payload + headerlänge count
				header[1] = (byte)(bufferLength + 5);
				// bufferLength counts the bytes after the header. With 59 of them, byte 1 becomes
				// 64, the bytes from offset 2 to the end, and byte 4 becomes 60, the URL data plus
				// the identifier-code byte.
				header[4] = (byte)(bufferLength + 1);
				// Copies the finished header over the first 7 bytes. The total then becomes 66,
				// and LinearWrite_PK below is asked for 67 bytes.
				Array.Copy(header, linArray, 7);
				bufferLength += 7;

				Log.Debug("Try to change sdm settings");
				//Step 6: change the settings of SDM stuff like address piccDataOffset,sdmUidOffset, sdm filter,msg Data Length and so on	
				status = uFCoder.nt4h_change_sdm_file_settings_pk(reader.Handle, currentMasterKey, fileNo, keyNo, 0x3, newCommunicationMode, readKeyNo, writeKeyNo, readWriteKeyNo, changeKeyNo, uidEnable, readCtrEnable, readCtrLimitEnable, encFileDataEnable, metaDataKeyNo, fileDataReadKeyNo, readCtrKeyNo, uidOffset, readCtrOffset, piccDataOffset, macInputOffset, encOffset, encLength, macOffset, readCtrLimit);

				// The settings are changed with the current master key before the file is written,
				// so a failure here throws before anything is written for this record.
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException("Error while changing sdm file settings " + status.ToString());
				}

				Log.Debug("Try to set global parameters");

				// Passes the same file number, write key number and communication mode that the
				// settings above use.
				status = uFCoder.nt4h_set_global_parameters(reader.Handle, fileNo, writeKeyNo, newCommunicationMode);

				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException("Set global parameters failed: " + status.ToString());
				}

				UInt16 numOfBytes = 0;

				Log.Debug("Try to write url on dna tag");

				// Writes from offset 0 with auth mode 0x80 and the current master key; numOfBytes
				// receives the count from the call.
				status = uFCoder.LinearWrite_PK(reader.Handle, linArray, 0, (ushort)(bufferLength + 1), ref numOfBytes, 0x80, currentMasterKey);
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException("Error while writing secure dynamic message " + status.ToString());
				} else {
					Log.Debug("Secure dynamic message write successful");
				}
			}

			// keyZero, 16 zero bytes, is passed as the old value of keys 2 and 3.
			byte[] keyZero = new byte[16];      //wird benötigt, um die änderung rueckgängig zu machen

			Log.Debug("Try to change sdmMetaKey");

			// A key string that did not give 16 bytes, including a null one turned into empty,
			// makes ChangeKey return after logging, and the "successful" log line still follows.
			ChangeKey(reader, metaDataKeyNo, currentMasterKey, sdmMetaKey, keyZero);
			Log.Debug("Change sdmMetaKey successful");
			Log.Debug("Try to change sdmFileKey");
			ChangeKey(reader, fileDataReadKeyNo, currentMasterKey, sdmFileKey, keyZero);
			Log.Debug("Change sdmFileKey successful");

			// An empty newMaster skips the master key change, and the final settings are then sent
			// with the current master key instead of a new one.
			if (newMasterKey != null && newMasterKey.Length > 0) {        //write lock function
				Log.Debug("Try to change masterKey");

				byte masterKeyNo = 0;
				// The master key is changed with the current key as both authentication key and
				// old key. From here on the tag's key 0 is newMasterKey, which is why the settings
				// call below authenticates with it.
				ChangeKey(reader, masterKeyNo, currentMasterKey, newMasterKey, currentMasterKey);
				Log.Debug("Change masterKey successful");

				// Both branches resend the full SDM settings with writeKeyNo changed to 15
				// (0b1111); every other value stays as used for the write.
				writeKeyNo = 0b1111;

				status = uFCoder.nt4h_change_sdm_file_settings_pk(reader.Handle, newMasterKey, fileNo, keyNo, 0x3, newCommunicationMode, readKeyNo, writeKeyNo, readWriteKeyNo, changeKeyNo, uidEnable, readCtrEnable, readCtrLimitEnable, encFileDataEnable, metaDataKeyNo, fileDataReadKeyNo, readCtrKeyNo, uidOffset, readCtrOffset, piccDataOffset, macInputOffset, encOffset, encLength, macOffset, readCtrLimit);

			} else {

				writeKeyNo = 0b1111;

				status = uFCoder.nt4h_change_sdm_file_settings_pk(reader.Handle, currentMasterKey, fileNo, keyNo, 0x3, newCommunicationMode, readKeyNo, writeKeyNo, readWriteKeyNo, changeKeyNo, uidEnable, readCtrEnable, readCtrLimitEnable, encFileDataEnable, metaDataKeyNo, fileDataReadKeyNo, readCtrKeyNo, uidOffset, readCtrOffset, piccDataOffset, macInputOffset, encOffset, encLength, macOffset, readCtrLimit);

			}

			// Only the final settings call is checked here; earlier steps already threw on their
			// own failures.
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException("Error while changing sdm file settings for write lock" + status.ToString());
			}
		}

		#endregion

		#region Emulation

		/// <summary>
		/// Write Emulation with TagToWrite
		/// </summary>
		/// <param name="device">the device to write it with</param>
		/// <param name="tagToWrite">the tag 2 write</param>
		public void TagEmulator(NfcDevice device, TagUfr tagToWrite) {
			// Loads each record into the reader's emulation RAM and starts emulation right after
			// it, so with several records the write-and-start pair runs once per record. Any
			// failed call throws NfcWritingException.
			DL_STATUS status = DL_STATUS.UNKNOWN_ERROR;

			foreach (NdefRecord item in tagToWrite.NdefRecords) {

				byte tnf = (byte)(item.TypeNameFormat);
				var type = item.Type;
				byte type_length = (byte)type.Length;
				// The same Id rule as in WriteTag applies: a missing Id becomes a 256-byte array
				// stored on the caller's record, and its length cast to byte is 0.
				if (item.Id == null)
					item.Id = new byte[256];
				var id = item.Id;
				byte id_length = (byte)id.Length;
				var payload = item.Payload;
				var payload_length = (uint)payload.Length;
				Log.Debug("Try to write emulation on ndef ram");
				status = uFCoder.WriteEmulationNdefRam(tnf, type, type_length, id, id_length, payload, payload_length);
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException("Error while writing emulation on ndef ram: " + status.ToString());
				}

				Log.Debug("Try to start emulation");
				status = uFCoder.TagEmulationStartRam();
				if (status != DL_STATUS.UFR_OK) {
					throw new NfcWritingException("Error while starting emulation " + status.ToString());
				} else {
					Log.Info("Emulation starting successfull");
				}
			}
		}

		/// <summary>
		/// Stop Tag Emulation beeing started
		/// </summary>
		public void StopTagEmulator() {
			// Stops the emulation that TagEmulator started, throwing NfcWritingException when the
			// reader reports a failure.
			DL_STATUS status = DL_STATUS.UNKNOWN_ERROR;
			Log.Debug("Try to stop emulation");
			status = uFCoder.TagEmulationStopRam();
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException("Error while stopping emulation " + status.ToString());
			}
		}
		#endregion

		#region WLAN

		/// <summary>
		/// Write the Wi-Fi Easy Connect (DPP) URI of the tag's first record as the card's NDEF file
		/// </summary>
		/// <param name="reader">the reader</param>
		/// <param name="tagToWrite">the tag to write</param>
		public void WriteWiFiTag(NfcDeviceUfr reader, TagUfr tagToWrite){
			// Builds a single well-known URI record with identifier code 0, so the first record's
			// full plain text is stored, and writes it from offset 0. The payload length byte
			// starts as 0x7A but is overwritten below from the real length.
			byte[] linArray = new byte[256];
			Array.Copy(new byte[] { 0x00, 0x00, 0xD1, 0x01, 0x7A, 0x55, 0x00 }, linArray, 7);
			byte[] dppUri = Encoding.UTF8.GetBytes(GetPlaintextOfTypes(tagToWrite.NdefRecords[0]));
			Array.Copy(dppUri, 0, linArray, 7, dppUri.Length);
			// The same length bytes as in WriteDnaTag: the message and the record payload length.
			linArray[1] = (byte)(dppUri.Length + 5);
			linArray[4] = (byte)(dppUri.Length + 1);

			UInt16 numOfBytes = 0;
			// Writes the header plus the text: for a 50-byte URI, byte 1 is 55, byte 4 is 51 and
			// 57 bytes are written. Authentication uses DefaultMasterKey parsed to 16 bytes and
			// mode 0x80, as in WriteDnaTag.
			DL_STATUS status = uFCoder.LinearWrite_PK(reader.Handle, linArray, 0, (ushort)(dppUri.Length + 7), ref numOfBytes, 0x80, KeysFromStringToByteArray(DefaultMasterKey));
			if (status != DL_STATUS.UFR_OK) {
				throw new NfcWritingException("Error while writing WiFi tag " + status.ToString());
			}
		}

		#endregion

		/// <summary>
		/// Open Reader
		/// </summary>
		public unsafe void OpenReader(List<NfcDevice> devices = null) {
			// With no list, opens one reader through ReaderOpen. Otherwise it opens each device by
			// its Index, sets Opened only on success, and skips failures silently.
			if (devices == null) {
				uFCoder.ReaderOpen();
				return;
			}

            nuint handle;
			// Cast throws InvalidCastException when the loop reaches a device that is not an
			// NfcDeviceUfr.
			foreach (NfcDeviceUfr device in devices.Cast<NfcDeviceUfr>())
			{
				if(uFCoder.ReaderList_OpenByIndex (device.Index, &handle) == DL_STATUS.UFR_OK)
				{
					device.Opened = true;
				}
			}
		}

		/// <summary>
		/// Close Reader
		/// </summary>
		public void CloseReader(List<NfcDevice> devices = null) {
			// Mirrors OpenReader: with no list it closes the reader opened by ReaderOpen; with a
			// list it closes each device by its Handle.
			if (devices == null) {
				uFCoder.ReaderClose();
				return;
			}

			foreach (NfcDeviceUfr device in devices.Cast<NfcDeviceUfr>()) {
				uFCoder.ReaderClose(device.Handle);
			}
		}
	}
}

/*
 * Runs the client side of a phonebook pull over OBEX on a Bluetooth link. SetParameters checks and
 * keeps the target, address and service. SetupConnection opens the link and sends CONNECT,
 * retrying once with an authentication response when challenged. PullPhoneBook sends GET packets
 * and feeds each body to a CPbapDataParser, and Disconnect sends DISCONNECT and closes the link.
 * The calls depend on that order, since each uses fields set by the one before: mAddress,
 * mService, mTarget, mLink and mConnectionId. With emulation on, SetParameters, SetupConnection
 * and PullPhoneBook report success at once without touching a device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Phone.InteropServices;

namespace PBAP
{
    /// <summary>
    /// The phonebook client (PBAP PCE): an OBEX session with the old phone over an RFCOMM link. In emulation
    /// every step succeeds without a device.
    /// </summary>
    public class ClientApi
    {
        private const byte kObexConnect = 0x80, kObexDisconnect = 0x81, kObexGetFinal = 0x83, kObexAbort = 0xFF;
        private const byte kObexContinue = 0x90, kObexSuccess = 0xA0, kObexUnauthorized = 0xC1, kObexNotFound = 0xC4;
        /// <summary>
        /// Request reads the top two bits of a header id to find its layout: 0x01 (00) and 0x42,
        /// 0x46, 0x48, 0x49, 0x4C, 0x4D, 0x4E (01) carry a 2-byte length, and 0xCB (11) carries a
        /// 4-byte value.
        /// </summary>
        private const byte kHeaderName = 0x01, kHeaderType = 0x42, kHeaderTarget = 0x46, kHeaderBody = 0x48, kHeaderEndOfBody = 0x49;
        private const byte kHeaderAppParameters = 0x4C, kHeaderAuthChallenge = 0x4D, kHeaderAuthResponse = 0x4E, kHeaderConnectionId = 0xCB;
        private const byte kParamMaxListCount = 0x04, kParamListStartOffset = 0x05, kParamFilter = 0x06, kParamPhonebookSize = 0x08;
        /// <summary>
        /// CONNECT fields: OBEX version 1.0, flags 0, and a maximum packet length of 0xFFFF.
        /// </summary>
        private static readonly byte[] kConnectFields = { 0x10, 0x00, 0xFF, 0xFF };

        private readonly bool mEmulation;
        private string mAddress;
        private byte[] mTarget;
        private Guid mService;
        private Stream mLink;
        /// <summary>
        /// Empty until a connection succeeds, and then the whole Connection Id header (id byte plus
        /// four value bytes), so it can be put in front of any request as it is.
        /// </summary>
        private byte[] mConnectionId = new byte[0];

        public ClientApi(bool emulation)
        {
            mEmulation = emulation;
        }

        /// <summary>The passcode answered to the old phone's authentication challenge, if any.</summary>
        public string ObexPasscode { get; set; }

        public event CountFound mPbapVcardCountFound;

        public bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Keeps the OBEX target, the old phone's Bluetooth address (six hex pairs) and its service class.
        /// </summary>
        public int SetParameters(string target, string btAddress, string service)
        {
            Guid targetUuid;
            if (mEmulation)
            {
                return (int)RetVal.kRETURN_SUCCESS;
            }
            // The address must be six hex pairs joined by ':' or '-', for example
            // "00:11:22:33:44:0A". A null address is checked as an empty string and so fails.
            if (!Guid.TryParse(target, out targetUuid) || !Guid.TryParse(service, out mService)
                || !Regex.IsMatch(btAddress ?? "", "^[0-9A-Fa-f]{2}([:-][0-9A-Fa-f]{2}){5}$"))
            {
                return (int)RetVal.kPBAP_E_INVALID_PARAMETER;
            }
            // The big-endian byte order puts the UUID bytes in the order the string reads, which
            // is the order the Target header needs.
            mTarget = targetUuid.ToByteArray(true);
            mAddress = btAddress;
            return (int)RetVal.kRETURN_SUCCESS;
        }

        /// <summary>
        /// Opens the link and connects to the phonebook service, answering a challenge with ObexPasscode.
        /// </summary>
        public bool SetupConnection(out ErrorStatus status, BackgroundWorker worker)
        {
            status = ErrorStatus.SUCCESS;
            if (mEmulation)
            {
                return true;
            }
            status = ErrorStatus.FAIL;
            // A null link ends the call with FAIL and nothing to close.
            mLink = Devices.Bluetooth.Connect(mAddress, mService);
            if (mLink == null)
            {
                return false;
            }
            try
            {
                // The payload is the fixed connect fields followed by the Target header.
                byte[] connect = kConnectFields.Concat(Header(kHeaderTarget, mTarget)).ToArray();
                Dictionary<byte, byte[]> headers;
                byte[] challenge;
                byte code = Request(kObexConnect, connect, out headers);
                // The retry happens only with a non-empty passcode, no pending cancel and a
                // challenge header present. Otherwise the unauthorized answer falls through to
                // PASSCODE_REQUIRED.
                if (code == kObexUnauthorized && !string.IsNullOrEmpty(ObexPasscode) && !worker.CancellationPending
                    && headers.TryGetValue(kHeaderAuthChallenge, out challenge))
                {
                    // The response digest is MD5 over the challenge nonce (tag 0x00), then ":",
                    // then the passcode in UTF-8. It is sent as tag 0x00, length 16 and the
                    // digest, appended to the original payload so the retry still carries the
                    // Target.
                    byte[] nonce = Parameter(challenge, 0x00) ?? new byte[0];
                    byte[] digest = MD5.HashData(nonce.Concat(Encoding.UTF8.GetBytes(":" + ObexPasscode)).ToArray());
                    connect = connect.Concat(Header(kHeaderAuthResponse, new byte[] { 0x00, 16 }.Concat(digest).ToArray())).ToArray();
                    code = Request(kObexConnect, connect, out headers);
                }
                if (code == kObexSuccess && headers.TryGetValue(kHeaderConnectionId, out mConnectionId))
                {
                    // Puts the id byte back in front of the 4-byte value, for example 00 00 00 01
                    // becomes CB 00 00 00 01.
                    mConnectionId = new[] { kHeaderConnectionId }.Concat(mConnectionId).ToArray();
                    status = ErrorStatus.SUCCESS;
                    return true;
                }
                // Any other answer, or an IOException, leaves FAIL. Every failed path closes the
                // link.
                if (code == kObexUnauthorized)
                {
                    status = ErrorStatus.PASSCODE_REQUIRED;
                }
            }
            catch (IOException)
            {
            }
            Close();
            return false;
        }

        /// <summary>
        /// GET of the phonebook: the count alone is raised through mPbapVcardCountFound; a list goes to the parser
        /// packet by packet. A cancel between packets aborts the GET.
        /// </summary>
        public ErrorStatus PullPhoneBook(PBAP_PULLPHONEBOOKCFG config, CPbapDataParser parser, BackgroundWorker worker)
        {
            if (mEmulation)
            {
                return ErrorStatus.SUCCESS;
            }
            bool countOnly = (config.flags & (uint)DataFlags.kDATA_SPECIFY_ONLY_COUNT) != 0;
            // Each parameter is a tag, a length and a big-endian value. For example max 500 gives
            // 04 02 01 F4, offset 0 gives 05 02 00 00, and the filter takes 06 08 plus eight
            // bytes.
            byte[] parameters = new byte[] { kParamMaxListCount, 2 }.Concat(BigEndian(config.max, 2))
                .Concat(new byte[] { kParamListStartOffset, 2 }).Concat(BigEndian(config.offset, 2))
                .Concat(new byte[] { kParamFilter, 8 }).Concat(BigEndian(config.filter, 8)).ToArray();
            // The Name is UTF-16 big-endian and the Type is ASCII, each ending in a null
            // character.
            byte[] request = mConnectionId
                .Concat(Header(kHeaderName, Encoding.BigEndianUnicode.GetBytes(config.storeVal + "\0")))
                .Concat(Header(kHeaderType, Encoding.ASCII.GetBytes("x-bt/phonebook\0")))
                .Concat(Header(kHeaderAppParameters, parameters)).ToArray();
            try
            {
                while (true)
                {
                    Dictionary<byte, byte[]> headers;
                    byte code = Request(kObexGetFinal, request, out headers);
                    // Only the first GET carries Name, Type and parameters; each later one carries
                    // just the connection id.
                    request = mConnectionId;
                    if (code == kObexNotFound)
                    {
                        return ErrorStatus.NO_CONTACTS;
                    }
                    if (code != kObexContinue && code != kObexSuccess)
                    {
                        return ErrorStatus.FAIL;
                    }
                    byte[] body;
                    // Body is looked for first. Since the dictionary keeps one value per id, a
                    // packet holding a header id twice passes only the last value on.
                    if (headers.TryGetValue(kHeaderBody, out body) || headers.TryGetValue(kHeaderEndOfBody, out body))
                    {
                        parser.ParseData(body);
                    }
                    if (code == kObexSuccess)
                    {
                        // A count-only pull must end with a PhonebookSize parameter in the final
                        // answer, or it fails.
                        return countOnly ? ReportCount(headers) : ErrorStatus.SUCCESS;
                    }
                    // Cancel is checked only after a Continue answer. The ABORT answer is ignored,
                    // and the link stays open for Disconnect.
                    if (worker.CancellationPending)
                    {
                        Request(kObexAbort, mConnectionId, out headers);
                        return ErrorStatus.CANCELLED;
                    }
                }
            }
            catch (IOException)
            {
                // An IOException gives FAIL but leaves the link open.
                return ErrorStatus.FAIL;
            }
        }

        public void Disconnect()
        {
            // Without a link there is nothing to disconnect. A failed DISCONNECT still closes the
            // link.
            if (mLink == null)
            {
                return;
            }
            try
            {
                Dictionary<byte, byte[]> headers;
                Request(kObexDisconnect, mConnectionId, out headers);
            }
            catch (IOException)
            {
            }
            Close();
        }

        private ErrorStatus ReportCount(Dictionary<byte, byte[]> headers)
        {
            byte[] parameters;
            byte[] size = headers.TryGetValue(kHeaderAppParameters, out parameters) ? Parameter(parameters, kParamPhonebookSize) : null;
            if (size == null || size.Length != 2)
            {
                return ErrorStatus.FAIL;
            }
            if (mPbapVcardCountFound != null)
            {
                // The size is two big-endian bytes, for example 01 2C gives 300.
                mPbapVcardCountFound(size[0] << 8 | size[1]);
            }
            return ErrorStatus.SUCCESS;
        }

        private void Close()
        {
            // mLink must not be null here. Every caller either checks it or has just opened it.
            mLink.Dispose();
            mLink = null;
        }

        /// <summary>Sends one OBEX packet and reads the answer: its response code and headers.</summary>
        private byte Request(byte opcode, byte[] payload, out Dictionary<byte, byte[]> headers)
        {
            // The length counts the 3-byte opcode and length prefix. A 10-byte payload gives 13,
            // sent as 00 0D, and only the low 16 bits are sent.
            int length = payload.Length + 3;
            mLink.Write(new[] { opcode, (byte)(length >> 8), (byte)length }.Concat(payload).ToArray());
            byte[] packet = new byte[3];
            // Reads the code and length first, grows the array to the full packet length (keeping
            // those three bytes), then reads the rest.
            mLink.ReadExactly(packet);
            Array.Resize(ref packet, packet[1] << 8 | packet[2]);
            mLink.ReadExactly(packet, 3, packet.Length - 3);
            headers = new Dictionary<byte, byte[]>();
            // The answer to CONNECT carries version, flags and packet size before its headers.
            for (int i = opcode == kObexConnect ? 7 : 3; i < packet.Length;)
            {
                byte id = packet[i];
                // For ids 00 and 01 the length field covers the whole header, so the value follows
                // a 3-byte prefix. For 10 the header is 2 bytes and for 11 it is 5 bytes, each
                // after a 1-byte id. For example CB 00 00 00 01 has size 5 and value 00 00 00 01,
                // and 48 00 08 plus five bytes has size 8 and a 5-byte value.
                int size = (id >> 6) == 2 ? 2 : (id >> 6) == 3 ? 5 : packet[i + 1] << 8 | packet[i + 2];
                int prefix = (id >> 6) < 2 ? 3 : 1;
                headers[id] = packet.Skip(i + prefix).Take(size - prefix).ToArray();
                i += size;
            }
            return packet[0];
        }

        /// <summary>A header with a 2-byte length: text, byte sequences and application parameters.</summary>
        private static byte[] Header(byte id, byte[] value)
        {
            // The length includes the id and the two length bytes, so a 16-byte value gives 19,
            // sent as 00 13.
            return new[] { id }.Concat(BigEndian((ulong)value.Length + 3, 2)).Concat(value).ToArray();
        }

        /// <summary>The value of a tag in tag-length-value parameters, or null.</summary>
        private static byte[] Parameter(byte[] parameters, byte tag)
        {
            // Walks tag, one-byte length, value entries. For example 08 02 01 2C gives tag 8 with
            // value 01 2C. The walk stops when fewer than two bytes remain, and a length past the
            // end yields only the bytes that exist.
            for (int i = 0; i + 1 < parameters.Length; i += 2 + parameters[i + 1])
            {
                if (parameters[i] == tag)
                {
                    return parameters.Skip(i + 2).Take(parameters[i + 1]).ToArray();
                }
            }
            return null;
        }

        private static byte[] BigEndian(ulong value, int bytes)
        {
            // Most significant byte first, keeping only the low `bytes` bytes: (500, 2) gives 01
            // F4.
            return Enumerable.Range(0, bytes).Select(i => (byte)(value >> (8 * (bytes - 1 - i)))).ToArray();
        }
    }
}

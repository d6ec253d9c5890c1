// Stand-in for the old phone: a Bluetooth device with a name, an address, a provider string, its vCards, and a
// phonebook server (PBAP PSE) that it serves for real over OBEX, reached through a loopback socket. It may
// challenge with a passcode, take time for each vCard, and drop the link after a number of vCards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class OldPhone : IDisposable
    {
        /// <summary>The PBAP server's service class, 0x112F.</summary>
        private static readonly Guid PhonebookServer = new Guid("0000112f-0000-1000-8000-00805f9b34fb");
        private static readonly byte[] PbapTarget = new Guid("796135f0-f0c5-11d8-0966-0800200c9a66").ToByteArray(true);
        private TcpListener listener;

        public OldPhone(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; set; }
        public string Provider { get; set; } = "";
        public bool OffersPbap { get; set; } = true;
        /// <summary>Its phonebook; null when it has none (a pull is answered Not Found).</summary>
        public List<string> VCards { get; set; }
        public string Passcode { get; set; }
        /// <summary>The number of vCards a link carries before the phone drops it; -1 for never.</summary>
        public int DropAfter { get; set; } = -1;
        public int MillisecondsPerVCard { get; set; }
        public List<int> PulledOffsets { get; } = new List<int>();

        /// <summary>The vCards of a .vcf file.</summary>
        public static List<string> ReadVcf(string path)
        {
            return File.ReadAllText(path).Split(new[] { "END:VCARD" }, StringSplitOptions.None)
                .Where(c => c.Contains("BEGIN:VCARD"))
                .Select(c => c.Substring(c.IndexOf("BEGIN:VCARD")) + "END:VCARD\r\n").ToList();
        }

        internal Stream Open(Guid service)
        {
            if (!OffersPbap || service != PhonebookServer) return null;
            lock (PulledOffsets)
            {
                if (listener == null)
                {
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                }
                var client = new TcpClient();
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                var server = new NetworkStream(listener.AcceptSocket(), true);
                new Thread(() => Serve(server)) { IsBackground = true }.Start();
                var link = client.GetStream();
                link.ReadTimeout = 30000;
                return link;
            }
        }

        public void Dispose()
        {
            lock (PulledOffsets)
            {
                listener?.Stop();
                listener = null;
            }
        }

        private void Serve(Stream link)
        {
            using (link)
            {
                try
                {
                    byte[] nonce = null;
                    Queue<string> pending = null;
                    int sent = 0;
                    while (true)
                    {
                        byte[] packet = ReadPacket(link);
                        byte opcode = packet[0];
                        var headers = ParseHeaders(packet, opcode == 0x80 ? 7 : 3);
                        if (opcode == 0x80)
                        {
                            byte[] connect = { 0x10, 0, 0xFF, 0xFF };
                            if (!headers.TryGetValue(0x46, out byte[] target) || !target.SequenceEqual(PbapTarget))
                            {
                                Send(link, 0xC0, connect);
                            }
                            else if (Passcode != null && !(nonce != null && headers.TryGetValue(0x4E, out byte[] response)
                                && Tag(response, 0)?.SequenceEqual(MD5.HashData(nonce.Concat(Encoding.UTF8.GetBytes(":" + Passcode)).ToArray())) == true))
                            {
                                nonce = RandomNumberGenerator.GetBytes(16);
                                Send(link, 0xC1, connect, Header(0x4D, new byte[] { 0, 16 }.Concat(nonce).ToArray()));
                            }
                            else
                            {
                                Send(link, 0xA0, connect, Header(0xCB, new byte[] { 0, 0, 0, 1 }), Header(0x4A, PbapTarget));
                            }
                        }
                        else if (opcode == 0x83)
                        {
                            if (pending == null && (pending = StartPull(link, headers)) == null) continue;
                            if (pending.Count == 0)
                            {
                                pending = null;
                                Send(link, 0xA0, Header(0x49, new byte[0]));
                                continue;
                            }
                            Thread.Sleep(MillisecondsPerVCard);
                            if (sent++ == DropAfter) return;
                            Send(link, 0x90, Header(0x48, Encoding.UTF8.GetBytes(pending.Dequeue())));
                        }
                        else
                        {
                            // ABORT ends the pull, DISCONNECT the session; anything else is not implemented.
                            pending = null;
                            // SETPATH, which a PBAP server accepts so that a client can browse its
                            // folders, is answered Not Implemented here, like any other opcode
                            // besides CONNECT, GET, ABORT and DISCONNECT.
                            Send(link, (byte)(opcode == 0xFF || opcode == 0x81 ? 0xA0 : 0xD1));
                            if (opcode == 0x81) return;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Answers a GET of the phonebook: its size when MaxListCount is 0, else the first part of the list.</summary>
        private Queue<string> StartPull(Stream link, Dictionary<byte, byte[]> headers)
        {
            string name = headers.TryGetValue(0x01, out byte[] n) ? Encoding.BigEndianUnicode.GetString(n).TrimEnd('\0') : "";
            string type = headers.TryGetValue(0x42, out byte[] t) ? Encoding.ASCII.GetString(t).TrimEnd('\0') : "";
            byte[] parameters = headers.TryGetValue(0x4C, out byte[] p) ? p : new byte[0];
            byte[] max = Tag(parameters, 0x04), offset = Tag(parameters, 0x05);
            int maxCount = max == null ? 0xFFFF : max[0] << 8 | max[1];
            int start = offset == null ? 0 : offset[0] << 8 | offset[1];
            // Only the main phonebook object is served; any other name or type, such as the call
            // histories or the SIM phonebook that a PBAP server also offers, is answered Not
            // Found.
            if (VCards == null || type != "x-bt/phonebook" || name != "telecom/pb.vcf")
            {
                Send(link, 0xC4);
                return null;
            }
            if (maxCount == 0)
            {
                Send(link, 0xA0, Header(0x4C, new byte[] { 0x08, 2, (byte)(VCards.Count >> 8), (byte)VCards.Count }));
                return null;
            }
            lock (PulledOffsets) PulledOffsets.Add(start);
            // The Format and Filter parameters are never read, so the stored vCards go out
            // unchanged, whereas a PBAP server sends them in the requested vCard version with only
            // the requested fields.
            return new Queue<string>(VCards.Skip(start).Take(maxCount));
        }

        private static byte[] ReadPacket(Stream link)
        {
            byte[] head = new byte[3];
            link.ReadExactly(head);
            byte[] packet = new byte[head[1] << 8 | head[2]];
            head.CopyTo(packet, 0);
            link.ReadExactly(packet, 3, packet.Length - 3);
            return packet;
        }

        private static Dictionary<byte, byte[]> ParseHeaders(byte[] packet, int start)
        {
            var headers = new Dictionary<byte, byte[]>();
            for (int i = start; i < packet.Length;)
            {
                byte id = packet[i];
                int kind = id >> 6;
                int length = kind == 2 ? 2 : kind == 3 ? 5 : packet[i + 1] << 8 | packet[i + 2];
                int prefix = kind < 2 ? 3 : 1;
                headers[id] = packet.Skip(i + prefix).Take(length - prefix).ToArray();
                i += length;
            }
            return headers;
        }

        private static byte[] Tag(byte[] parameters, byte tag)
        {
            for (int i = 0; i + 1 < parameters.Length; i += 2 + parameters[i + 1])
            {
                if (parameters[i] == tag) return parameters.Skip(i + 2).Take(parameters[i + 1]).ToArray();
            }
            return null;
        }

        private static byte[] Header(byte id, byte[] value)
        {
            if (id >> 6 >= 2) return new[] { id }.Concat(value).ToArray();
            return new[] { id, (byte)((value.Length + 3) >> 8), (byte)(value.Length + 3) }.Concat(value).ToArray();
        }

        private static void Send(Stream link, byte code, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(b => b).ToArray();
            link.Write(new[] { code, (byte)((body.Length + 3) >> 8), (byte)(body.Length + 3) }.Concat(body).ToArray());
        }
    }
}

// Stand-in for the line's PLC (a device, not on these machines): a UDP responder that keeps the DM
// words and answers the memory-area read (01 01) and write (01 02) frames for the DM area (0x82).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class Plc : IDisposable
    {
        private readonly ushort[] words = new ushort[65536];
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        /// <summary>Binds ip:port and answers frames on a thread of its own until disposed.</summary>
        public Plc(string ip, int port)
        {
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Get(int address)
        {
            lock (words) return words[address];
        }

        public void Set(int address, int value)
        {
            lock (words) words[address] = (ushort)value;
        }

        public void Dispose() => socket.Close();

        private void Serve()
        {
            byte[] request = new byte[2048];
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                try
                {
                    byte[] response = Answer(request, socket.ReceiveFrom(request, ref sender));
                    if (response != null) socket.SendTo(response, sender);
                }
                catch (Exception)
                {
                    return; // closed
                }
            }
        }

        /// <summary>The response to one frame, or null for a frame that is not a DM read or write.</summary>
        private byte[] Answer(byte[] request, int length)
        {
            if (length < 18 || request[10] != 0x01 || request[12] != 0x82) return null;
            bool read = request[11] == 0x01;
            if (!read && request[11] != 0x02) return null;
            int address = request[13] << 8 | request[14];
            int count = request[16] << 8 | request[17];
            if (!read && length < 18 + 2 * count) return null;
            byte[] response = new byte[14 + (read ? 2 * count : 0)];
            // ICF, RSV and GCT, then the destination and the source swapped, the same SID, MRC and SRC.
            response[0] = 0xC0;
            response[1] = request[1];
            response[2] = request[2];
            Array.Copy(request, 6, response, 3, 3);
            Array.Copy(request, 3, response, 6, 3);
            Array.Copy(request, 9, response, 9, 3);
            lock (words)
            {
                for (int i = 0; i < count; i++)
                {
                    ref ushort word = ref words[(address + i) & 0xFFFF];
                    if (read)
                    {
                        response[14 + 2 * i] = (byte)(word >> 8);
                        response[15 + 2 * i] = (byte)word;
                    }
                    else
                    {
                        word = (ushort)(request[18 + 2 * i] << 8 | request[19 + 2 * i]);
                    }
                }
            }
            return response;
        }
    }
}

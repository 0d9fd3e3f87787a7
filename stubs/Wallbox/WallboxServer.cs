// Stand-in for the wallbox (a device): a Modbus TCP server on 127.0.0.1 with one table of input
// registers and one of holding registers, serving one connection after another.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Wallbox
{
    public class WallboxServer : IDisposable
    {
        /// <summary>
        /// Current limit, phase mode and charging blocked; every other address is an input register.
        /// </summary>
        private static readonly int[] HoldingAddresses = { 299, 332, 337 };

        private readonly TcpListener listener;

        public WallboxServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public ushort[] InputRegisters { get; } = new ushort[65536];

        public ushort[] HoldingRegisters { get; } = new ushort[65536];

        /// <summary>
        /// Called with address and value for each register that a client writes.
        /// </summary>
        public Action<int, int> Written { get; set; }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Sets a starting value; one above 65535 puts its high word into the next register.
        /// </summary>
        public void Set(int address, long value)
        {
            ushort[] table = HoldingAddresses.Contains(address) ? HoldingRegisters : InputRegisters;
            table[address] = (ushort)value;
            if (value > 0xFFFF)
            {
                table[address + 1] = (ushort)(value >> 16);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                using (client)
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception)
                    {
                        // A broken or malformed exchange ends only this connection.
                    }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            byte[] header = new byte[7];
            while (stream.ReadAtLeast(header, header.Length, false) == header.Length)
            {
                byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                stream.ReadExactly(pdu);
                byte[] answer = Handle(pdu);
                header[4] = (byte)((answer.Length + 1) >> 8);
                header[5] = (byte)(answer.Length + 1);
                stream.Write(header, 0, header.Length);
                stream.Write(answer, 0, answer.Length);
            }
        }

        private byte[] Handle(byte[] pdu)
        {
            int function = pdu[0];
            if (function != 3 && function != 4 && function != 16)
            {
                // Illegal function.
                return new byte[] { (byte)(function | 0x80), 1 };
            }
            int start = (pdu[1] << 8) | pdu[2];
            int count = (pdu[3] << 8) | pdu[4];
            if (function == 16)
            {
                for (int i = 0; i < count; i++)
                {
                    HoldingRegisters[start + i] = (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                    Written?.Invoke(start + i, HoldingRegisters[start + i]);
                }
                return pdu.Take(5).ToArray();
            }
            ushort[] table = function == 3 ? HoldingRegisters : InputRegisters;
            byte[] answer = new byte[2 + 2 * count];
            answer[0] = (byte)function;
            answer[1] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                answer[2 + 2 * i] = (byte)(table[start + i] >> 8);
                answer[3 + 2 * i] = (byte)table[start + i];
            }
            return answer;
        }
    }
}

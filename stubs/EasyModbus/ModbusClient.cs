// Replacement for the EasyModbus library's ModbusClient: the calls Node.cs makes, over real Modbus TCP.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace EasyModbus
{
    public class ModbusClient
    {
        private TcpClient tcp;
        private NetworkStream stream;
        private ushort transaction;

        /// <summary>
        /// Milliseconds allowed for connecting and for each answer.
        /// </summary>
        public int ConnectionTimeout { get; set; } = 1000;

        public byte UnitIdentifier { get; set; } = 1;

        public bool Connected
        {
            get { return tcp != null && tcp.Connected; }
        }

        public void Connect(string ipAddress, int port)
        {
            tcp = new TcpClient { ReceiveTimeout = ConnectionTimeout, SendTimeout = ConnectionTimeout };
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(ConnectionTimeout))
                {
                    tcp.ConnectAsync(ipAddress, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw new TimeoutException("Zeitüberschreitung beim Verbinden mit " + ipAddress + ":" + port);
            }
            catch
            {
                Disconnect();
                throw;
            }
            stream = tcp.GetStream();
        }

        public void Disconnect()
        {
            stream?.Dispose();
            tcp?.Dispose();
            stream = null;
            tcp = null;
        }

        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            return ReadRegisters(3, startingAddress, quantity);
        }

        public int[] ReadInputRegisters(int startingAddress, int quantity)
        {
            return ReadRegisters(4, startingAddress, quantity);
        }

        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            byte[] data = new byte[5 + 2 * values.Length];
            PutU16(data, 0, startingAddress);
            PutU16(data, 2, values.Length);
            data[4] = (byte)(2 * values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                PutU16(data, 5 + 2 * i, values[i]);
            }
            if (Exchange(16, data).Length < 5)
            {
                throw new IOException("Modbus-Antwort zu kurz");
            }
        }

        private int[] ReadRegisters(byte function, int startingAddress, int quantity)
        {
            byte[] data = new byte[4];
            PutU16(data, 0, startingAddress);
            PutU16(data, 2, quantity);
            byte[] pdu = Exchange(function, data);
            if (pdu.Length < 2 + 2 * quantity || pdu[1] != 2 * quantity)
            {
                throw new IOException("Modbus-Antwort zu kurz");
            }
            int[] values = new int[quantity];
            for (int i = 0; i < quantity; i++)
            {
                // Each register comes out unsigned, from 0 to 65535. EasyModbus builds each value
                // with BitConverter.ToInt16, so there a register above 32767 comes out negative.
                values[i] = (pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i];
            }
            return values;
        }

        /// <summary>
        /// Sends one request with its MBAP header and returns the answer's PDU (function code first).
        /// </summary>
        private byte[] Exchange(byte function, byte[] data)
        {
            // Without a connection this stub throws InvalidOperationException, and a Modbus
            // exception answer below gives an IOException. EasyModbus throws its own types from
            // EasyModbus.Exceptions in both cases.
            if (!Connected)
            {
                throw new InvalidOperationException("Keine Modbus-Verbindung");
            }
            transaction++;
            byte[] request = new byte[8 + data.Length];
            PutU16(request, 0, transaction);
            PutU16(request, 4, 2 + data.Length);
            request[6] = UnitIdentifier;
            request[7] = function;
            Array.Copy(data, 0, request, 8, data.Length);
            stream.Write(request, 0, request.Length);

            byte[] header = new byte[7];
            stream.ReadExactly(header);
            int length = (header[4] << 8) | header[5];
            if (((header[0] << 8) | header[1]) != transaction || header[6] != UnitIdentifier || length < 3)
            {
                throw new IOException("Ungültige Modbus-Antwort");
            }
            byte[] pdu = new byte[length - 1];
            stream.ReadExactly(pdu);
            if (pdu[0] == (function | 0x80))
            {
                throw new IOException("Modbus-Ausnahme " + pdu[1] + " auf Funktion " + function);
            }
            if (pdu[0] != function)
            {
                throw new IOException("Ungültige Modbus-Antwort");
            }
            return pdu;
        }

        private static void PutU16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }
    }
}

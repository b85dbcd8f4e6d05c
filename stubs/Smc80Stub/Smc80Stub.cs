// Stand-in for the SMC80v2.2 stepping-motor controller, a device that is not rebuilt here.
// It answers Modbus RTU requests for one slave address from a table of holding registers, all 0 at first:
// 0x03 reads, 0x06 and 0x10 writes. Anything else (another slave address, another function, a bad CRC)
// gets no answer, as from an absent or deaf device. It moves no motor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Stand-in for the SMC80v2.2 controller on the device end of a virtual serial port pair.
    /// </summary>
    public class Smc80Stub : IDisposable
    {
        private const int FrameGap = 5;

        private readonly ushort[] _registers = new ushort[0x10000];
        private readonly byte _slaveAddress;
        private readonly VirtualPortPair _ports;
        private readonly Thread _thread;
        private volatile bool _running = true;

        /// <summary>
        /// Makes the port pair and starts answering requests for slaveAddress.
        /// </summary>
        public Smc80Stub(string portName, byte slaveAddress)
        {
            _slaveAddress = slaveAddress;
            _ports = new VirtualPortPair(portName);
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Gets the port that a caller connects to.
        /// </summary>
        public string PortName
        {
            get { return _ports.PortName; }
        }

        /// <summary>
        /// Stops answering and ends socat.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            _thread.Join();
            _ports.Dispose();
        }

        /// <summary>
        /// Serves until stopped. Arguments: the port's path (/tmp/smc80), the slave address (1).
        /// </summary>
        public static void Main(string[] args)
        {
            var portName = args.Length > 0 ? args[0] : "/tmp/smc80";
            var slaveAddress = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
            var stopped = new ManualResetEventSlim();
            Action<PosixSignalContext> stop = context =>
            {
                context.Cancel = true;
                stopped.Set();
            };

            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
            using (var stub = new Smc80Stub(portName, slaveAddress))
            {
                Console.WriteLine("SMC80v2.2 stand-in, slave address " + slaveAddress + ": connect to " + stub.PortName + ". Ctrl+C stops.");
                stopped.Wait();
            }
        }

        /// <summary>
        /// Reads bytes; a request ends when no byte comes for FrameGap milliseconds.
        /// </summary>
        private void Serve()
        {
            var request = new List<byte>();

            while (_running)
            {
                Thread.Sleep(FrameGap);
                var buffer = new byte[_ports.Device.BytesToRead];
                if (buffer.Length > 0)
                {
                    request.AddRange(buffer.Take(_ports.Device.Read(buffer, 0, buffer.Length)));
                }
                else if (request.Count > 0)
                {
                    Answer(request.ToArray());
                    request.Clear();
                }
            }
        }

        private void Answer(byte[] request)
        {
            if (request.Length < 8 || request[0] != _slaveAddress || !HasGoodCrc(request))
            {
                return;
            }

            var register = request[2] << 8 | request[3];
            var count = request[4] << 8 | request[5];
            byte[] answer;
            ushort[] values;
            switch (request[1])
            {
                case 0x03:
                    answer = new byte[5 + 2 * count];
                    answer[2] = (byte)(2 * count);
                    for (var i = 0; i < count; i++)
                    {
                        answer[3 + 2 * i] = (byte)(_registers[register + i] >> 8);
                        answer[4 + 2 * i] = (byte)_registers[register + i];
                    }
                    Array.Copy(request, answer, 2);
                    Send(answer);
                    return;
                case 0x06:
                    values = new[] { (ushort)count };
                    break;
                case 0x10:
                    if (request.Length != 9 + 2 * count)
                    {
                        return;
                    }
                    values = new ushort[count];
                    for (var i = 0; i < count; i++)
                    {
                        values[i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                    }
                    break;
                default:
                    return;
            }

            values.CopyTo(_registers, register);
            Console.WriteLine("Slave " + _slaveAddress + " register 0x" + register.ToString("X4") + " <- " + string.Join(" ", values));
            answer = new byte[8];
            Array.Copy(request, answer, 6);
            Send(answer);
        }

        private void Send(byte[] answer)
        {
            var crc = Crc16(answer, answer.Length - 2);
            answer[answer.Length - 2] = (byte)crc;
            answer[answer.Length - 1] = (byte)(crc >> 8);
            _ports.Device.Write(answer, 0, answer.Length);
        }

        private static bool HasGoodCrc(byte[] frame)
        {
            var crc = Crc16(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// CRC-16/MODBUS: initial value 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        private static ushort Crc16(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
    }
}

using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using SoltazoModbusController.Exceptions;

namespace SoltazoModbusController
{
    /// <summary>
    /// Modbus RTU master on a serial port.
    /// </summary>
    public class ModbusDriver
    {
        private readonly HoldingRegister _holdingRegister;
        private SerialPort _serialPort;
        private string _portName;
        private int _baudRate;
        private int _timeOut = 1000;
        private int _retries = 3;
        private int _waitToRetry = 100;

        /// <summary>
        /// Constructor with port name and baud rate.
        /// </summary>
        public ModbusDriver(string portName, int baudRate)
        {
            _portName = portName;
            _baudRate = baudRate;
            _holdingRegister = new HoldingRegister(this);
        }

        /// <summary>
        /// Serial port name, used by the next Connect.
        /// </summary>
        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        /// <summary>
        /// Baud rate, used by the next Connect.
        /// </summary>
        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        /// <summary>
        /// Time in milliseconds to wait for an answer or for a write to finish.
        /// </summary>
        public int TimeOut
        {
            get { return _timeOut; }
            set
            {
                _timeOut = value;
                if (IsConnected)
                {
                    _serialPort.ReadTimeout = value;
                    _serialPort.WriteTimeout = value;
                }
            }
        }

        /// <summary>
        /// How many more times a request is sent when no valid answer comes.
        /// </summary>
        public int Retries
        {
            get { return _retries; }
            set { _retries = value; }
        }

        /// <summary>
        /// Time in milliseconds to wait before a request is sent again.
        /// </summary>
        public int WaitToRetry
        {
            get { return _waitToRetry; }
            set { _waitToRetry = value; }
        }

        /// <summary>
        /// Gets is serial port open.
        /// </summary>
        public bool IsConnected
        {
            get { return _serialPort != null && _serialPort.IsOpen; }
        }

        /// <summary>
        /// Gets holding registers of slave devices.
        /// </summary>
        public HoldingRegister HoldingRegister
        {
            get { return _holdingRegister; }
        }

        /// <summary>
        /// Opens serial port: 8 data bits, no parity, one stop bit.
        /// </summary>
        public void Connect()
        {
            try
            {
                _serialPort = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One);
                _serialPort.ReadTimeout = _timeOut;
                _serialPort.WriteTimeout = _timeOut;
                _serialPort.Open();
            }
            catch (Exception ex)
            {
                throw new ConnectionException("Can't open serial port " + _portName + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Closes serial port.
        /// </summary>
        public void Disconnect()
        {
            if (_serialPort == null)
            {
                return;
            }

            try
            {
                _serialPort.Close();
            }
            catch (Exception ex)
            {
                throw new ConnectionException("Can't close serial port " + _portName + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Sends request with slave address, function and data, returns whole answer of answerLength bytes.
        /// Sends again after WaitToRetry, up to Retries times, while no valid answer comes in TimeOut.
        /// </summary>
        internal byte[] Request(byte slaveAddress, byte function, byte[] data, int answerLength)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Serial port " + _portName + " is not open.");
            }

            var request = new byte[data.Length + 4];
            request[0] = slaveAddress;
            request[1] = function;
            Array.Copy(data, 0, request, 2, data.Length);
            var crc = Crc16(request, request.Length - 2);
            request[request.Length - 2] = (byte)crc;
            request[request.Length - 1] = (byte)(crc >> 8);

            for (var attempt = 0; ; attempt++)
            {
                _serialPort.DiscardInBuffer();
                _serialPort.Write(request, 0, request.Length);
                var answer = ReadAnswer(slaveAddress, function, answerLength);
                if (answer != null)
                {
                    return answer;
                }
                if (attempt >= _retries)
                {
                    throw new IOException("No valid answer from slave " + slaveAddress + " to " + (attempt + 1) + " requests.");
                }
                Thread.Sleep(_waitToRetry);
            }
        }

        /// <summary>
        /// Reads answer. Returns null when it doesn't come in time or is not valid.
        /// Throws when slave answers with exception code.
        /// </summary>
        private byte[] ReadAnswer(byte slaveAddress, byte function, int answerLength)
        {
            const byte exceptionFlag = 0x80;
            const int exceptionLength = 5;
            var answer = new byte[answerLength];

            try
            {
                Read(answer, 0, 2);
                if (answer[0] == slaveAddress && answer[1] == (function | exceptionFlag))
                {
                    Read(answer, 2, exceptionLength - 2);
                    if (HasGoodCrc(answer, exceptionLength))
                    {
                        throw new IOException("Slave " + slaveAddress + " answered with exception code " + answer[2] + ".");
                    }
                    return null;
                }
                Read(answer, 2, answerLength - 2);
            }
            catch (TimeoutException)
            {
                return null;
            }

            if (answer[0] == slaveAddress && answer[1] == function && HasGoodCrc(answer, answerLength))
            {
                return answer;
            }
            return null;
        }

        private void Read(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = _serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        private static bool HasGoodCrc(byte[] frame, int length)
        {
            var crc = Crc16(frame, length - 2);
            return frame[length - 2] == (byte)crc && frame[length - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// CRC-16/MODBUS: initial value 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        private static ushort Crc16(byte[] frame, int length)
        {
            const ushort polynomial = 0xA001;
            ushort crc = 0xFFFF;

            for (var i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ polynomial) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}

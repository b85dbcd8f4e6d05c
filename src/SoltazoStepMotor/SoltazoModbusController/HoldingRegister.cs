namespace SoltazoModbusController
{
    /// <summary>
    /// Holding registers of slave devices. A byte or 16-bit value is one register, a byte in its low 8 bits.
    /// A 32-bit value is two registers in a row, high word first.
    /// </summary>
    public class HoldingRegister
    {
        private readonly ModbusDriver _modbusDriver;

        internal HoldingRegister(ModbusDriver modbusDriver)
        {
            _modbusDriver = modbusDriver;
        }

        /// <summary>
        /// Reads low byte of register.
        /// </summary>
        public byte ReadByte(byte slaveAddress, ushort register)
        {
            return (byte)ReadUInt16(slaveAddress, register);
        }

        /// <summary>
        /// Writes byte to register.
        /// </summary>
        public void WriteByte(byte slaveAddress, ushort register, byte value)
        {
            WriteUInt16(slaveAddress, register, value);
        }

        /// <summary>
        /// Reads register.
        /// </summary>
        public ushort ReadUInt16(byte slaveAddress, ushort register)
        {
            return ReadRegisters(slaveAddress, register, 1)[0];
        }

        /// <summary>
        /// Writes register.
        /// </summary>
        public void WriteUInt16(byte slaveAddress, ushort register, ushort value)
        {
            const byte writeSingleFunction = 0x06;
            const int answerLength = 8;

            _modbusDriver.Request(slaveAddress, writeSingleFunction,
                new[] { High(register), Low(register), High(value), Low(value) }, answerLength);
        }

        /// <summary>
        /// Reads two registers as unsigned 32-bit value.
        /// </summary>
        public uint ReadUInt32(byte slaveAddress, ushort register)
        {
            var words = ReadRegisters(slaveAddress, register, 2);
            return (uint)words[0] << 16 | words[1];
        }

        /// <summary>
        /// Writes 32-bit value to two registers.
        /// </summary>
        public void WriteUInt32(byte slaveAddress, ushort register, uint value)
        {
            const byte writeMultipleFunction = 0x10;
            const int answerLength = 8;
            var highWord = (ushort)(value >> 16);
            var lowWord = (ushort)value;

            _modbusDriver.Request(slaveAddress, writeMultipleFunction,
                new byte[] { High(register), Low(register), 0, 2, 4, High(highWord), Low(highWord), High(lowWord), Low(lowWord) },
                answerLength);
        }

        /// <summary>
        /// Reads two registers as signed 32-bit value.
        /// </summary>
        public int ReadInt32(byte slaveAddress, ushort register)
        {
            return (int)ReadUInt32(slaveAddress, register);
        }

        private ushort[] ReadRegisters(byte slaveAddress, ushort register, ushort count)
        {
            const byte readFunction = 0x03;
            var answer = _modbusDriver.Request(slaveAddress, readFunction,
                new[] { High(register), Low(register), High(count), Low(count) }, 5 + 2 * count);

            var values = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = (ushort)(answer[3 + 2 * i] << 8 | answer[4 + 2 * i]);
            }
            return values;
        }

        private static byte High(ushort value)
        {
            return (byte)(value >> 8);
        }

        private static byte Low(ushort value)
        {
            return (byte)value;
        }
    }
}

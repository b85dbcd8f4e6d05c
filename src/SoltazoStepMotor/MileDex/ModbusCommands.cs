using System;
using SoltazoModbusController;
using MileDex.Exceptions;

namespace MileDex
{
    /// <summary>
    /// Implements set of commands for stepping motor control using SMC80v2.2 device via modbus protocol
    /// </summary>
    public class ModbusCommands
    {
        /// <summary>
        /// Every command goes through this one driver's holding-register access. A byte value sits
        /// in the low byte of a 16-bit register, and a 32-bit value spans two consecutive
        /// registers, high word first.
        /// </summary>
        private readonly ModbusDriver _modbusDriver;

        /// <summary>
        /// Constructor with port name.
        /// </summary>
        /// <param name="portName"></param>
        public ModbusCommands(string portName)
        {
            // 57600 is only this side's starting rate. SetDeviceBaudRate writes a one-byte code to
            // the device, and serial communication needs both sides at the same rate.
            _modbusDriver = new ModbusDriver(portName, 57600);
        }

        /// <summary>
        /// PortName.
        /// </summary>
        public string PortName
        {
            // ReSharper disable once UnusedMember.Global
            set { _modbusDriver.PortName = value; }
        }

        /// <summary>
        /// BaudRate.
        /// </summary>
        public int BaudRate
        {
            get { return _modbusDriver.BaudRate; }
            set { _modbusDriver.BaudRate = value; }
        }

        /// <summary>
        /// Sets communication timeout.
        /// </summary>
        public int TimeOut
        {
            get { return _modbusDriver.TimeOut; }
            set { _modbusDriver.TimeOut = value; }
        }

        /// <summary>
        /// Gets is controller connected.
        /// </summary>
        public bool IsConnected
        {
            get { return _modbusDriver.IsConnected; }
        }

        /// <summary>
        /// Sets communication retries.
        /// </summary>
        public int Retries
        {
            // ReSharper disable once UnusedMember.Global
            get { return _modbusDriver.Retries; }
            // ReSharper disable once UnusedMember.Global
            set { _modbusDriver.Retries = value; }
        }

        /// <summary>
        /// Sets communication wait time.
        /// </summary>
        public int WaitToRetry
        {
            get { return _modbusDriver.WaitToRetry; }
            set { _modbusDriver.WaitToRetry = value; }
        }

        /// <summary>
        /// Gets the instance of modbus driver.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public ModbusDriver ModbusDriver
        {
            // Calls made directly through the driver are not wrapped in
            // ControllerCommandException; they surface the driver's own exceptions.
            get { return _modbusDriver; }
        }


        /// <summary>
        /// Creates instance of serial port and opens it.
        /// </summary>
        public void Connect()
        {
            // Only the driver's ConnectionException is translated. Its message is kept but the
            // original exception is not, and any other exception type passes through as thrown.
            try
            {
                _modbusDriver.Connect();
            }
            catch (SoltazoModbusController.Exceptions.ConnectionException connEx)
            {
                throw new Exceptions.ConnectionException(connEx.Message);
            }
        }

        /// <summary>
        /// Disconnects from controller.
        /// </summary>
        public void Disconnect()
        {
            // Uses the same translation as Connect.
            try
            {
                _modbusDriver.Disconnect();
            }
            catch (SoltazoModbusController.Exceptions.ConnectionException connEx)
            {
                throw new Exceptions.ConnectionException(connEx.Message);
            }
        }

        /// <summary>
        /// Writes parameters from RAM to EEPROM memory.
        /// </summary>
        public void SaveParametersToMemory(byte slaveAddress)
        {
            // Register 5 is the command register shared with Stop, Move, Reset and the other
            // motion commands. Each write replaces the code it held before.
            const ushort saveRegister = 5;
            // 0x13 is 19, one above MakeStep's 18 and distinct from MoveNumberOfStepsToIn1's 13.
            const byte writeCode = 0x13;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, saveRegister, writeCode);
            }
            catch (Exception ex)
            {
                // Every command catches any exception and keeps only its message, so callers see
                // one exception type and the original type and stack trace are lost.
                throw new ControllerCommandException("Can't save parameter to eeprom. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes target speed to 16385 register.
        /// Set speed in imp/sec for speed mode (0.075 imp/sec by step)
        /// </summary>
        public void SetSpeed(byte slaveAddress, ushort speed)
        {
            // GetSpeed declares the same address separately, so both constants must change
            // together. The same applies to every setter and getter pair below.
            const ushort speedRegister = 0x4001;

            try
            {
                // There is no range check here; any ushort is written as it is.
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, speedRegister, speed);
            }
            catch (Exception ex)
            {
                // Message prefixes such as this one are matched by tests with StartsWith.
                throw new ControllerCommandException("Can't set speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes start speed to 16386 register.
        /// Set speed in imp/sec for speed mode (0.075 imp/sec by step).
        /// </summary>
        public void SetStartSpeed(byte slaveAddress, ushort startSpeed)
        {
            const ushort speedRegister = 0x4002;

            try
            {
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, speedRegister, startSpeed);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set start speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes end speed to 16388 register.
        /// Set speed in imp/sec for speed mode (0.075 imp/sec by step).
        /// </summary>
        public void SetEndSpeed(byte slaveAddress, ushort endSpeed)
        {
            const ushort speedRegister = 0x4004;

            try
            {
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, speedRegister, endSpeed);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set end speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads target speed from 16385 register.
        /// </summary>
        public ushort GetSpeed(byte slaveAddress)
        {
            const ushort speedRegister = 0x4001;

            try
            {
                // The address is read as a plain 16-bit unsigned value.
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, speedRegister);
            }
            catch (Exception ex)
            {
                // The message text differs from the setter's, so callers can tell a failed read
                // from a failed write.
                throw new ControllerCommandException("Can't read target speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads start speed from 16386 register.
        /// </summary>
        public ushort GetStartSpeed(byte slaveAddress)
        {
            const ushort speedRegister = 0x4002;

            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, speedRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't read start speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads end speed from 16388 register.
        /// </summary>
        public ushort GetEndSpeed(byte slaveAddress)
        {
            const ushort speedRegister = 0x4004;

            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, speedRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't read end speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads real current speed from 16390 register.
        /// </summary>
        public ushort GetRealCurrentSpeed(byte slaveAddress)
        {
            // This class only reads 0x4006; it never writes it.
            const ushort speedRegister = 0x4006;

            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, speedRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get real current speed value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes acceleration to 16387 register.
        /// The initial value is 0.075 mirc of step.
        /// </summary>
        public void SetAcceleration(byte slaveAddress, ushort acceleration)
        {
            // This is a single 16-bit register, so acceleration ranges from 0 to 65535.
            const ushort accelerationRegister = 0x4003;
            try
            {
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, accelerationRegister, acceleration);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set acceleration value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads acceleration from 16387 register.
        /// The initial value is 0.075 mirc of step.
        /// </summary>
        public ushort GetAcceleration(byte slaveAddress)
        {
            const ushort accelerationRegister = 0x4003;
            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, accelerationRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't read acceleration value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes deceleration steps number to 16391 register.
        /// The initialy 3000.
        /// </summary>
        public void SetDecelerationSteps(byte slaveAddress, ushort steps)
        {
            // Like acceleration, deceleration steps are limited to 16 bits, unlike the 32-bit step
            // count at 0x8000.
            const ushort decelerationStepsRegister = 0x4007;
            try
            {
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, decelerationStepsRegister, steps);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set deceleration steps value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads deceleration steps number from 16391 register.
        /// The initialy 3000.
        /// </summary>
        public ushort GetDecelerationSteps(byte slaveAddress)
        {
            const ushort decelerationStepsRegister = 0x4007;
            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, decelerationStepsRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get deceleration steps value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes current value to 16389 register.
        /// </summary>
        public void SetCurrent(byte slaveAddress, ushort current)
        {
            const ushort currentValueRegister = 0x4005;
            try
            {
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, currentValueRegister, current);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set current value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads current value from 16389 register.
        /// </summary>
        public ushort GetCurrent(byte slaveAddress)
        {
            const ushort currentValueRegister = 0x4005;
            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, currentValueRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get current value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets to 1 driver_en bit in 3 register.
        /// Enables driver current.
        /// </summary>
        public void CurrentEnable(byte slaveAddress)
        {
            const ushort currentRegister = 3;
            const byte enableCode = 1;

            try
            {
                // The whole low byte is written as 1 rather than one bit being set within it.
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, currentRegister, enableCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't enable current. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets to 0 driver_en bit in 3 register.
        /// Disables driver current.
        /// </summary>
        public void CurrentDisable(byte slaveAddress)
        {
            const ushort currentRegister = 3;
            const byte disableCode = 0;

            try
            {
                // The whole low byte is written as 0.
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, currentRegister, disableCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't disable current. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns driver current value - driver enabled or not.
        /// </summary>
        public bool IsCurrentEnabled(byte slaveAddress)
        {
            const ushort currentRegister = 3;
            const byte enableCode = 1;

            try
            {
                // Only exactly 1 counts as enabled. Any other value, such as 3, returns false even
                // though its lowest bit is set.
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, currentRegister) == enableCode;
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't read current status. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes to 16392 register value of sleep_time.
        /// Speed maintain this time when motor stops.
        /// Uses single time, for first stop signal after moving (start/dir is 0).
        /// </summary>
        public void SetSleepTime(byte slaveAddress, ushort sleepTime)
        {
            const ushort sleepRegister = 0x4008;
            try
            {
                _modbusDriver.HoldingRegister.WriteUInt16(slaveAddress, sleepRegister, sleepTime);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set sleep time value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads from 16392 register value of sleep_time.
        /// Speed maintain this time when motor stops.
        /// Uses single time, for first stop signal after moving (start/dir is 0).
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <returns></returns>
        public ushort GetSleepTime(byte slaveAddress)
        {
            const ushort sleepRegister = 0x4008;
            try
            {
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, sleepRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get sleep time value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes sleep current to 9 register.
        /// </summary>
        public void SetSleepCurrent(byte slaveAddress, byte sleepCurrent)
        {
            // Sleep current is byte-wide, unlike the 16-bit current at 0x4005, so values above 255
            // cannot be passed.
            const ushort sleepCurrentRegister = 9;
            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, sleepCurrentRegister, sleepCurrent);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set sleep current value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads sleep current from 9 register.
        /// </summary>
        public byte GetSleepCurrent(byte slaveAddress)
        {
            const ushort sleepCurrentRegister = 9;
            try
            {
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, sleepCurrentRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get sleep current value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes stop command to 5 register.
        /// </summary>
        public void Stop(byte slaveAddress)
        {
            const ushort stopRegister = 5;
            // Stop is code 0 in the same register as the move codes, and it replaces any move code
            // written before it.
            const byte stopCode = 0;
            
            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, stopRegister, stopCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send stop motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Start speed used.
        /// </summary>
        public void Move(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            // Codes written to register 5 across this class are 0 for stop, 1 to 5, 8 to 18, and
            // 0x13 for save. No two commands share a code.
            const byte moveCode = 1;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Speed from 17 register used.
        /// </summary>
        public void MoveNumberOfSteps(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 2;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Uses start speed, direction depends of stepping input.
        /// </summary>
        public void MoveToStepInput(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 3;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Uses start speed, direction depends of dir input.
        /// Way length must be set in 17 register.
        /// </summary>
        public void MoveToDirInput(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 4;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Use controller ADC to set target speed.
        /// </summary>
        public void SetAdcInputSpeed(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 5;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set ADC speed. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes revers command to 5 register.
        /// </summary>
        public void Revers(byte slaveAddress)
        {
            const ushort reversRegister = 5;
            // Revers is code 8, a command written to register 5. It is unrelated to the direction
            // byte in register 4.
            const byte reversCode = 8;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, reversRegister, reversCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send revers motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Uses start speed, direction depends of in1 input.
        /// </summary>
        public void MoveToIn1(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 9;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Uses start speed, direction depends of in2 input.
        /// </summary>
        public void MoveToIn2(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 10;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Uses start speed, direction depends of home input.
        /// </summary>
        public void MoveToHome(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 11;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes reset command to 5 register.
        /// </summary>
        public void Reset(byte slaveAddress)
        {
            const ushort resetRegister = 5;
            // Reset is code 12 in the same command register as the motion codes.
            const byte resetCode = 12;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, resetRegister, resetCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send reset command. /n" + ex.Message);
            }
        }


        /// <summary>
        /// Writes move command to 5 register. Direction depends of taring.
        /// Step count must be set in the 17 register.
        /// </summary>
        public void MoveNumberOfStepsToIn1(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 13;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Direction depends and taring.
        /// Step count must be set in the 17 register.
        /// </summary>
        public void MoveNumberOfStepsToIn2(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 14;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. Direction depends and taring.
        /// Step count must be set in the 17 register.
        /// </summary>
        public void MoveNumberOfStepsToHome(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 15;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. The move continues until stepping input signal is arrive.
        /// Direction depends and taring.
        /// </summary>
        public void MoveNumberOfStepsToStepInput(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 16;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes move command to 5 register. The move continues until dir input signal is arrive.
        /// Direction depends and taring.
        /// </summary>
        public void MoveNumberOfStepsToDirInput(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            const byte moveCode = 17;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send start motor command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Makes a step in start_speed/2 value delay.
        /// </summary>
        public void MakeStep(byte slaveAddress)
        {
            const ushort moveRegister = 5;
            // 18 is 0x12, directly below SaveParametersToMemory's 0x13.
            const byte moveCode = 18;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, moveRegister, moveCode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send make step command. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes direction feedback code to 4 register.
        /// There is no one influence this code to direction output.
        /// </summary>
        public void SetDirection(byte slaveAddress, byte direction)
        {
            const ushort dirRegister = 4;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, dirRegister, direction);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't send direction command value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads direction feedback code from 4 register.
        /// </summary>
        public byte GetDirection(byte slaveAddress)
        {
            const ushort dirRegister = 4;

            try
            {
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, dirRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't read direction command value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets baud rate in device 57600 for default.
        /// </summary>
        public void SetDeviceBaudRate(byte slaveAddress, byte baudRate)
        {
            // The argument is a one-byte code, not a rate, since 57600 does not fit in a byte.
            // Once the device uses a new rate, BaudRate on this side must match it for later
            // commands to be answered.
            const ushort baudRateRegister = 1;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, baudRateRegister, baudRate);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set baud rate. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Gets baud rate for default 57600.
        /// </summary>
        public byte GetDeviceBaudRate(byte slaveAddress)
        {
            const ushort baudRateRegister = 1;

            try
            {
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, baudRateRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get baud rate. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets 6 register value.
        /// </summary>
        public void SetOutput(byte slaveAddress, byte output)
        {
            const ushort outputRegister = 6;

            try
            {
                // Only the low byte of register 6 carries the output value.
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, outputRegister, output);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set output state. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Gets 6 register value.
        /// </summary>
        public byte GetOutput(byte slaveAddress)
        {
            const ushort outputRegister = 6;

            try
            {
                // This returns the low byte, so a register holding 0x1234 reads as 0x34.
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, outputRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get output state. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets 7 register value. Set microstep mode.
        /// </summary>
        public void SetMicrostep(byte slaveAddress, byte microStep)
        {
            const ushort microRegister = 7;

            try
            {
                // The microstep mode is passed through as a raw byte code, with no check against
                // allowed values here.
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, microRegister, microStep);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set microstep mode. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Gets 7 register value. Gets microstep mode.
        /// </summary>
        public byte GetMicrostep(byte slaveAddress)
        {
            const ushort microRegister = 7;

            try
            {
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, microRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get microstep mode. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes interruption enabled mode value to 10 register.
        /// </summary>
        public void SetInterruptionEnabled(byte slaveAddress, byte interruptionMode)
        {
            const ushort intRegister = 10;

            try
            {
                // The mode is written as a raw byte to the low byte of register 10.
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, intRegister, interruptionMode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set interruption enabled mode value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads interruption enabled mode value from 10 register.
        /// </summary>
        public byte GetInterruptionEnabled(byte slaveAddress)
        {
            const ushort intRegister = 10;

            try
            {
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, intRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get interruption enabled mode value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes revers_input_int value to 11 register.
        /// </summary>
        public void SetReversInputInterruptionMode(byte slaveAddress, byte intMode)
        {
            const ushort intRegister = 11;

            try
            {
                _modbusDriver.HoldingRegister.WriteByte(slaveAddress, intRegister, intMode);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set revers input interruption mode mode value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads revers_input_int value from 11 register.
        /// </summary>
        public byte GetReversInputInterruptionMode(byte slaveAddress)
        {
            const ushort intRegister = 11;

            try
            {
                return _modbusDriver.HoldingRegister.ReadByte(slaveAddress, intRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get revers input interruption mode mode value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads enabled_counter value from 16393 register. Counter counts drivers enabling.
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <returns></returns>
        public ushort GetEnabledCounter(byte slaveAddress)
        {
            const ushort enabledRegister = 0x4009;
            try
            {
                // This is a single 16-bit register, so the returned count ranges from 0 to 65535.
                return _modbusDriver.HoldingRegister.ReadUInt16(slaveAddress, enabledRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get enable count value. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads reverse_int_counter from 32776 register. Counter counts reverse enabling.
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <returns></returns>
        public uint GetReversInterruptionCounter(byte slaveAddress)
        {
            const ushort reversCounterRegister = 0x8008;
            try
            {
                // This is an unsigned 32-bit read of 0x8008 and 0x8009, high word first.
                return _modbusDriver.HoldingRegister.ReadUInt32(slaveAddress, reversCounterRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get step counter. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Sets steps_num value to 32768 register.
        /// </summary>
        public void SetNumberOfSteps(byte slaveAddress, uint numberOfSteps)
        {
            const ushort stepsNumberRegister = 0x8000;
            try
            {
                // The value spans 0x8000 and 0x8001, high word first, so 100000 is written as
                // 0x0001 then 0x86A0.
                _modbusDriver.HoldingRegister.WriteUInt32(slaveAddress, stepsNumberRegister, numberOfSteps);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't set steps number. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Gets steps_num value from 32768 register.
        /// </summary>
        public uint GetNumberOfSteps(byte slaveAddress)
        {
            const ushort stepsNumberRegister = 0x8000;
            try
            {
                // This reads back the same two registers that SetNumberOfSteps writes.
                return _modbusDriver.HoldingRegister.ReadUInt32(slaveAddress, stepsNumberRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get steps number. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Gets steps counter value from 32772 register.
        /// </summary>
        public uint GetRemainingSteps(byte slaveAddress)
        {
            const ushort stepCountRegister = 0x8004;
            try
            {
                // This is unsigned, unlike the position: a count read from 0x8004 and 0x8005.
                return _modbusDriver.HoldingRegister.ReadUInt32(slaveAddress, stepCountRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get step counter. /n" + ex.Message);
            }
        }

        /// <summary>
        /// Gets position value from 32770 register.
        /// </summary>
        public int GetPosition(byte slaveAddress)
        {
            const ushort posRegister = 0x8002;
            try
            {
                // This is a signed read of 0x8002 and 0x8003, so 0xFFFFFFFB comes back as -5.
                return _modbusDriver.HoldingRegister.ReadInt32(slaveAddress, posRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get position. /n" + ex.Message);
            }
        }


        /// <summary>
        /// Gets encoder position value from 32778 register.
        /// </summary>
        public int GetEncoderPosition(byte slaveAddress)
        {
            const ushort posRegister = 0x800A;
            try
            {
                // This is signed like GetPosition and reads 0x800A and 0x800B, so 0xFFFEA070 comes
                // back as -90000.
                return _modbusDriver.HoldingRegister.ReadInt32(slaveAddress, posRegister);
            }
            catch (Exception ex)
            {
                throw new ControllerCommandException("Can't get encoder position. /n" + ex.Message);
            }
        }
    }
}

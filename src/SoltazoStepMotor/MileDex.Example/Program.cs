/*
 * Drives one slave from the command line through ModbusCommands: connects, writes speed,
 * acceleration and step count, calls CurrentEnable and MoveNumberOfSteps, then prints five
 * read-back values. Exit code 2 is bad usage, 0 success, 1 a caught connection or command error.
 */
using System;
using MileDex.Exceptions;

namespace MileDex.Example
{
    /// <summary>
    /// Short example: sets motion parameters and a number of steps, starts the move and reads back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: the port name, the slave address (1).
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: MileDex.Example <port name> [slave address]");
                return 2;
            }

            // byte.Parse accepts "0" to "255"; other text throws here, outside the try, so neither
            // handler catches it. No second argument means address 1.
            var slaveAddress = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
            var commands = new ModbusCommands(args[0]);

            try
            {
                commands.Connect();
                commands.SetSpeed(slaveAddress, 1000);
                commands.SetAcceleration(slaveAddress, 200);
                commands.SetNumberOfSteps(slaveAddress, 100000);
                commands.CurrentEnable(slaveAddress);
                // The move is started only after all three motion values and the current enable
                // were sent.
                commands.MoveNumberOfSteps(slaveAddress);

                Console.WriteLine("Speed: " + commands.GetSpeed(slaveAddress));
                Console.WriteLine("Acceleration: " + commands.GetAcceleration(slaveAddress));
                Console.WriteLine("Number of steps: " + commands.GetNumberOfSteps(slaveAddress));
                Console.WriteLine("Current enabled: " + commands.IsCurrentEnabled(slaveAddress));
                Console.WriteLine("Position: " + commands.GetPosition(slaveAddress));
                commands.Disconnect();
                return 0;
            }
            catch (ConnectionException ex)
            {
                Console.WriteLine("Connection error: " + ex.Message);
            }
            catch (ControllerCommandException ex)
            {
                Console.WriteLine("Command error: " + ex.Message);
            }
            // Reached only from the two catch blocks, after their message is printed.
            return 1;
        }
    }
}

/*
 * Runs one Modbus exchange from the command line and then polls until every answer is in or 20
 * seconds pass. The first argument picks the transport. The write-done and error handlers are
 * hooked before Initialize, and then two reads and one write are queued. A ManualResetEvent
 * carries the write confirmation from the event handler to the polling loop. The exit code is 0
 * when everything arrived, 1 on timeout and 2 on bad arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ModbusLib;

namespace ModbusExample
{
    /// <summary>
    /// Exemple : lit les registres 40001-40003 et les registres d'entrée 40011-40012 de l'équipement 1,
    /// écrit 555 dans 40002, attend les valeurs et la confirmation d'écriture, les affiche.
    /// Usage : ModbusExample tcp HOST PORT | rtu SERIALPORT | sim
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // "tcp" needs a host and a port, "rtu" needs a serial port and "sim" needs nothing
            // more; a missing or unknown first word prints the usage.
            if (args.Length < 1 || (args[0] == "tcp" && args.Length < 3) || (args[0] == "rtu" && args.Length < 2)
                || (args[0] != "tcp" && args[0] != "rtu" && args[0] != "sim"))
            {
                Console.WriteLine("Usage: ModbusExample tcp HOST PORT | rtu SERIALPORT | sim");
                return 2;
            }
            Modbus.ModbusType modbusType = Modbus.ModbusType.TCPIP;
            if (args[0] == "rtu")
                modbusType = Modbus.ModbusType.RTU;
            else if (args[0] == "sim")
                modbusType = Modbus.ModbusType.SIM;

            Modbus modbus = Modbus.CreateModbus(modbusType);
            ManualResetEvent writeDone = new ManualResetEvent(false);
            modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += (sender, e) =>
            {
                Console.WriteLine("Write confirmed: register {0} of device {1}", e.Register, e.Address);
                writeDone.Set();
            };
            modbus.m_modbusEventHandler.RaiseComExceptionEvent += (sender, e) =>
            {
                // Only negative codes that carry a non-empty message are printed.
                if (e.ErrorCode < 0 && e.Message != "")
                    Console.WriteLine("Error {0}: {1}", e.ErrorCode, e.Message);
            };

            // For "tcp", a port that is not a number makes int.Parse throw before any request is
            // sent.
            if (modbusType == Modbus.ModbusType.RTU)
                modbus.Initialize(args[1], 9600, "none", "1");
            else if (modbusType == Modbus.ModbusType.SIM)
                modbus.Initialize("", 0, false);
            else
                modbus.Initialize(args[1], int.Parse(args[2]), true);

            modbus.ReadReg(1, 40001, 3);
            // The trailing 4 selects input registers, which the later GetInputValueReceived calls
            // look up; the read above without it fills the holding registers that GetValuesRange
            // returns.
            modbus.ReadReg(1, 40011, 2, 4);
            modbus.WriteReg(1, 40002, 555);

            Dictionary<int, int> mapRegisters = null;
            short nInput1 = 0, nInput2 = 0;
            bool bDone = false;
            DateTime dtEnd = DateTime.Now.AddSeconds(20);
            // The loop checks every 100 ms. WaitOne(0) tests the event without blocking. The &&
            // chain stops at the first missing piece, so the input registers are looked up only
            // once the holding range and the write confirmation are both there.
            while (!bDone && DateTime.Now < dtEnd)
            {
                Thread.Sleep(100);
                mapRegisters = modbus.GetValuesRange(1, 40001, 3);
                bDone = mapRegisters != null && writeDone.WaitOne(0)
                    && modbus.GetInputValueReceived(1, 40011, ref nInput1) && modbus.GetInputValueReceived(1, 40012, ref nInput2);
            }

            if (bDone)
            {
                foreach (KeyValuePair<int, int> reg in mapRegisters)
                    Console.WriteLine("Holding register {0} = {1}", reg.Key, reg.Value);
                Console.WriteLine("Input register 40011 = {0}", nInput1);
                Console.WriteLine("Input register 40012 = {0}", nInput2);
            }
            else
                Console.WriteLine("No answer from the device");
            // EndCom runs after success and after timeout alike.
            modbus.EndCom();
            return bDone ? 0 : 1;
        }
    }
}

/*
 * Tests the SIM transport, where a ModbusSim object inside the process plays the device. Values
 * set with SetSimValue are returned by ReadReg, and WriteReg stores its value. The first test
 * writes, ends, and reads the value back through a second SIM object; the second test reads a
 * register never set.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Xunit;

namespace ModbusLib.Tests
{
    /// <summary>Simulation mode: ModbusSim answers as the equipment, its values kept in par.bin of its work directory</summary>
    public class SimTests
    {
        [Fact]
        public void SimulatedDeviceAnswersAndKeepsValues()
        {
            // File.Delete does not throw when the file is missing.
            File.Delete("\\par.bin");
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.SIM);
            ConcurrentQueue<EventArgs> queueEvents = new ConcurrentQueue<EventArgs>();
            modbus.m_modbusEventHandler.RaiseComWriteFromMasterEvent += (sender, e) => queueEvents.Enqueue(e);
            modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += (sender, e) => queueEvents.Enqueue(e);
            Assert.Equal(1, modbus.Initialize("", 0, false));
            ModbusSim sim = (ModbusSim)modbus;
            sim.SetSimValue(40001, 1234, false);
            // With true the value spans two registers, low word first: 0x00020003 reads as 3 at
            // 40010 and 2 at 40011.
            sim.SetSimValue(40010, 0x00020003, true);
            Assert.Equal(0x00020003, sim.GetSimValue(40010, true));

            short nValue = 0;
            Assert.Equal(1, modbus.ReadReg(1, 40001, 1));
            // The simulated answer is stored before ReadReg returns, so no waiting is needed.
            Assert.True(modbus.GetRegisterValueReceived(1, 40001, ref nValue));
            Assert.Equal(1234, nValue);
            modbus.ReadReg(1, 40010, 2, 4);
            Assert.True(modbus.GetInputValueReceived(1, 40010, ref nValue));
            Assert.Equal(3, nValue);
            Assert.True(modbus.GetInputValueReceived(1, 40011, ref nValue));
            Assert.Equal(2, nValue);

            Assert.Equal(1, modbus.WriteReg(1, 40002, 555));
            // Both events are raised before WriteReg returns, exactly once each; Single fails on
            // none or on more than one.
            ComWriteFromMasterEventArgs write = queueEvents.OfType<ComWriteFromMasterEventArgs>().Single();
            Assert.Equal((1, 40002, 555), (write.SlaveAddress, write.Register, write.Value));
            ComWriteDoneEventArgs writeDone = queueEvents.OfType<ComWriteDoneEventArgs>().Single();
            Assert.Equal((40002, 1), (writeDone.Register, writeDone.Address));
            Assert.True(modbus.GetRegisterValueReceived(1, 40002, ref nValue));
            Assert.Equal(555, nValue);
            Assert.Equal(555, sim.GetSimValue(40002, false));
            modbus.EndCom();

            // A fresh SIM object reads 555 at 40002, the value written through the previous one.
            Modbus modbusNext = Modbus.CreateModbus(Modbus.ModbusType.SIM);
            modbusNext.Initialize("", 0, false);
            modbusNext.ReadReg(1, 40002, 1);
            Assert.True(modbusNext.GetRegisterValueReceived(1, 40002, ref nValue));
            Assert.Equal(555, nValue);
        }

        [Fact]
        public void SimulatedRegisterNeverSetReadsZero()
        {
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.SIM);
            modbus.Initialize("", 0, false);
            // Starting at -1 makes sure the 0 comes from the read and not from the variable's
            // start.
            short nValue = -1;
            modbus.ReadReg(1, 40099, 1);
            Assert.True(modbus.GetRegisterValueReceived(1, 40099, ref nValue));
            Assert.Equal(0, nValue);
        }
    }
}

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ModbusLib.Tests
{
    /// <summary>Modbus master (RTU and TCP/IP) against the device stand-in of stubs/</summary>
    public class MasterTests
    {
        [Theory]
        [InlineData("tcp")]
        [InlineData("rtu")]
        public void MasterReadsAndWritesRegisters(string sKind)
        {
            using (Device device = Device.Start(sKind))
            {
                Modbus modbus = Modbus.CreateModbus(sKind == "tcp" ? Modbus.ModbusType.TCPIP : Modbus.ModbusType.RTU);
                ConcurrentQueue<ComWriteDoneEventArgs> queueWriteDone = new ConcurrentQueue<ComWriteDoneEventArgs>();
                // Handlers are added before Initialize, so events raised while connecting reach
                // the queue too.
                modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += (sender, e) => queueWriteDone.Enqueue(e);
                device.Initialize(modbus);

                // ReadReg returns 1 once the request is accepted; GetValuesRange stays null until
                // all three registers have arrived.
                Assert.Equal(1, modbus.ReadReg(1, 40001, 3));
                Assert.Equal(1, modbus.ReadReg(1, 40011, 2, 4));
                short nValue = 0;
                // The wait covers the holding range and the last input register; the asserts after
                // it read values already stored.
                Assert.True(Device.Until(() => modbus.GetValuesRange(1, 40001, 3) != null && modbus.GetInputValueReceived(1, 40012, ref nValue)));
                Assert.Equal(new Dictionary<int, int> { { 40001, 1000 }, { 40002, 1001 }, { 40003, 1002 } }, modbus.GetValuesRange(1, 40001, 3));
                Assert.True(modbus.GetRegisterValueReceived(1, 40003, ref nValue));
                Assert.Equal(1002, nValue);
                Assert.True(modbus.GetInputValueReceived(1, 40011, ref nValue));
                Assert.Equal(2010, nValue);
                Assert.True(modbus.GetInputValueReceived(1, 40012, ref nValue));
                Assert.Equal(2011, nValue);

                Assert.Equal(1, modbus.WriteReg(1, 40002, 555));
                Assert.True(Device.Until(() => queueWriteDone.Any(e => e.Register == 40002 && e.Address == 1)));
                // Removing the stored 40002 first means the wait below can only succeed on the new
                // read's answer, not on the 1001 kept from the first read.
                modbus.RemoveRegisterValueReceived(1, 40002);
                modbus.ReadReg(1, 40002, 1);
                Assert.True(Device.Until(() => modbus.GetRegisterValueReceived(1, 40002, ref nValue)));
                Assert.Equal(555, nValue);
                modbus.EndCom();
            }
        }

        [Theory]
        [InlineData("tcp")]
        [InlineData("rtu")]
        public void MasterReportsDeviceException(string sKind)
        {
            using (Device device = Device.Start(sKind))
            {
                Modbus modbus = Modbus.CreateModbus(sKind == "tcp" ? Modbus.ModbusType.TCPIP : Modbus.ModbusType.RTU);
                ConcurrentQueue<ComExceptionEventArgs> queueException = new ConcurrentQueue<ComExceptionEventArgs>();
                modbus.m_modbusEventHandler.RaiseComExceptionEvent += (sender, e) => queueException.Enqueue(e);
                device.Initialize(modbus);

                modbus.ReadReg(1, 40501, 1);
                Assert.True(Device.Until(() => queueException.Any(e => e.ErrorCode == -4)));
                Assert.Equal("Modbus communication error: ILLEGAL DATA ADDRESS", queueException.First(e => e.ErrorCode == -4).Message);
                short nValue = 0;
                Assert.False(modbus.GetRegisterValueReceived(1, 40501, ref nValue));
                modbus.EndCom();
            }
        }

        [Fact]
        public void TcpMasterConnectionRefusedRaisesException()
        {
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
            ConcurrentQueue<ComExceptionEventArgs> queueException = new ConcurrentQueue<ComExceptionEventArgs>();
            modbus.m_modbusEventHandler.RaiseComExceptionEvent += (sender, e) => queueException.Enqueue(e);
            // FreePort gives a port nobody listens on, so the connection is refused: a negative
            // code is raised and IsCommunicating stays false.
            modbus.Initialize("127.0.0.1", Device.FreePort(), true);

            Assert.True(Device.Until(() => queueException.Any(e => e.ErrorCode < 0)));
            Assert.StartsWith("Connection error", queueException.First(e => e.ErrorCode < 0).Message);
            Assert.False(modbus.IsCommunicating());
            modbus.EndCom();
        }

        [Fact]
        public void ReadBeforeInitializeSendsNothing()
        {
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
            // Without Initialize both calls return 0.
            Assert.Equal(0, modbus.ReadReg(1, 40001, 3));
            Assert.Equal(0, modbus.WriteReg(1, 40001, 3));
        }

        [Fact]
        public void TcpMasterOffsetResetAndEnd()
        {
            using (Device device = Device.Start("tcp"))
            {
                Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
                // With offset 0, register numbers go on the wire unchanged: register 1 reads 1001,
                // the same value 40002 gives with the default offset.
                modbus.SetOffsetAddress(0);
                device.Initialize(modbus);

                short nValue = 0;
                modbus.ReadReg(1, 1, 1);
                Assert.True(Device.Until(() => modbus.GetRegisterValueReceived(1, 1, ref nValue)));
                Assert.Equal(1001, nValue);

                // After ResetCom the same object goes on reading and is still communicating; only
                // after EndCom does IsCommunicating turn false.
                modbus.ResetCom();
                modbus.ReadReg(1, 2, 1);
                Assert.True(Device.Until(() => modbus.GetRegisterValueReceived(1, 2, ref nValue)));
                Assert.Equal(1002, nValue);
                Assert.True(modbus.IsCommunicating());

                modbus.EndCom();
                Assert.False(modbus.IsCommunicating());
            }
        }

        [Fact]
        public void PendingReadsAreGroupedAndRead()
        {
            using (Device device = Device.Start("tcp"))
            {
                Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
                device.Initialize(modbus);

                short nValue = 0;
                // Looking up registers that were never read returns false and, as the next asserts
                // show, marks each one as pending for its device.
                foreach (ushort nRegister in new ushort[] { 40120, 40006, 40050, 40005, 40007 })
                    Assert.False(modbus.GetRegisterValueReceived(1, nRegister, ref nValue));
                Assert.True(modbus.IsAtLeastOneRegisterNotYetRead());
                Assert.True(modbus.IsRegisterNotYetRead(1, 40050));
                Assert.False(modbus.IsRegisterNotYetRead(1, 40051));

                List<(ushort, short)> listGroups = new List<(ushort, short)>();
                for (int i = 0; i < 3; i++)
                {
                    ushort nStartRegister = 0;
                    short nQRegisters = 0;
                    // Each call takes the lowest pending run of consecutive registers: 40005,
                    // 40006 and 40007 form one group of 3, while 40050 and 40120 each stand alone.
                    Assert.True(modbus.TreatGroupRegValRequestedBeforeRead(1, true, ref nStartRegister, ref nQRegisters));
                    listGroups.Add((nStartRegister, nQRegisters));
                }
                Assert.Equal(new List<(ushort, short)> { (40005, 3), (40050, 1), (40120, 1) }, listGroups);
                Assert.False(modbus.IsAtLeastOneRegisterNotYetRead());
                ushort nStart = 0;
                short nQ = 0;
                // Once every group of device 1 has been taken, the call returns false; device 2's
                // pending register is kept apart and still comes back, here with false as the
                // second argument.
                Assert.False(modbus.TreatGroupRegValRequestedBeforeRead(1, true, ref nStart, ref nQ));
                Assert.False(modbus.GetRegisterValueReceived(2, 40300, ref nValue));
                Assert.True(modbus.TreatGroupRegValRequestedBeforeRead(2, false, ref nStart, ref nQ));
                Assert.Equal((40300, 1), (nStart, nQ));

                Assert.True(Device.Until(() => modbus.GetValuesRange(1, 40005, 3) != null && modbus.GetValuesRange(1, 40050, 1) != null && modbus.GetValuesRange(1, 40120, 1) != null));
                Assert.Equal(1006, modbus.GetValuesRange(1, 40005, 3)[40007]);
                Assert.Equal(1049, modbus.GetValuesRange(1, 40050, 1)[40050]);
                Assert.Equal(1119, modbus.GetValuesRange(1, 40120, 1)[40120]);
                modbus.EndCom();
            }
        }
    }
}

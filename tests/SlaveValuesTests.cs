/*
 * Checks that values handed over with RegisterValueFromMaster and InputValueFromMaster are read
 * back when the getters' last argument is true, each by its own register type.
 */
using Xunit;

namespace ModbusLib.Tests
{
    /// <summary>Values a slave application keeps from its master</summary>
    public class SlaveValuesTests
    {
        [Fact]
        public void ValuesFromMasterAreReadBack()
        {
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.RTU);
            modbus.RegisterValueFromMaster(1, 40005, 12);
            modbus.InputValueFromMaster(1, 40006, 13);

            short nValue = 0;
            Assert.True(modbus.GetRegisterValueReceived(1, 40005, ref nValue, true));
            Assert.Equal(12, nValue);
            Assert.True(modbus.GetInputValueReceived(1, 40006, ref nValue, true));
            Assert.Equal(13, nValue);
            // 40006 was stored as an input register, so the holding-register lookup misses it;
            // without true, even 40005 is not found.
            Assert.False(modbus.GetRegisterValueReceived(1, 40006, ref nValue, true));
            Assert.False(modbus.GetRegisterValueReceived(1, 40005, ref nValue));
        }
    }
}

#!/usr/bin/python3
"""Stand-in for the Modbus device at the other end of ModbusLib (a TAC board or a PLC),
a device this machine lacks. It hands on to Debian's python3-pymodbus: unit 1 serves
holding registers (address a = 1000 + a) and input registers (address a = 2000 + a),
addresses 0 to 199, kept in pymodbus' datastore, so reads return them and writes change them.

Usage: /usr/bin/python3 stubs/modbus_device.py tcp PORT        (Modbus TCP on 127.0.0.1:PORT)
       /usr/bin/python3 stubs/modbus_device.py rtu SERIALDEVICE (Modbus RTU, 9600 8N1)
"""
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer, StartTcpServer
from pymodbus.transaction import ModbusRtuFramer

QREGISTERS = 200

unit = ModbusSlaveContext(
    hr=ModbusSequentialDataBlock(0, [1000 + a for a in range(QREGISTERS)]),
    ir=ModbusSequentialDataBlock(0, [2000 + a for a in range(QREGISTERS)]),
    zero_mode=True)
context = ModbusServerContext(slaves={1: unit}, single=False)

if len(sys.argv) != 3 or sys.argv[1] not in ("tcp", "rtu"):
    sys.exit(__doc__)
if sys.argv[1] == "tcp":
    StartTcpServer(context=context, address=("127.0.0.1", int(sys.argv[2])))
else:
    StartSerialServer(context=context, framer=ModbusRtuFramer, port=sys.argv[2], baudrate=9600)

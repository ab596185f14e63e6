using System;
using System.Collections;
using System.Collections.Generic;

namespace ModbusLib
{
	#region Class ModbusEventHandle
	
		// Class that defines all events from ModbusLib interacting with external applications
	public class ModbusEventHandler
	{
		/// <summary>
		/// Every event passes this handler instance as sender. All subscribers of one raise receive
		/// the same args object, so a value changed through a public setter is seen by the handlers
		/// invoked after it. An exception thrown by a handler propagates back to the raising caller
		/// and skips the remaining handlers.
		/// </summary>
		public event EventHandler<ComDataReadFromMasterEventArgs> RaiseComDataReadFromMasterEvent;
		public event EventHandler<ComDataRxEventArgs> RaiseComDataRxEvent;
		public event EventHandler<ComExceptionEventArgs> RaiseComExceptionEvent;
		public event EventHandler<ComLogEventArgs> RaiseComLogEvent;
		public event EventHandler<ComWriteDoneEventArgs> RaiseComWriteDoneEvent;
		public event EventHandler<DiscoveredEventArgs> RaiseDiscoveredEvent;
		public event EventHandler<ComWriteFromMasterEventArgs> RaiseComWriteFromMasterEvent;
		public event EventHandler<ComWriteMultiFromMasterEventArgs> RaiseComWriteMultiFromMasterEvent;

		/// <summary>
		/// Defaults let callers omit the header fields. The function code is 3 unless stated, and
		/// the slave address and transaction are -1. These values reach handlers unchanged, so
		/// handlers must tolerate -1 in both.
		/// </summary>
		public void ComDataRxEvent(Dictionary<int, int> mapRegValRec, short nFunctionCode = 3, // Event function of type ComDataRxEventArgs to receive event from backend
									  short nSlaveAddress = -1, short nTransaction = -1)
		{
			// With no subscribers the event field is null, so the check skips both raising and
			// building the args. Raising with nobody listening does nothing instead of throwing
			// NullReferenceException. Every raise method below follows this pattern.
			if (RaiseComDataRxEvent != null) RaiseComDataRxEvent(this, new ComDataRxEventArgs(
				mapRegValRec, nFunctionCode, nSlaveAddress, nTransaction));
		}

		public void ComDataReadFromMasterEvent(short nSlaveAddress)	// Event function of type ComDataReadFromMasterEvent to receive event from backend
		{
			if (RaiseComDataReadFromMasterEvent != null) RaiseComDataReadFromMasterEvent(this, new ComDataReadFromMasterEventArgs(nSlaveAddress));
		}
		
		public void ComExceptionEvent(string sErrorMsg, short nErrorCode) // Event function of type ComExceptionEventArgs to receive event from backend
		{
			if (RaiseComExceptionEvent != null) RaiseComExceptionEvent(this, new ComExceptionEventArgs(sErrorMsg, nErrorCode));
		}

		public void ComLogEvent(string sLogMsg) // Event function of type ComLogEventArgs to receive event from backend
		{
			if (RaiseComLogEvent != null) RaiseComLogEvent(this, new ComLogEventArgs(sLogMsg));
		}

		public void ComWriteDoneEvent(ushort nRegister, ushort nAddress) // Event function of type ComWriteDoneEventArgs to receive event from backend
		{
			if (RaiseComWriteDoneEvent != null) RaiseComWriteDoneEvent(this, new ComWriteDoneEventArgs(nRegister, nAddress));
		}

		public void DiscoveredEvent(	// Event function of type DiscoveredEventArgs to receive event from backend
			ArrayList arControlBoard, ArrayList arType, ArrayList arMacAddress, ArrayList arIPAdddress) 
		{
			if (RaiseDiscoveredEvent != null) RaiseDiscoveredEvent(this,
				new DiscoveredEventArgs(arControlBoard, arType, arMacAddress, arIPAdddress));
		}

		/// <summary>
		/// All four values are forwarded without any range check, so checking them falls to the
		/// handler.
		/// </summary>
		public void ComWriteFromMasterEvent(ushort nSlaveAddress, ushort nRegister, ushort nValue, ushort nTypeReg) // Event function of type ComWriteFromMasterEventArgs to receive event from backend
		{
			if (RaiseComWriteFromMasterEvent != null) RaiseComWriteFromMasterEvent(this, new ComWriteFromMasterEventArgs(nSlaveAddress, nRegister, nValue, nTypeReg));
		}
		
		/// <summary>
		/// The map is handed over as is and shares its instance the same way as in
		/// ComDataRxEventArgs. A null map reaches handlers as null.
		/// </summary>
		public void ComWriteMultiFromMasterEvent(ushort nSlaveAddress, Dictionary<int, int> mapRegValRec, ushort nTypeReg) // Event function of type ComWriteMultiFromMasterEventArgs to receive event from backend
		{
			if (RaiseComWriteMultiFromMasterEvent != null) RaiseComWriteMultiFromMasterEvent(this, new ComWriteMultiFromMasterEventArgs(nSlaveAddress, mapRegValRec, nTypeReg));	
		}
	} // of record ModbusEvent

	#endregion Class ModbusEventHandle
	
	#region Class Events


	// Create a type for the read request event that carries the slave address read by the master
	public class ComDataReadFromMasterEventArgs : EventArgs
	{
		public ComDataReadFromMasterEventArgs(short nSlaveAddress) // Constructor
		{
			m_nSlaveAddress = nSlaveAddress;
		}

		/// <summary>
		/// SlaveAddress is short here and in ComDataRxEventArgs but ushort in the write events.
		/// Moving a value between them therefore needs an explicit cast.
		/// </summary>
		public short SlaveAddress // Slave Address of message received from the network
		{
			get { return m_nSlaveAddress; }
			set { m_nSlaveAddress = value; }
		}

		private short m_nSlaveAddress;
	} // of class ComDataReadFromMasterEventArgs

	public class ComDataRxEventArgs : EventArgs // Create a type for the data recieved event that encapsulates the collection of data received
	{
		public ComDataRxEventArgs(Dictionary<int, int> mapRegValRec, // Constructor
									  short nFunctionCode,
									  short nSlaveAddress,
									  short nTransaction)
		{
			// The dictionary is stored by reference and not copied, so handlers and the raising
			// side share one instance. Changes made on either side are visible to the other.
			m_mapRegValRec = mapRegValRec;
			m_nFunctionCode = nFunctionCode;
			m_nSlaveAddress = nSlaveAddress;
			m_nTransaction = nTransaction;
		}

		public Dictionary<int,int> mapRegValRec // Table of holding registers with Key = Register address and Value = Register value
		{
			get { return m_mapRegValRec; }
			set { m_mapRegValRec = value; }
		}

		public short FunctionCode // Function code of the message received
		{
			get { return m_nFunctionCode; }
			set { m_nFunctionCode = value; }
		}

		public short SlaveAddress // Slave Address of message received from the network
		{
			get { return m_nSlaveAddress; }
			set { m_nSlaveAddress = value; }
		}

		public short nTransaction // m_mapRegValRec Holding Register values were read in the order defined by sent list and valid transactions
		{
			get { return m_nTransaction; }
			set { m_nTransaction = value; }
		}

		private Dictionary<int,int> m_mapRegValRec;
		private short m_nFunctionCode;
		private short m_nSlaveAddress;
		private short m_nTransaction;
	} // of class DataRxEventArgs

	
	// Create a type for the exception event that encapsulates the error message and error code
	public class ComExceptionEventArgs : EventArgs
	{
		public ComExceptionEventArgs(string s, short nErrorCode) // Constructor
		{
			m_sMessage = s;
			m_nErrorCode = nErrorCode;
		}

		public string Message
		{
			get { return m_sMessage; }
			set { m_sMessage = value; }
		}

		public short ErrorCode
		{
			get { return m_nErrorCode; }
			set { m_nErrorCode = value; }
		}
		
		private string m_sMessage;
		private short m_nErrorCode;
	} // of class ComExceptionEventArgs

	
	// Create a type for the log event that encapsulates the log message
	public class ComLogEventArgs : EventArgs
	{
		public ComLogEventArgs(string sLogMsg) // Constructor
		{
			m_sMessage = sLogMsg;
		}

		public string Message
		{
			get { return m_sMessage; }
			set { m_sMessage = value; }
		}

		private string m_sMessage;
	} // of class ComLogEventArgs
	

	// Create a type for the data recieved event that encapsulates Write acknowldment from Slave to Master
	public class ComWriteDoneEventArgs : EventArgs
	{
		public ComWriteDoneEventArgs(ushort nRegister, ushort nAddress) // Constructor
		{
			m_nRegister = nRegister;
			m_nAddress = nAddress;
		}

		public ushort Register
		{
			get { return m_nRegister; }
			set { m_nRegister = value; }
		}

		public ushort Address
		{
			get { return m_nAddress; }
			set { m_nAddress = value; }
		}

		private ushort m_nRegister;
		private ushort m_nAddress;
	} // of class ComWriteDoneEventArgs
	
			    
	// Encapsulates the collection of parms received by discovery
	public class DiscoveredEventArgs : EventArgs
	{
		public DiscoveredEventArgs(	// Constructor
			ArrayList arControlBoard, ArrayList arType, ArrayList arMacAddress, ArrayList arIPAdddress) 
		{
			// The fields are assigned in a different order than the parameters, which has no
			// effect. Callers must still pass the lists in parameter order, control board first,
			// because all four share the type ArrayList and a swap compiles without error.
			m_arType = arType;
			m_arMacAddress = arMacAddress;
			m_arIPAdddress = arIPAdddress;
			m_arControlBoard = arControlBoard;
		}

		/// <summary>
		/// These properties have no setters, but the getters return the caller's own lists, so any
		/// handler can still change their contents.
		/// </summary>
		public ArrayList Type
		{
			get { return m_arType; }
		}

		public ArrayList MacAddress
		{
			get { return m_arMacAddress; }
		}

		public ArrayList IPAdddress
		{
			get { return m_arIPAdddress; }
		}

		public ArrayList ControlBoard
		{
			get { return m_arControlBoard; }
		}
		
		private ArrayList m_arType;
		private ArrayList m_arMacAddress;
		private ArrayList m_arIPAdddress;
		private ArrayList m_arControlBoard;
	} // of class DiscoveredEvent


	// define arguments for a network request for writing data to the database, one register at a time
	public class ComWriteFromMasterEventArgs : EventArgs
	{
		private ushort m_nSlaveAddress;
		private ushort m_nRegister;
		private ushort m_nValue;
		private ushort m_nTypeReg;

		public ComWriteFromMasterEventArgs(// Constructor
						ushort nSlaveAddress, 
						ushort nRegister,
						ushort nValue,
						ushort nTypeReg )
		{
			m_nSlaveAddress = nSlaveAddress;
			m_nRegister = nRegister;
			m_nValue = nValue;
			m_nTypeReg = nTypeReg;
		}

		public ushort SlaveAddress
		{
			get { return m_nSlaveAddress; }
			set { m_nSlaveAddress = value; }
		}

		public ushort Register
		{
			get { return m_nRegister; }
			set { m_nRegister = value; }
		}

		public ushort Value
		{
			get { return m_nValue; }
			set { m_nValue = value; }
		}

		public ushort TypeRegisters
		{
			get { return m_nTypeReg; }
			set { m_nTypeReg = value; }
		}

	} // of class ComWriteFromMasterEventHandle
	

	// For multiple writing into database (mulitple Registers data)
	public class ComWriteMultiFromMasterEventArgs : EventArgs
	{
		public ComWriteMultiFromMasterEventArgs(	// Constructor
						ushort nSlaveAddress, 
						Dictionary<int,int> mapRegValRec,
						ushort nTypeReg)
		{
			m_nSlaveAddress = nSlaveAddress;
			m_nTypeReg = nTypeReg;
			m_mapRegValRec = mapRegValRec;
		}
		public Dictionary<int,int> mapRegValRec		// Table of Rgisters with Keys = Register address and Values = Registers values
		{
			get { return m_mapRegValRec; }
			set { m_mapRegValRec = value; }
		}

		public ushort SlaveAddress
		{
			get { return m_nSlaveAddress; }
			set { m_nSlaveAddress = value; }
		}

		public ushort TypeRegisters
		{
			get { return m_nTypeReg; }
			set { m_nTypeReg = value; }
		}

		private Dictionary<int,int> m_mapRegValRec;
		private ushort m_nSlaveAddress;
		private ushort m_nTypeReg;

	} // ComWriteMultiFromMasterEventArgs 
	
	#endregion Class Events

} // of Namespace ModbusLib

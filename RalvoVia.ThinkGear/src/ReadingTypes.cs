/*
 * Defines the types for headset readings. State is the connection state, and Code identifies each
 * reading. DataRow pairs a time and code with the reading's raw bytes. Packet groups rows with the
 * device type, port and headset ID they came from. TGsensorType names the sensor type.
 */
using System;

namespace RalvoVia.ThinkGear
{
	public enum State
	{
		scanning, //0
		connected, //1
		disconnected, //2
		notFound //3
	};

	public enum Code
	{
		Battery = 1,
		/// <summary>
		/// Some codes share a value (2, 0x1B, 0x1C), so those names are aliases and compare equal.
		/// A switch may list only one name of each pair, and ToString gives a single name for both.
		/// </summary>
		PoorSignal = 2,
		/// <summary>(same as code 0x02) - should be used instead of 0x02, as 0x02 is deprecated and will be removed in the future.</summary>
		SensorStatus = 2,
		HeartRate = 3,
		Attention = 4,
		Meditation = 5,
		EightBitRaw = 6,
		RawMarker = 7,
		EGOTrim = 8,
		ReadyZone = 0x0E,
		TimeStamp = 0x13,
		DampenedAtt = 0x14,
		DampenedMed = 0x15,
		Blink = 0x16,
		MindWandering = 0x17,
		RelaxationLevel = 0x18,
		HeartAge = 0x19,
		Positivity = 0x1A,
		MentalEffort = 0x1B,
		TaskDifficulty = 0x1B,
		Familiarity = 0x1C,
		TaskFamiliarity = 0x1C,
		HeadsetID = 127,         // 0x7F

		Raw = 128,        // 0x80 
		EEGPowerFloat = 129,    // 0x81
		EEGPowerInt = 131,    // 0x83
		EGODebug1 = 132,    // 0x84
		EGODebug3 = 133,    // 0x85
		RrInterval = 134,    // 0x86

		RawMSWithMultiTimeStamp = 0x90,
		Accelerometer = 0x91,

		EMGPower = 0x94,

		RawMSWithoutTimeStamp = 0xB0,
		RawMSWithSingleTimeStamp = 0xB1,
		RawMSWithoutTimeStampNew = 0xB2,

		MultiSignalStatus = 0xB3,

		Offhead = 0xC0,
		
		HeadsetConnect = 0xD0,
		HeadsetNotFound = 0xD1,
		HeadsetDisconnect = 0xD2,
		RequestDenied = 0xD3,
		DongleStatus = 0xD4,

		Appreciation = 0xEA,
		Arousal = 0xEB,
		Liking = 0xEC,
		HeartTouching = 0xED,

		RespiratoryRate = 0xEF,

		// Message and device level codes are reserved in 800-899 and 900-999 ranges respectively

		MSG_MODEL_IDENTIFIED = 800,

		MSG_ERR_CFG_OVERRIDE = 900,
		MSG_ERR_NOT_PROVISIONED = 901,

		// Names the formatters and the Bridge use for the codes above
		BATTERY = Battery,
		POOR_SIGNAL_LEVEL = PoorSignal,
		ATTENTION = Attention,
		MEDITATION = Meditation,
		BLINK = Blink,
		MENTAL_EFFORT = MentalEffort,
		FAMILIARITY = Familiarity,
		RAW = Raw,
		EEG_POWER_01 = EEGPowerFloat,
		EEG_POWER_02 = 0x82,
		ASIC_EEG_POWER = EEGPowerInt,
		RAWWAVEFORMS = RawMSWithoutTimeStamp,
		DONGLE_STATE_TYPE = RawMSWithSingleTimeStamp,
		HEADSET_CONNECT = HeadsetConnect,
		HEADSET_CONNECTED = HeadsetConnect,
		HEADSET_NOT_FOUND = HeadsetNotFound,
		HEADSET_CANNOT_FIND = HeadsetNotFound,
		HEADSET_DISCONNECT = HeadsetDisconnect,
		HEADSET_DISCONNECTED = HeadsetDisconnect,
		REQUEST_DENIED = RequestDenied,
		UNKNOWN_212 = DongleStatus,

		// Codes with no value of their own in the device protocol
		DOWNLOADCOMPLETED = 902,
		ERROR_CODE_NUM_ARGS = 903,
		ERR_OUT_OF_RANGE = 904,
		CONFIGTYPE = 905,
		VERSION_ID = 906,
	}

	public struct DataRow
	{
		public Double Time;
		public Code Type;
		public byte[] Data;
	}

	public struct Packet
	{
		/// <summary>
		/// This is a System.Type, not a Code or TGsensorType.
		/// </summary>
		public Type DeviceType;
		public string PortName;
		public int HeadsetID;
		public DataRow[] DataRowArray;
	}

    public enum TGsensorType : byte
    {
        TGAM = 0,
        BMD = 1
    }
}

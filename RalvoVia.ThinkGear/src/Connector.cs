/*
 * Connects to serial sensor devices and turns their byte stream into timestamped data rows for
 * callers. Connector queues candidate ports, and a find thread opens each one in turn. In connect
 * mode it keeps the first port whose read yields rows; in find mode it collects every such port. A
 * read thread then calls Connection.ReadPacket on the active ports and hands each packet to a
 * Device chosen by port name and headset id. ReadPacket runs a sync, length, payload and checksum
 * state machine; ParsePayload first sniffs the sensor type, then decodes rows and feeds raw
 * samples to software algorithms (poor signal, eSense, blink, heart rate, respiration, mental
 * effort, familiarity, EKG matching), with window calculations on a calc thread and EKG matching
 * on a timer thread. Most algorithm state is static, so every Connector and Connection in the
 * process shares it.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text;
using NLog;
using RalvoVia.ThinkGear.Algorithms;

namespace RalvoVia.ThinkGear
{
    /// <summary>
    /// Owns the port queues, the find, read and calc threads and the events raised to callers; the
    /// nested Connection does the byte parsing, while static fields carry the flags and buffers the
    /// threads hand between each other.
    /// </summary>
    public class Connector
    {
        #region Private Members

        /// <summary>
        /// Baud rate applied to every Connection in its constructor.
        /// </summary>
        private const int DEFAULT_BAUD_RATE = 57600;

        /// <summary>
        /// Milliseconds of back-to-back read failures ReadThread tolerates on an active port before
        /// it disconnects that port.
        /// </summary>
        private const int DISCONNECT_TIMER = 5000;
        /// <summary>
        /// Read timeout FindThread sets on a port when it accepts it as the active connection.
        /// </summary>
        private const int READ_TIMEOUT = 10000;
        /// <summary>
        /// Pause in milliseconds after opening a port during a scan, before the first read is
        /// tried.
        /// </summary>
        private const int PORT_OPEN_WAIT = 3000;

        /// <summary>
        /// Values of the static ekgState that EkgTimer polls: IDLE does nothing, LEARN and
        /// LONGLEARN build templates, IDENT reports a classification.
        /// </summary>
        public const int EKG_IDLE = 0;
        public const int EKG_LEARN = 1;
        public const int EKG_LONGLEARN = 2;
        public const int EKG_IDENT = 3;

        /// <summary>
        /// NLog logger, created only when the connector is not in Unity mode; in Unity mode typed
        /// messages go to the SDK log file instead.
        /// </summary>
        private static NLog.Logger logger = null;
        #endregion

        #region Internal Constants

        /// <summary>
        /// Code bytes ParsePayload recognises while identifying the sensor; after identification
        /// every code byte is cast straight to the Code enum when its row is built.
        /// </summary>
        public const byte CODE_BATTERY_LEVEL = 0x01;
        public const byte CODE_POOR_SIGNAL = 0x02;
        public const byte CODE_HEART_RATE = 0x03;
        public const byte CODE_ATTENTION = 0x04;
        public const byte CODE_MEDITATION = 0x05;
        public const byte CODE_RAW_MARKER = 0x07;
        public const byte CODE_EGO_TRIM = 0x08;
        public const byte CODE_TIMESTAMP = 0x13; /* 19 */
        public const byte CODE_RESPIRATION = 0x19;
        public const byte CODE_RAW = 0x80;
        public const byte CODE_ASIC_EEG_POWER = 0x83;
        public const byte CODE_RAW_MULTI = 0x90;
        public const byte CODE_THINKCAPBETA_RAW = 0xB0;
        public const byte CODE_THINKCAP_RAW = 0xB1;
        public const byte CODE_RAW_MULTI_NEW = 0xB2;
        public const byte CODE_MULTI_SIGNAL_STATUS = 0xB3;

        // Single Bytes codes MUST be at or below this value, all multi-byte codes MUST be above this value:
        public const byte MULTI_BYTE_CODE_THRESHOLD = 0x7F;

        #endregion

        #region constants

        /// <summary>
        /// Feature switches read by ParsePayload on the read thread and by CalcThread; being
        /// static, one setting applies to every connection at once.
        /// </summary>
        public static bool energyLevelEnabled = true;
        public static bool heartAgeEnabled = false;
        public static bool ekgPersonalizationEnabled = true;

        /// <summary>
        /// Changed through SetBlinkDetectionEnabled, which ParsePayload also calls once the sensor
        /// is identified, and cleared by ParsePayload when the device itself sends blink or trim
        /// rows.
        /// </summary>
        private static bool blinkEnabled = false;
        public static bool respirationEnabled = false;
        public static bool familiarityEnabled = false;
        public static bool mentaleffortEnabled = false;
        public static bool positivityEnabled = false;

        /// <summary>
        /// appreciationEnabled gates the Appreciation updates made on each Attention or Meditation
        /// row; triggerAppreciationReport is a one-shot request set by RequestAppreciationReport
        /// and cleared after the next such row.
        /// </summary>
        private static bool appreciationEnabled = false;
        private static bool triggerAppreciationReport = false;

        /// <summary>
        /// Mental effort and familiarity window: 60 × 512 = 30720 samples are analysed per window,
        /// and a new window starts every 5 × 512 = 2560 good samples unless StartMentalEffort(int)
        /// or StartFamiliarity(int) change the step.
        /// </summary>
        private static int tf_me_CalcBufferSize = 60 * 512;
        private static int tf_me_SlideWindowSize = 5 * 512;

        /// <summary>
        /// Subject whose idle EEG profile is being loaded or collected; saveEEGProfile stores a
        /// finished collection under this id.
        /// </summary>
        private static string idleProfileSubjectId = "";
        // progress stuff
        private static bool idleProfileCollecting = false;
        /// <summary>
        /// Set once a stored or freshly collected idle profile sits in tf_me_CalcBuffer; the next
        /// good raw sample with familiarity or mental effort on appends it to raw_ch1 and clears
        /// the flag.
        /// </summary>
        private static bool idleProfilePendingUse = false;
        /// <summary>
        /// Profile file in the working directory, one line per profile in the form
        /// subject;task;date;comma-separated samples.
        /// </summary>
        private static string idleProfileFile = "idleProfile.txt";
        private static string idleProfileTaskId = "idle";
        /// <summary>
        /// Last percentage sent through IdleProfileProgress; starting at -1 makes the first
        /// computed value, even 0, differ from it and be reported.
        /// </summary>
        private static int idleProfileLastProgress = -1;
        /// <summary>
        /// Written by the untyped writeToLog overloads, and by the typed overload in Unity mode;
        /// the constructor deletes any earlier copy.
        /// </summary>
        private string logFileName = "SDKLog.txt";
        private bool useSDKLog = true;
        private bool isUnity;

        /// <summary>
        /// Reset to 0 by the Connector constructor.
        /// </summary>
        private static double respiratoryRateValue = 0.0;

        /// <summary>
        /// Respiration window: 64 × 512 = 32768 samples, stepped every 32768 / 6 = 5461 samples;
        /// static initialisers run in text order, so the size has to stay declared before the step
        /// that divides it.
        /// </summary>
        private static int respRate_CalcBufferSize = 64 * 512;
        private static int respRate_SlideWindowSize = respRate_CalcBufferSize / 6;

        /// <summary>
        /// Sensor identification results shared by every Connection; each Connection constructor
        /// resets most of them, and ParsePayload sets them once a packet reveals the device type.
        /// </summary>
        public static bool trimByteSent = false;
        public static bool isTrimByteNeeded = true;
        public static bool isBMD101 = false;
        public static bool isBMD100 = false;
        public static bool isTGAM = false;
        public static bool isIdentified = false;
        /// <summary>
        /// Payloads parsed while the device is still unidentified; reaching 768 without a
        /// recognised code makes ParsePayload take the device to be a TGAM.
        /// </summary>
        public static int isIdentified_pkt_cnt = 0;
        public static bool isFunctionEEG = false;
        public static bool isFunctionEKG = false;
        public static bool isTwoChannel = false;
        public static bool isManyChannel = false;
        #endregion

        /// <summary>
        /// Ports that answered during a find-mode scan, read back through AvailableConnections;
        /// FindThread clears it at the start of each find pass.
        /// </summary>
        public List<Connection> thinkGearPorts;
        /// <summary>
        /// Last reported connection state, written by FindThread, DeliverPacket and
        /// DisconnectionCleanup on whichever thread runs them.
        /// </summary>
        private State state = State.disconnected;

        /// <summary>
        /// Error rows queued by scheduleErrorMessage from caller threads and moved into the rows of
        /// the next parsed payload, under a lock on this list.
        /// </summary>
        private List<DataRow> errMsgdataRows;

        /// <summary>
        /// A serial port plus the per-port parser and algorithm state; ReadPacket is the entry
        /// point, called by FindThread while probing and by ReadThread once the port is active.
        /// </summary>
        public class Connection : SerialPort
        {
            /// <summary>
            /// Timeout ReadPacket sets before each read, so a port that sends nothing makes
            /// SerialPort.Read throw a TimeoutException after 4 s.
            /// </summary>
            private const int INITIAL_READ_TIMEOUT = 4000;
            /// <summary>
            /// A packet starts with two SYNC_BYTEs; once the device is identified, EXCODE_BYTEs in
            /// front of a code are skipped.
            /// </summary>
            private const byte SYNC_BYTE = 0xAA;
            private const byte EXCODE_BYTE = 0x55;
            private const byte MULTI_BYTE = 0x80;


            /// <summary>
            /// Epoch for row timestamps; DateTime.UtcNow is subtracted from it, so every row time
            /// is UTC seconds since 1970.
            /// </summary>
            private DateTime UNIXSTARTTIME = new DateTime(1970, 1, 1, 0, 0, 0);

            #region Public Members
            /// <summary>
            /// Start of the current run of read failures; ReadThread sets it on the first failure
            /// after a good packet and disconnects once the run passes DISCONNECT_TIMER.
            /// </summary>
            public DateTime TimeoutStartTime;
            /// <summary>
            /// Cleared on a read failure and set again only when a packet with rows arrives, which
            /// ends the failure run.
            /// </summary>
            public bool PacketReceivedBefore = true;
            #endregion

            #region Connection-private members

            /// <summary>
            /// Updated after each packet that is accepted by checksum or by the MULTI_SIGNAL_STATUS
            /// exception.
            /// </summary>
            private DateTime packetLastReceived;

            /// <summary>
            /// poorSignal is the value the software algorithms use, replaced by the eSense bad-wave
            /// result or, for BMD sensors, an inverted firmware value; fw_poorSignal keeps the
            /// device's own reading. Both start at 200.
            /// </summary>
            private byte poorSignal = 200;
            private byte fw_poorSignal = 200; // the version of poorSignal that's supplied with raw values from the fw


            private TGHrv hrv;
            private BlinkDetector blinkDetector;
            private RelaxationLevel relaxationLevel;


            private byte blinkStrength = 0;

            private short rawValue = 0; // To hold the raw samples from the brainwave board.


            public bool isBmd;
            private bool isBmd100;
            private bool is2channel;
            /// <summary>
            /// Receive buffer of 1024 bytes; ReadPacket reads at most 512 into it per call.
            /// </summary>
            private byte[] buffer;
            /// <summary>
            /// Payload bytes still expected for the packet being built; the write index into
            /// payloadBuffer is payloadLength minus this count.
            /// </summary>
            private int payloadBytesRemaining;
            private byte[] payloadBuffer;

            /// <summary>
            /// Set by ParsePayload during identification; it picks the blink detector mode and is
            /// passed to the eSense, respiration and mental effort or familiarity calculations.
            /// </summary>
            public TGsensorType sensorType;

            /// <summary>
            /// Turned on for identified BMD100 or BMD101 EEG devices; when on, PoorSignal rows
            /// drive the on-head counter and, on two-channel devices, add Attention and Meditation
            /// rows from eSenseCh1.
            /// </summary>
            private bool eSense_inSW_Enabled;
            /// <summary>
            /// Latest attention and meditation values, taken from device rows or from the software
            /// eSense.
            /// </summary>
            private byte eSenseAtt = 0;
            private byte eSenseMed = 0;

            private eSenseChannel eSenseCh1; // eeg 1,2,3 channel
            private eSenseChannel eSenseCh2; // opt 1.2 channel

            private eSense eSenseCh1Med;  // eeg 1,2,3 channel
            private eSense eSenseCh2Att;
            private eSense eSenseCh2Med;  // opt 1.2 channel

            /// <summary>
            /// Consecutive PoorSignal rows under 128 while software eSense is on, capped at 4;
            /// reporting starts on the fifth such row.
            /// </summary>
            private int eSenseOnHead_cnt = 0;

            private bool eSenseReporting = false;

            private int golfZoneOnHead_cnt = 0;
            private int badSig_cnt = 0;


            #endregion

            #region Constructors

            private Connector myConnector;
            /// <summary>
            /// Builds an unopened port with a fresh parser and per-port algorithms. It also resets
            /// the static identification flags, so constructing any Connection, including each
            /// candidate queued by a scan, restarts sensor identification for the whole process.
            /// </summary>
            public Connection(Connector connector, string portName)
                : base()
            {
                this.buffer = new byte[1024];
                this.BaudRate = DEFAULT_BAUD_RATE;
                this.ReadTimeout = INITIAL_READ_TIMEOUT;
                this.PortName = portName;

                this.blinkDetector = new BlinkDetector();
                this.hrv = new TGHrv();
                this.relaxationLevel = new RelaxationLevel();

                // The parser starts waiting for the first sync byte with a zero checksum.
                this.parserState = new ParserState();

                this.parserState.packetState = ParserStatuses.Sync0;
                this.parserState.payloadLength = 0;
                this.parserState.cumulativeChecksum = 0;  /* Reset checksum */

                Connector.isIdentified = false;
                Connector.isIdentified_pkt_cnt = 0;
                Connector.isBMD101 = false;
                Connector.isBMD100 = false;
                Connector.isTGAM = false;
                Connector.trimByteSent = false;
                Connector.isTrimByteNeeded = true;

                this.eSense_inSW_Enabled = false;
                this.eSenseCh1 = new eSenseChannel(1);
                this.eSenseCh2 = new eSenseChannel(2);
                this.eSenseOnHead_cnt = 0;
                this.eSenseReporting = false;

                Connector.isFunctionEEG = false;
                Connector.isFunctionEKG = false;
                Connector.isTwoChannel = false;


                this.packetLastReceived = DateTime.UtcNow;
                myConnector = connector;
            }

            #endregion

            /// <summary>
            /// Framing state kept between ReadPacket calls, so a packet split across two reads is
            /// still assembled.
            /// </summary>
            public struct ParserState
            {
                public ParserStatuses packetState;
                public int payloadLength;
                public ushort cumulativeChecksum;
            }

            /// <summary>
            /// Parser steps in wire order: two sync bytes, a length byte, that many payload bytes,
            /// then one checksum byte.
            /// </summary>
            public enum ParserStatuses
            {
                Invalid,
                Sync0,
                Sync1,
                PayloadLength,
                Payload,
                Checksum
            }

            public ParserState parserState;

            /// <summary>
            /// Reads one chunk from the port and runs it byte by byte through the framing state
            /// machine; every packet whose checksum matches is parsed and its rows collected, while
            /// bytes of an unfinished packet stay in parserState for the next call. A Packet is
            /// returned even when no row was found, so callers test DataRowArray.Length; a read
            /// that gets no data throws from SerialPort.Read, and FindThread and ReadThread catch
            /// that.
            /// </summary>
            public Packet ReadPacket()
            {
                int bytesToRead = 0;
                ushort ours;

                List<DataRow> dataRowList = new List<DataRow>(256);

                /* Read as many bytes as are available, up to a maximum of 512 bytes. */
                ReadTimeout = INITIAL_READ_TIMEOUT;
                // Offset 0 and count 512 fit the 1024-byte buffer; the return value is how many
                // bytes actually arrived.
                bytesToRead = Read(buffer, 0, 512);

                for (int i = 0; i < bytesToRead; i++)
                {
                    switch (parserState.packetState)
                    {
                        case ParserStatuses.Sync0:
                            // Bytes before a sync byte are dropped.
                            if (buffer[i] == SYNC_BYTE)
                                parserState.packetState = ParserStatuses.Sync1;
                            continue;

                        case ParserStatuses.Sync1:
                            // One sync byte followed by anything else sends the parser back to
                            // Sync0; that other byte is not checked again as a new start.
                            if (buffer[i] == SYNC_BYTE)
                                parserState.packetState = ParserStatuses.PayloadLength;
                            else
                                ResetParser();
                            continue;

                        case ParserStatuses.PayloadLength:
                            // The length byte ranges 0 to 255; a zero length goes straight to the
                            // checksum with an empty payload, whose checksum is 0xFF.
                            parserState.payloadLength = buffer[i];
                            if (parserState.payloadLength == 0)
                                parserState.packetState = ParserStatuses.Checksum;
                            else
                                parserState.packetState = ParserStatuses.Payload;

                            parserState.cumulativeChecksum = 0;     /* Reset checksum */
                            this.payloadBytesRemaining = buffer[i];

                            if (this.payloadBuffer != null) this.payloadBuffer = null;
                            // A new array per packet, so rows copied out of an earlier payload are
                            // not overwritten.
                            this.payloadBuffer = new byte[parserState.payloadLength];

                            continue;

                        case ParserStatuses.Payload:
                            // Only payload bytes are summed; the ushort can wrap, but only its low
                            // 8 bits are compared below.
                            parserState.cumulativeChecksum += buffer[i];
                            // With length 4 the index runs 4 − 4 = 0, then 1, 2 and 3 as
                            // payloadBytesRemaining counts down.
                            this.payloadBuffer[parserState.payloadLength - this.payloadBytesRemaining] = buffer[i];
                            this.payloadBytesRemaining--;
                            if (this.payloadBytesRemaining <= 0)
                            {
                                parserState.packetState = ParserStatuses.Checksum;
                            }
                            continue;


                        case ParserStatuses.Checksum:

                            // The expected checksum is the low byte of the inverted payload sum:
                            // payload 0x02 0x00 sums to 2, and ~2 & 0xFF is 0xFD.
                            ours = (ushort)((~parserState.cumulativeChecksum) & 0xFF);

                            if (ours == (buffer[i] & 0xFF))
                            {

                                DataRow[] dataRowReiceved = ParsePayload(this.payloadBuffer);
                                for (int k = 0; k < dataRowReiceved.Length; k++) dataRowList.Add(dataRowReiceved[k]);
                                this.payloadBuffer = null;

                                this.packetLastReceived = DateTime.UtcNow;
                            }
                            else if (parserState.payloadLength == 8 && this.payloadBuffer[0] == CODE_MULTI_SIGNAL_STATUS)
                            {
                                // This is the code for the challenged hw generated by dongle 
                                myConnector.writeToLog("Debug", "FIXup wrong checksum: {0:X2} instead of {1:X2}", buffer[i] & 0xFF, ours);
                                // A length-8 payload that starts with CODE_MULTI_SIGNAL_STATUS is
                                // parsed despite a checksum mismatch; any other mismatch drops the
                                // packet with only a debug log line.
                                DataRow[] dataRowReiceved = ParsePayload(this.payloadBuffer);
                                for (int k = 0; k < dataRowReiceved.Length; k++) dataRowList.Add(dataRowReiceved[k]);
                                this.payloadBuffer = null;

                                this.packetLastReceived = DateTime.UtcNow;

                            }
                            else
                            {
                                myConnector.writeToLog("Debug", "Received wrong checksum: {0:X2} instead of {1:X2}", buffer[i] & 0xFF, ours);
                            }
                            // Every packet, accepted or dropped, ends by sending the parser back
                            // to Sync0 for the next frame.
                            ResetParser();
                            break;
                        default:
                            break;
                    }
                }

                return PackagePacket(dataRowList.ToArray(), PortName);
            }
            /// <summary>
            /// Returns to waiting for the first sync byte and clears length and checksum;
            /// payloadBytesRemaining and payloadBuffer are set again when the next length byte
            /// arrives.
            /// </summary>
            private void ResetParser()
            {
                this.parserState.packetState = ParserStatuses.Sync0;

                this.parserState.payloadLength = 0;
                this.parserState.cumulativeChecksum = 0;     /* Reset checksum */


            }

            /// <summary>
            /// Splits HeadsetID rows out of the parsed rows: their first data byte becomes
            /// packet.HeadsetID, the last such row winning if several arrive, and all other rows go
            /// to DataRowArray in their original order. DeliverPacket uses PortName and HeadsetID
            /// together to pick the Device.
            /// </summary>
            private Packet PackagePacket(DataRow[] dataRow, string portName)
            {
                Packet packet;
                List<DataRow> normalDataRowList;

                packet = new Packet();
                normalDataRowList = new List<DataRow>();

                packet.PortName = portName;

                for (int i = 0; i < dataRow.Length; i++)
                {
                    if (dataRow[i].Type == Code.HeadsetID)
                    {
                        packet.HeadsetID = dataRow[i].Data[0];
                    }
                    else
                    {
                        normalDataRowList.Add(dataRow[i]);
                    }
                }
                packet.DataRowArray = normalDataRowList.ToArray();

                return packet;
            }

            /// <summary>
            /// Writes the 8-byte trim frame with trim_value in its last byte and sets the static
            /// trimByteSent; values outside 32 to 79 are ignored, so the 0 that identification
            /// passes when no trim byte was seen sends nothing.
            /// </summary>
            private void attemptToSendTrimCommand(byte trim_value)
            {
                // special packet built just for the bm100
                if (trim_value >= 32 && trim_value <= 79)
                {
                    byte[] trim_pkt = { SYNC_BYTE, SYNC_BYTE, 0x04, 0x03, 0x40, 0xF9, 0, 0 };
                    trim_pkt[7] = trim_value;
                    this.Write(trim_pkt, 0, 8);
                    Connector.trimByteSent = true;
                    Console.WriteLine("Sent BMD trim: {0:X2} {1:X2} {2:X2} {3:X2} {4:X2} {5:X2} {6:X2} {7:X2}",
                        trim_pkt[0], trim_pkt[1], trim_pkt[2], trim_pkt[3],
                        trim_pkt[4], trim_pkt[5], trim_pkt[6], trim_pkt[7]);
                }
            }

            /// <summary>
            /// Turns one checksum-checked payload into data rows. Until the sensor is identified it
            /// only scans codes to detect the device type and returns a TimeStamp row, or a
            /// MSG_MODEL_IDENTIFIED row on the payload that completes identification. After that it
            /// decodes each code and value into a row and runs the per-sample software algorithms,
            /// which can rewrite PoorSignal rows and append Attention, Meditation, Blink, RR
            /// interval, HeartRate, RelaxationLevel, HeartAge, respiration, appreciation and mental
            /// effort or familiarity rows. Queued error rows are appended last.
            /// </summary>
            private DataRow[] ParsePayload(byte[] payload)
            {

                List<DataRow> dataRowList = new List<DataRow>();
                int i = 0;
                int j = 0;

                byte code = 0;
                int valueLength = 0;
                byte value;

                DataRow tempDataRow = new DataRow();

                if (Connector.isIdentified == false)
                {
                    // Holds the trim byte if CODE_EGO_TRIM is seen before trimByteSent is set, and
                    // stays 0 otherwise.
                    value = 0;
                    // Counted once per payload, and only while the device is unidentified.
                    Connector.isIdentified_pkt_cnt++;
                    i = 0;

                    while (i < payload.Length)
                    {
                        /* Parse the CODE */
                        code = payload[i++];

                        /* If this is one of the Multi-byte codes, then parse the VALUE's length. */
                        if (code > MULTI_BYTE_CODE_THRESHOLD) // new protocol supports 127 bytes
                        {
                            // For codes above 0x7F the next byte gives the value length, so 0x80
                            // followed by 0x02 means two value bytes follow.
                            valueLength = (payload[i] & 0xFF);
                            i++;
                        }
                        else
                        {
                            valueLength = 1;
                        }


                        /* Parse the CODE */
                        switch (code)
                        {
                            case CODE_EGO_TRIM:
                                if (Connector.trimByteSent == false)
                                {
                                    value = (byte)(payload[i] & 0xFF);
                                }
                                i += valueLength;
                                break;

                            case CODE_ASIC_EEG_POWER:
                                i += valueLength;
                                break;

                            // CODE_RAW_MULTI_NEW marks a two-channel BMD101 EEG device that needs
                            // no trim byte.
                            case CODE_RAW_MULTI_NEW:
                                Connector.isIdentified = true;
                                Connector.isBMD101 = true;
                                Connector.isFunctionEEG = true;
                                Connector.isTrimByteNeeded = false;
                                Connector.isTwoChannel = true;
                                this.sensorType = TGsensorType.BMD;
                                myConnector.writeToLog("Info", "BMD101 Dual Detected");
                                i += valueLength;
                                break;

                            // Either multichannel raw code marks a many-channel device;
                            // isManyChannel later makes requests for blink detection, mental
                            // effort, familiarity and respiration be overridden.
                            case CODE_RAW_MULTI:
                            case CODE_THINKCAP_RAW:
                                Connector.isIdentified = true;
                                Connector.isManyChannel = true;
                                Connector.isFunctionEEG = true;
                                this.sensorType = TGsensorType.TGAM;
                                myConnector.writeToLog("Info", "ThinkCap Detected");
                                i += valueLength;
                                break;

                            // Code 0x85 marks a BMD device: when the upper four bits of its third
                            // value byte are all set it is taken as a BMD100, which needs a trim
                            // byte, otherwise as a BMD101. Both paths set isFunctionEKG.
                            case 0x85:
                                if (((payload[i + 2] & 0xF0) == 0xF0))
                                { // the starting sequence of the packet
                                    Connector.isIdentified = true;
                                    Connector.isBMD100 = true;
                                    Connector.isFunctionEKG = true;
                                    Connector.isTrimByteNeeded = true;
                                    this.sensorType = TGsensorType.BMD;
                                    myConnector.writeToLog("Info", "BMD100 Detected");
                                } else
                                {
                                    Connector.isIdentified = true;
                                    Connector.isBMD101 = true;
                                    Connector.isFunctionEKG = true; // Still keep this to have EKG python model run, throw away the results
                                    Connector.isTrimByteNeeded = false;
                                    this.sensorType = TGsensorType.BMD;
                                    myConnector.writeToLog("Info", "BMD101 Detected");
                                }
                                i += valueLength;
                                break;

                            // These codes, like any code without its own case, are only skipped
                            // during identification.
                            case CODE_POOR_SIGNAL:
                            case CODE_HEART_RATE:
                            case CODE_TIMESTAMP:
                            case CODE_RAW:
                                i += valueLength;
                                break;

                            default:
                                i += valueLength;
                                break;
                        }
                    }

                    // With no identifying code after 768 payloads the device defaults to a TGAM
                    // EEG sensor with no trim byte.
                    if (!Connector.isIdentified && Connector.isIdentified_pkt_cnt >= 768) // 1.5 seconds
                    {
                        Connector.isIdentified = true;
                        Connector.isTGAM = true;
                        Connector.isFunctionEEG = true;
                        Connector.isFunctionEKG = false;
                        Connector.isTrimByteNeeded = false;
                        this.sensorType = TGsensorType.TGAM;
                        myConnector.writeToLog("Info", "TGAM Detected");
                    }

                    // Runs only on the payload that completes identification, since later payloads
                    // take the other branch.
                    if (Connector.isIdentified)
                    {
                        if (Connector.isTrimByteNeeded == true)
                        {
                            attemptToSendTrimCommand(value);
                        }

                        if (Connector.isFunctionEEG == true)
                        {
                            // Software eSense is switched on only for BMD devices identified as
                            // EEG.
                            if (Connector.isBMD100 == true || Connector.isBMD101 == true)
                            {
                                this.eSense_inSW_Enabled = true;
                                myConnector.writeToLog("Info", "Enabling SW eSense");
                            }
                            if (Connector.ekgPersonalizationEnabled == true)
                            { // if there is an EEG headset, there should be no ekg personalization
                                // Once cleared here the flag stays false, so every EKG* API call
                                // becomes a no-op from then on.
                                Connector.ekgPersonalizationEnabled = false;
                                myConnector.writeToLog("Info", "Disabling ekgPersonalization");
                            }
                        }
                        else if (Connector.isFunctionEKG == true)
                        {
                            if (this.eSense_inSW_Enabled == true)
                            {
                                this.eSense_inSW_Enabled = false;
                                myConnector.writeToLog("Info", "Disabling SW eSense");
                            }
                        }

                        // Apply initial settings of the different algorithms:
                        myConnector.SetRespirationRateEnable(Connector.respirationEnabled);
                        // Re-applying the stored requests now lets SetRespirationRateEnable and
                        // SetBlinkDetectionEnabled refuse requests made before identification that
                        // this device cannot serve, each queuing a MSG_ERR_CFG_OVERRIDE row.
                        myConnector.SetBlinkDetectionEnabled(Connector.blinkEnabled);

                        // The identified row carries the current UTC epoch seconds and the four
                        // bytes of the integer 0.
                        TimeSpan ts = (DateTime.UtcNow - UNIXSTARTTIME);
                        DataRow tempDataRow_Identified = new DataRow();
                        tempDataRow_Identified.Type = Code.MSG_MODEL_IDENTIFIED;
                        tempDataRow_Identified.Time = ts.TotalSeconds;
                        tempDataRow_Identified.Data = BitConverter.GetBytes(0);
                        dataRowList.Add(tempDataRow_Identified);
                    }
                    else
                    {
                        // every second, this packet
                        TimeSpan ts = (DateTime.UtcNow - UNIXSTARTTIME);
                        DataRow timeStampRow = new DataRow();
                        timeStampRow.Type = Code.TimeStamp;
                        timeStampRow.Time = ts.TotalSeconds;
                        timeStampRow.Data = BitConverter.GetBytes(0);
                        dataRowList.Add(timeStampRow);
                    }
                }
                    
                else
                {
                    /* Loop until all bytes are read */
                    /* Start of parsing the payload in anticipation of embedded EXCODE fields. */
                    
                    for (i = 0; i < payload.Length; )
                    {
                        /*Each sequence starts with EXCODE bytes */
                        /* Check for EXCODE */
                        while (payload[i] == EXCODE_BYTE)
                        {
                            // Each EXCODE byte in front of a code is skipped; j counts them.
                            i++;
                            j++;
                            continue;
                        }
                        
                        /* Parse the CODE */
                        code = payload[i++];

                        /* If this is one of the Multi-byte codes, then parse the VALUE's length. */
                        if (code > MULTI_BYTE_CODE_THRESHOLD)
                            valueLength = payload[i++];
                        else
                            valueLength = 1;

                        /* Parse the VALUE for the specified 'code' into the local variables above */
                        tempDataRow.Type = (Code)code;
                        // Each row is stamped with the parse time in UTC seconds since 1970, not
                        // with any time sent by the device.
                        TimeSpan ts = (DateTime.UtcNow - UNIXSTARTTIME);
                        double timeDouble = ts.TotalSeconds;
                        tempDataRow.Time = timeDouble;
                        tempDataRow.Data = new byte[valueLength];
                        try
                        {
                            // When the length byte points past the end of the payload, Array.Copy
                            // throws ArgumentException; it is logged and the row keeps its
                            // zero-filled data array.
                            Array.Copy(payload, i, tempDataRow.Data, 0, valueLength);
                        } catch (ArgumentException)
                        {
                            Console.WriteLine("ParsePayload: Argument exception!");

                        }
                        i += valueLength;

                        // HeartRate rows from the device are neither forwarded nor processed
                        // further; HeartRate rows come only from the software RR path below.
                        if (tempDataRow.Type != Code.HeartRate)
                        {
                            dataRowList.Add(tempDataRow);
                            if (tempDataRow.Type == Code.EGOTrim)
                            {
                                if (Connector.isTrimByteNeeded == true)
                                {
                                    // The trim byte goes out at most once: trimByteSent blocks
                                    // repeats, and attemptToSendTrimCommand sets it only for a
                                    // value in range.
                                    byte trimValue = (byte)(tempDataRow.Data[0] & 0xFF);
                                    if (Connector.trimByteSent == false) attemptToSendTrimCommand(trimValue);
                                }

                            }
                            if (tempDataRow.Type == Code.PoorSignal)
                            {
                                // A full 512-sample copy of channel 1 replaces poorSignal with the
                                // software bad-wave value; with fewer samples, BMD devices invert
                                // the firmware value, so 200 becomes 0 and any other value becomes
                                // 200.
                                poorSignal = tempDataRow.Data[0];
                                fw_poorSignal = poorSignal;
                                if(Connector.raw_ch1.CopyOut(Connector.raw_ch1_ps, Connector.raw_ch1_ps.Length) == Connector.raw_ch1_ps.Length)
                                {
                                    this.eSenseCh1.calcPS_and_eSense(Connector.raw_ch1_ps, fw_poorSignal, this.sensorType, Connector.isFunctionEEG);
                                    poorSignal = (byte)this.eSenseCh1.badWaveDetected;

                                    if (Connector.isTwoChannel)
                                    {
                                        // The second channel only updates eSenseCh2; its result
                                        // does not change poorSignal.
                                        if(Connector.raw_ch2.CopyOut(Connector.raw_ch2_ps, Connector.raw_ch2_ps.Length) == Connector.raw_ch2_ps.Length)
                                        {
                                            this.eSenseCh2.calcPS_and_eSense(Connector.raw_ch2_ps, fw_poorSignal, this.sensorType, Connector.isFunctionEEG);
                                        }
                                    }
                                } else if (Connector.isBMD100 == true || Connector.isBMD101 == true)
                                {
                                    if (fw_poorSignal == 200)
                                        poorSignal = 0;
                                    else
                                        poorSignal = 200;
                                }

                               // For BMD devices the emitted PoorSignal row carries the software
                               // value instead of the firmware byte.
                               if (Connector.isBMD100 == true  || Connector.isBMD101 == true)
                                    tempDataRow.Data[0] = poorSignal;

                                if (this.eSense_inSW_Enabled == true)
                                {
                                    if (poorSignal >= 128)
                                    { // Device not touching skin. Delay reporting for awhile
                                        // Losing contact restarts the five-row wait before
                                        // software eSense values are reported again.
                                        this.eSenseOnHead_cnt = 0;
                                        this.eSenseReporting = false;
                                    }
                                    else
                                    {
                                        if (this.eSenseOnHead_cnt < 4) this.eSenseOnHead_cnt++;
                                        else this.eSenseReporting = true;
                                    }

                                    // Only two-channel devices get software Attention and
                                    // Meditation rows, and a value of 0 is not emitted.
                                    if (Connector.isTwoChannel == true && this.eSenseReporting)
                                    {

                                        if (this.eSenseCh1.eSenseAtt.ESENSE_getValue() != 0)
                                        {
                                        //attention as an additional message
                                            DataRow attentionRow = new DataRow();
                                            attentionRow.Type = Code.Attention;
                                            attentionRow.Time = timeDouble;
                                            byte[] attentionData = new byte[1];
                                            attentionData[0] = this.eSenseCh1.eSenseAtt.ESENSE_getValue();
                                            attentionRow.Data = attentionData;
                                            dataRowList.Add(attentionRow);
                                            this.eSenseAtt = this.eSenseCh1.eSenseAtt.ESENSE_getValue();
                                        }

                                        if (this.eSenseCh1.eSenseMed.ESENSE_getValue() != 0)
                                        {
                                            DataRow meditationRow = new DataRow();
                                            meditationRow.Type = Code.Meditation;
                                            meditationRow.Time = timeDouble;
                                            byte[] meditationData = new byte[1];
                                            meditationData[0] = this.eSenseCh1.eSenseMed.ESENSE_getValue();
                                            meditationRow.Data = meditationData;
                                            dataRowList.Add(meditationRow);
                                            this.eSenseMed = this.eSenseCh1.eSenseMed.ESENSE_getValue();
                                        }
                                        
                                    }
                                }
                            }
                            else if (tempDataRow.Type == Code.Attention || tempDataRow.Type == Code.Meditation)
                            {
                                // The Appreciation updates return whether new arousal, liking and
                                // heart-touching values should be sent; either update returning
                                // true emits all three.
                                bool sendAppreciationMsg = false;
                                bool sendAppraisalMsg = false;
                                if (tempDataRow.Type == Code.Attention)
                                {
                                    this.eSenseAtt = tempDataRow.Data[0];
                                    if (Connector.appreciationEnabled)
                                        sendAppraisalMsg = Connector.appreciation.update_att(this.eSenseAtt, poorSignal);
                                }
                                if (tempDataRow.Type == Code.Meditation)
                                {
                                    this.eSenseMed = tempDataRow.Data[0];
                                    if (Connector.appreciationEnabled)
                                        sendAppreciationMsg = Connector.appreciation.update_med(this.eSenseMed, poorSignal);
                                }
                                if (Connector.appreciationEnabled)
                                {
                                    if (sendAppreciationMsg || sendAppraisalMsg)
                                    {
                                        // Each of the three results is sent as the first four
                                        // bytes BitConverter.GetBytes returns, in the machine's
                                        // byte order.
                                        byte[] arousalBytes = BitConverter.GetBytes(Connector.appreciation.getLastArousal());
                                        DataRow arousalRow = new DataRow();
                                        arousalRow.Type = Code.Arousal;
                                        arousalRow.Time = timeDouble;
                                        byte[] arousalData = new byte[4];
                                        arousalData[0] = arousalBytes[0]; arousalData[1] = arousalBytes[1]; arousalData[2] = arousalBytes[2]; arousalData[3] = arousalBytes[3];
                                        arousalRow.Data = arousalData;
                                        
                                        dataRowList.Add(arousalRow);

                                        byte[] likingBytes = BitConverter.GetBytes(Connector.appreciation.getLastLiking());
                                        DataRow likingRow = new DataRow();
                                        likingRow.Type = Code.Liking;
                                        likingRow.Time = timeDouble;
                                        byte[] likingData = new byte[4];
                                        likingData[0] = likingBytes[0]; likingData[1] = likingBytes[1]; likingData[2] = likingBytes[2]; likingData[3] = likingBytes[3];
                                        likingRow.Data = likingData;
                                        dataRowList.Add(likingRow);

                                        byte[] heartTouchingBytes = BitConverter.GetBytes(Connector.appreciation.getLastHeartTouching());
                                        DataRow heartTouchingRow = new DataRow();
                                        heartTouchingRow.Type = Code.HeartTouching;
                                        heartTouchingRow.Time = timeDouble;
                                        byte[] heartTouchingData = new byte[4];
                                        heartTouchingData[0] = heartTouchingBytes[0];
                                        heartTouchingData[1] = heartTouchingBytes[1];
                                        heartTouchingData[2] = heartTouchingBytes[2];
                                        heartTouchingData[3] = heartTouchingBytes[3];
                                        heartTouchingRow.Data = heartTouchingData;
                                        dataRowList.Add(heartTouchingRow);
                                    }
                                }

                                // A requested report is served at most once: the flag is cleared
                                // even when no appreciation value is ready.
                                if (Connector.triggerAppreciationReport)
                                {
                                    if (Connector.appreciation.isAppreciationReady())
                                    {
                                        byte[] appreciationBytes = BitConverter.GetBytes(Connector.appreciation.getAppreciation());
                                        DataRow appreciationRow = new DataRow();
                                        appreciationRow.Type = Code.Appreciation;
                                        appreciationRow.Time = timeDouble;
                                        byte[] appreciationData = new byte[4];
                                        appreciationData[0] = appreciationBytes[0]; appreciationData[1] = appreciationBytes[1]; appreciationData[2] = appreciationBytes[2]; appreciationData[3] = appreciationBytes[3];
                                        appreciationRow.Data = appreciationData;
                                        dataRowList.Add(appreciationRow);
                                    }
                                    Connector.triggerAppreciationReport = false;
                                }

                            }
                            

                            // disable the SW blink detection is there is a blink message from the BMD101
                            if (tempDataRow.Type == Code.Blink || (tempDataRow.Type == Code.EGOTrim && Connector.blinkEnabled == true))
                            {
                                // we don't care the trim byte is set to always give out status message, 
                                // just get rid of bits
                                Connector.blinkEnabled = false;
                                // After this, software blink detection stays off until
                                // SetBlinkDetectionEnabled(true) is called again.
                                myConnector.writeToLog("Info", "SW Blink detection disabled.");
                            }

                            if(tempDataRow.Type == Code.RawMSWithoutTimeStampNew || 
                                tempDataRow.Type == Code.Raw)
                            {
                                // Raw samples are big-endian 16-bit values: bytes 0xFF 0x38 give
                                // (0xFF << 8) + 0x38 = 65336, which the Int16 cast turns into
                                // -200.
                                Connector.raw_ch1.Add((Int16)((tempDataRow.Data[0] << 8) + tempDataRow.Data[1]));
                                if (tempDataRow.Type == Code.RawMSWithoutTimeStampNew)
                                {
                                    // The two-channel raw code carries channel 2 in bytes 2 and 3.
                                    Connector.raw_ch2.Add((Int16)((tempDataRow.Data[2] << 8) + tempDataRow.Data[3]));
                                }

                                // Idle profile collection needs tf_me_CalcBufferSize consecutive
                                // usable samples, where a poorSignal under 29 or exactly 64 counts
                                // as usable.
                                if (Connector.idleProfileCollecting)
                                {
                                    if (poorSignal < 29 || poorSignal == 64)
                                    {
                                        Connector.tf_me_CalcBufferCounter++;
                                        // Progress is the floored share of the 30720 samples in
                                        // percent, so 15360 samples give 50.
                                        int progress = (int)Math.Floor((double)Connector.tf_me_CalcBufferCounter / (double)Connector.tf_me_CalcBufferSize * 100.0);
                                        if (progress > 100) progress = 100;
                                        if (progress == 100)
                                        {
                                            // had received enough raw sample as ref profile baseline
                                            Connector.raw_ch1.CopyOut(Connector.tf_me_CalcBuffer, Connector.tf_me_CalcBufferSize);

                                            Connector.idleProfileCollecting = false;
                                            Connector.idleProfilePendingUse = true;
                                            myConnector.writeToLog("finished collecting idle profile. the profile is to be plugged in");
                                            saveEEGProfile(idleProfileSubjectId, idleProfileTaskId, tf_me_CalcBuffer);
                                            Connector.tf_me_CalcBufferCounter = 0;
                                        }

                                        // IdleProfileProgress is raised only when the whole-number
                                        // percentage changes.
                                        if (Connector.idleProfileLastProgress != progress)
                                        {
                                            myConnector.IdleProfileProgress(this, new IdleProfileEventArgs(progress));
                                            Connector.idleProfileLastProgress = progress;
                                        }
                                    }
                                    else
                                    { // this sample is not usable, throw away previous calcbuffer and restart
                                        Connector.tf_me_CalcBufferCounter = 0;
                                    }

                                }

                                if (Connector.familiarityEnabled == true || Connector.mentaleffortEnabled == true)
                                {

                                    if (poorSignal < 29 || poorSignal == 64)
                                    {
                                        // Appending the profile puts 30720 baseline samples into
                                        // raw_ch1, and setting both counters to 30720 makes the
                                        // very next good sample trigger a window.
                                        if (Connector.idleProfilePendingUse == true)
                                        {
                                            Connector.idleProfilePendingUse = false;
                                            // prepend the idle profile to the raw sample buffer
                                            for (int f = 0; f < tf_me_CalcBufferSize; f++)
                                                Connector.raw_ch1.Add(Connector.tf_me_CalcBuffer[f]);

                                            Connector.tf_me_SlideWindowTrigger = Connector.tf_me_CalcBufferSize;
                                            Connector.tf_me_CalcBufferCounter = Connector.tf_me_CalcBufferSize;
                                            myConnector.writeToLog("Idle Profile plugged in");

                                        }

                                        // The fill counter saturates at the window size, while the
                                        // slide trigger counts good samples since the last window.
                                        if (Connector.tf_me_CalcBufferCounter < Connector.tf_me_CalcBufferSize) Connector.tf_me_CalcBufferCounter++;
                                        Connector.tf_me_SlideWindowTrigger++;
                                        if (Connector.tf_me_CalcBufferCounter >= Connector.tf_me_CalcBufferSize &&
                                            Connector.tf_me_SlideWindowTrigger >= Connector.tf_me_SlideWindowSize)
                                        {
                                            myConnector.writeToLog("ME / F window triggered");
                                            Connector.tf_me_SlideWindowTrigger = 0;
                                            Connector.tf_me_SlideWindow_sn++;
                                            // tf_me_CalcEnabled is the handshake with CalcThread:
                                            // if it is still true, the previous window is still
                                            // being calculated, so this window is skipped.
                                            if (Connector.tf_me_CalcEnabled)
                                            {
                                                myConnector.writeToLog("Info", "TF_ME calc window skipped");
                                                myConnector.writeToLog("ME / F still calculating");
                                            }
                                            else
                                            {
                                                // Results published here come from the window
                                                // scheduled at the previous trigger, so each index
                                                // trails by one step; an index of exactly 0 is not
                                                // reported.
                                                if (Connector.tf_me_MentalEffortIndexReady)
                                                {
                                                    Connector.tf_me_MentalEffortIndexReady = false;
                                                    if (Connector.tf_me_MentalEffortIndex == 0)
                                                        myConnector.writeToLog("ME is 0");
                                                    else
                                                    {
                                                        myConnector.writeToLog("ME to be given out");

                                                        // The double index is sent as its 8 BitConverter
                                                        // bytes in machine order.
                                                        byte[] mentalEffortBytes = BitConverter.GetBytes(Connector.tf_me_MentalEffortIndex);
                                                        DataRow mentalEffortRow = new DataRow();
                                                        mentalEffortRow.Type = Code.MentalEffort;
                                                        mentalEffortRow.Time = timeDouble;
                                                        byte[] mentalEffortData = new byte[8];
                                                        mentalEffortData[0] = mentalEffortBytes[0];mentalEffortData[1] = mentalEffortBytes[1];
                                                        mentalEffortData[2] = mentalEffortBytes[2];mentalEffortData[3] = mentalEffortBytes[3];
                                                        mentalEffortData[4] = mentalEffortBytes[4];mentalEffortData[5] = mentalEffortBytes[5];
                                                        mentalEffortData[6] = mentalEffortBytes[6];mentalEffortData[7] = mentalEffortBytes[7];
                                                        mentalEffortRow.Data = mentalEffortData;
                                                        dataRowList.Add(mentalEffortRow);
                                                    }
                                                }

                                                if (Connector.tf_me_FamiliarityIndexReady)
                                                {
                                                    Connector.tf_me_FamiliarityIndexReady = false;
                                                    if (Connector.tf_me_FamiliarityIndex == 0)
                                                        myConnector.writeToLog("F is 0");
                                                    else
                                                    {
                                                        myConnector.writeToLog("F to be given out");
                                                        byte[] familiarityBytes = BitConverter.GetBytes(Connector.tf_me_FamiliarityIndex);
                                                        DataRow familiarityRow = new DataRow();
                                                        familiarityRow.Type = Code.Familiarity;
                                                        familiarityRow.Time = timeDouble;
                                                        byte[] familiarityData = new byte[8];
                                                        familiarityData[0] = familiarityBytes[0];familiarityData[1] = familiarityBytes[1];
                                                        familiarityData[2] = familiarityBytes[2];familiarityData[3] = familiarityBytes[3];
                                                        familiarityData[4] = familiarityBytes[4];familiarityData[5] = familiarityBytes[5];
                                                        familiarityData[6] = familiarityBytes[6];familiarityData[7] = familiarityBytes[7];
                                                        familiarityRow.Data = familiarityData;
                                                        dataRowList.Add(familiarityRow);
                                                    }
                                                }

                                                if (Connector.familiarityEnabled == true || Connector.mentaleffortEnabled == true)
                                                {
                                                    // prepare the buffer for the new window
                                                    Connector.raw_ch1.CopyOut(Connector.tf_me_CalcBuffer, Connector.tf_me_CalcBufferSize);

                                                    Connector.tf_me_CalcWindow_sn = Connector.tf_me_SlideWindow_sn;
                                                    Connector.tf_me_sensorType = this.sensorType;
                                                    Connector.tf_me_CalcEnabled = true;
                                                    myConnector.writeToLog("ME / F calculation pending");
                                                    myConnector.writeToLog("Info", "TF_ME calc window scheduled");
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A bad sample restarts the window count, except while a
                                        // profile is waiting to be appended, because that append
                                        // fills the counters anyway.
                                        if (Connector.idleProfilePendingUse != true)
                                        {// ignore if still waiting to plug in idle avg
                                            Connector.tf_me_CalcBufferCounter = 0;
                                            Connector.tf_me_SlideWindowTrigger = 0;
                                        }
                                    }
                                }
                            }

                            if (Connector.blinkEnabled == true)
                            {
                                if (tempDataRow.Type == Code.RawMSWithoutTimeStampNew || 
                                    tempDataRow.Type == Code.Raw)
                                {
                                    // Blink detection runs on channel 1 only; BMD sensors pass the
                                    // firmware poor signal with mode 1, others the software value
                                    // with mode 0.
                                    rawValue = (Int16)((tempDataRow.Data[0] << 8) + tempDataRow.Data[1]);
                                    if (this.sensorType == TGsensorType.BMD)
                                    {
                                        blinkStrength = blinkDetector.Detect(this.fw_poorSignal, rawValue, 1);
                                    }
                                    else {
                                        blinkStrength = blinkDetector.Detect(poorSignal, rawValue, 0);
                                    }

                                    if (blinkStrength > 0)
                                    {
                                        DataRow blinkRow = new DataRow();
                                        blinkRow.Type = Code.Blink;
                                        blinkRow.Time = timeDouble;
                                        byte[] blinkData = new byte[1];
                                        blinkData[0] = blinkStrength;
                                        blinkRow.Data = blinkData;
                                        dataRowList.Add(blinkRow);
                                    }
                                }
                            } // blink_enabled

                            // Respiration uses only Raw rows from EKG devices, treats poorSignal
                            // under 128 as usable, and follows the same schedule-then-publish
                            // handshake with CalcThread over a 32768-sample window stepped every
                            // 5461 samples.
                            if(Connector.isFunctionEKG == true && Connector.respirationEnabled)
                            {
                                if(tempDataRow.Type == Code.Raw)
                                {
                                   if(poorSignal < 128)
                                    {
                                        if(Connector.respRate_CalcBufferCounter < Connector.respRate_CalcBufferSize)
                                        {
                                            Connector.respRate_CalcBufferCounter++;
                                        }

                                        Connector.respRate_SlideWindowTrigger++;
                                        if(Connector.respRate_CalcBufferCounter >= Connector.respRate_CalcBufferSize && 
                                            Connector.respRate_SlideWindowTrigger >= Connector.respRate_SlideWindowSize)
                                        {
                                            Connector.respRate_SlideWindowTrigger = 0;
                                            Connector.respRate_SlideWindow_sn++;
                                            if (Connector.respRate_CalcEnabled)
                                            {
                                                myConnector.writeToLog("Info", "respRate calc window skipped");
                                            }
                                            else
                                            {
                                                if(Connector.respRate_resultReady)
                                                {
                                                    Connector.respRate_resultReady = false;
                                                    // A zero result is withheld; CalcThread already
                                                    // marked negative results as not ready.
                                                    if (Connector.respRate_result != 0)
                                                    {
                                                        byte[] respiratoryRateBytes = BitConverter.GetBytes(Connector.respRate_result);
                                                        DataRow respiratoryRateRow = new DataRow();
                                                        respiratoryRateRow.Type = Code.RespiratoryRate;
                                                        respiratoryRateRow.Time = timeDouble;
                                                        byte[] respiratoryRateData = new byte[8];
                                                        respiratoryRateData[0] = respiratoryRateBytes[0];respiratoryRateData[1] = respiratoryRateBytes[1];
                                                        respiratoryRateData[2] = respiratoryRateBytes[2];respiratoryRateData[3] = respiratoryRateBytes[3];
                                                        respiratoryRateData[4] = respiratoryRateBytes[4];respiratoryRateData[5] = respiratoryRateBytes[5];
                                                        respiratoryRateData[6] = respiratoryRateBytes[6];respiratoryRateData[7] = respiratoryRateBytes[7];
                                                        respiratoryRateRow.Data = respiratoryRateData;
                                                        dataRowList.Add(respiratoryRateRow);
                                                    }
                                                }
                                                Connector.raw_ch1.CopyOut(Connector.respRate_CalcBuffer, respRate_CalcBufferSize);
                                                Connector.respRate_CalcWindow_sn = Connector.respRate_SlideWindow_sn;
                                                Connector.respRate_sensorType = this.sensorType;
                                                Connector.respRate_CalcEnabled = true;
                                                myConnector.writeToLog("Info", "respRate calc window scheduled");
                                            }
                                        }
                                    } else
                                    {
                                        // A bad sample restarts both the fill count and the step
                                        // count, so a full good window is needed again.
                                        Connector.respRate_CalcBufferCounter = 0;
                                        Connector.respRate_SlideWindowTrigger = 0;
                                    }
                                }

                            }

                            // Heart rate, RR interval, energy level, heart age and EKG
                            // personalization are fed only while software blink detection is off.
                            if (Connector.blinkEnabled == false)
                            {
                                if (tempDataRow.Type == Code.Raw)
                                {
                                    if (Connector.ekgPersonalizationEnabled)
                                    {
                                        // Every raw sample goes to the EKG buffer with the
                                        // firmware poor signal; EkgSenseManager.addSample decides
                                        // which samples it keeps.
                                        Connector.ekgSenseMan.addSample(
                                            (short)((tempDataRow.Data[0] << 8) +  // type cast also does the signed conversion for us
                                                tempDataRow.Data[1]), fw_poorSignal);
                                    }

                                    // Here a firmware poor signal of exactly 200 counts as good
                                    // contact, the value the BMD mapping above turns into 0.
                                    if (fw_poorSignal == 200)
                                    {
                                        int rr = hrv.AddData((short)((tempDataRow.Data[0] << 8) + tempDataRow.Data[1])); // type cast also does the signed conversion for us
                                        // The result of hrv.AddData is divided by 0.512 and
                                        // rounded, so 410 becomes 410 / 0.512 = 800.78 and then
                                        // 801; a result that rounds to 0 or below emits nothing.
                                        rr = (int)Math.Floor(rr / 0.512 + 0.5);
                                        if (rr > 0)
                                        {
                                            DataRow rrIntervalRow = new DataRow();
                                            rrIntervalRow.Type = Code.RrInterval;
                                            rrIntervalRow.Time = timeDouble;
                                            byte[] rrIntervalData = new byte[2];
                                            // The RR interval goes out big-endian in two bytes, so
                                            // 801 is sent as 0x03 0x21.
                                            rrIntervalData[0] = (byte)((rr >> 8) & 255);
                                            rrIntervalData[1] = (byte)(rr & 255);
                                            rrIntervalRow.Data = rrIntervalData;
                                            dataRowList.Add(rrIntervalRow);

                                            // The (byte) cast keeps only the low 8 bits of the
                                            // rounded rate.
                                            int hr = (int)Math.Floor((60.0 / (rr / 1000.0)) + 0.5); // 60 seconds, eg, 0.8 s per rr, 75 bpm
                                            DataRow heartRateRow = new DataRow();
                                            heartRateRow.Type = Code.HeartRate;
                                            heartRateRow.Time = timeDouble;
                                            byte[] heartRateData = new byte[1];
                                            heartRateData[0] = (byte)(hr);
                                            heartRateRow.Data = heartRateData;
                                            dataRowList.Add(heartRateRow);

                                            if (Connector.energyLevelEnabled)
                                            {
                                                // newer code, energy
                                                int energyLevel = relaxationLevel.addInterval(rr, fw_poorSignal);
                                                // RelaxationLevel gets every interval with the
                                                // firmware poor signal and yields a row only when it
                                                // returns a positive level.
                                                if (energyLevel > 0)
                                                {
                                                    // report energy level result
                                                    DataRow relaxationLevelRow = new DataRow();
                                                    relaxationLevelRow.Type = Code.RelaxationLevel;
                                                    relaxationLevelRow.Time = timeDouble;
                                                    byte[] relaxationLevelData = new byte[1];
                                                    relaxationLevelData[0] = (byte)(energyLevel);
                                                    relaxationLevelRow.Data = relaxationLevelData;
                                                    dataRowList.Add(relaxationLevelRow);
                                                }
                                            }

                                            if (Connector.heartAgeEnabled)
                                            {
                                                // heartage code
                                                double heartAge_Result = heartAge.addInterval(rr, fw_poorSignal, Connector.userAge, Connector.heartAgeFileName);
                                                // Heart age is one-shot: the first positive result
                                                // is reported and heartAgeEnabled is cleared, so
                                                // GetHeartAge has to be called again for another
                                                // result.
                                                if (heartAge_Result > 0.0)
                                                {
                                                    // report heart age result
                                                    heartAgeEnabled = false;
                                                    DataRow heartAgeRow = new DataRow();
                                                    heartAgeRow.Type = Code.HeartAge;
                                                    heartAgeRow.Time = timeDouble;
                                                    byte[] heartAgeData = new byte[1];
                                                    heartAgeData[0] = (byte)(heartAge_Result);
                                                    heartAgeRow.Data = heartAgeData;
                                                    dataRowList.Add(heartAgeRow);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    { // the input packet is not good
                                        // A sample without good contact resets the HRV state and
                                        // passes a zero interval to the relaxation and heart-age
                                        // calculators.
                                        hrv.Reset();
                                        relaxationLevel.addInterval(0, fw_poorSignal);
                                        heartAge.addInterval(0, 0, 0, "null");
                                    }
                                }
                            }
                        }
                    }
                }

                // Lastly: check to see if we have any messages:
                lock (myConnector.errMsgdataRows)
                {
                    // Error rows from scheduleErrorMessage ride on whatever payload is parsed
                    // next, then the queue is emptied; the lock keeps caller threads from adding
                    // rows while it is drained.
                    for (int i1 = 0; i1 < myConnector.errMsgdataRows.Count; i1++)
                    {
                        dataRowList.Add(myConnector.errMsgdataRows[i1]);
                    }
                    myConnector.errMsgdataRows.Clear();
                }
                return dataRowList.ToArray();
            }

        }

        public class DeviceEventArgs : EventArgs
        {
            public DeviceEventArgs(Device device)
            {
                this.Device = device;
            }
            public Device Device;
        }

        public class ConnectionEventArgs : EventArgs
        {
            public ConnectionEventArgs(Connection connection)
            {
                this.Connection = connection;
            }
            public Connection Connection;
        }

        public class PortEventArgs : EventArgs
        {
            public string PortName;

            public PortEventArgs(string portName)
            {
                PortName = portName;
            }
        }
        public class IdleProfileEventArgs : EventArgs
        {
            /// <summary>
            /// Percentage of the idle profile collected, 0 to 100.
            /// </summary>
            public int Progress;

            public IdleProfileEventArgs(int progress)
            {
                Progress = progress;
            }
        }

        /// <summary>
        /// Every event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event EventHandler<PortEventArgs> DeviceFound = (a, b) => { };
        public event EventHandler<EventArgs> DeviceNotFound = (a, b) => { };

        public event EventHandler<ConnectionEventArgs> DeviceValidating = (a, b) => { };

        public event EventHandler<DeviceEventArgs> DeviceConnected = (a, b) => { };
        public event EventHandler<EventArgs> DeviceConnectFail = (a, b) => { };

        /// <summary>
        /// Static, so EKG results raised by EkgTimer and EkgSenseManager reach the subscribers of
        /// every Connector.
        /// </summary>
        public static event EventHandler<EKGPersonalizationEventArgs> EKGPersonalizationEvent = (a, b) => { };

        public event EventHandler<DeviceEventArgs> DeviceDisconnected = (a, b) => { };

        public event EventHandler<IdleProfileEventArgs> IdleProfileProgress = (a, b) => { };

        /// <summary>
        /// Formats with String.Format and forwards to the typed overload, so ("Info", "Found ports:
        /// {0}", "COM3 ") logs "Found ports: COM3 " at Info level.
        /// </summary>
        private void writeToLog(string type, string s, params object[] args)
        {
            s = String.Format(s, args);
            writeToLog(type, s);
        }

        /// <summary>
        /// Routes a typed message: outside Unity mode the type picks the NLog level and any type
        /// other than Info, Debug or Trace is dropped; in Unity mode every type goes to the SDK log
        /// file when useSDKLog is on.
        /// </summary>
        public void writeToLog(string type, string s)
        {
            if (!isUnity)
            {
                if (type == "Info")
                {
                    logger.Info(s);
                }
                if (type == "Debug")
                {
                    logger.Debug(s);
                }
                if (type == "Trace")
                {
                    logger.Trace(s);
                }
            }
            else
            {
                if (useSDKLog)
                {
                    writeToLog(s, false);
                    
                }
            }
        }

        /// <summary>
        /// Appends to the SDK log file with a local-time prefix. New text joins the pending list
        /// first, and lines are written oldest first; if a write throws, the rest stay pending and
        /// are retried with the next message. Empty messages are ignored.
        /// </summary>
        private void writeToLog(string s, bool nonewline)
        {
            if (!useSDKLog)
            {
                return;
            }
            if (s == "" )
            {
                return;
            }
            // Locking the list serialises log writes coming from the find, read, calc and caller
            // threads.
            lock (buffer)
            {
                buffer.Add(s);
                while(buffer.Count != 0)
                {
                    try
                    {
                        System.IO.File.AppendAllText(logFileName, "[" + DateTime.Now.ToLongTimeString() + "] " + buffer[0] + ((nonewline) ? "" : "\r\n"));
                    } catch (Exception)
                    {
                        break;
                    } // exception occured
                    if (buffer.Count != 0)
                    {
                        buffer.RemoveAt(0);
                    }
                }
            }

        }

        /// <summary>
        /// Untyped messages go to the SDK log file in both modes, not to NLog.
        /// </summary>
        private void writeToLog(string s)
        {
            writeToLog(s, false);
        }

        /// <summary>
        /// Lines not yet written to the SDK log file; field initialisers run before the constructor
        /// body, so the list exists for the constructor's first log call.
        /// </summary>
        private List<string> buffer = new List<string>();

        /// <summary>
        /// Sets up logging, the port lists and the shared algorithm state, and starts the find,
        /// read and calc threads; the find and read threads loop with nothing to do until Connect,
        /// ConnectScan or Find queue ports.
        /// </summary>
        public Connector(bool isUnity) 
        {
            // Each new Connector starts a fresh SDK log file; a failed delete is ignored and
            // logging then appends to the existing file.
            if (File.Exists(logFileName))
            {
                try
                {
                    File.Delete(logFileName);
                } catch (Exception)
                {
                    
                }
                
            }
            this.isUnity = isUnity;
            writeToLog("New connector - start (isUnity? " + isUnity + " )");
            if (!isUnity)
            {
                logger = NLog.LogManager.GetCurrentClassLogger();
            }
            errMsgdataRows = new List<DataRow>();
            thinkGearPorts = new List<Connection>();
            portsToConnect = new List<Connection>();
            activePortsList = new List<Connection>();
            deviceList = new List<Device>();


            StartThreads(false);

            writeToLog("Info", "ThinkGear DLL Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            writeToLog("Info", "Connector initialized.");
            writeToLog("Trace", "Default baudrate: {0}", DEFAULT_BAUD_RATE);
            writeToLog("Trace", "Disconnect timeout: {0} ms", DISCONNECT_TIMER);
            writeToLog("Trace", "Read timeout: {0}", READ_TIMEOUT);

            // start with TF_ME
            mentalEffort = new MentalEffort();
            familiarity = new Familiarity();

            eSenseBufferSize = 512; // 1 second
            eSense1_Buffer = new double[eSenseBufferSize];
            eSense2_Buffer = new double[eSenseBufferSize];
            eSenseBufferTemp = new double[eSenseBufferSize];
            eSenseEmptyImaginaryBuffer = new double[eSenseBufferSize];
            eSenseBufferCounter = 0;

            appreciation = new Appreciation();
            Connector.appreciationEnabled = false;
            Connector.triggerAppreciationReport = false;

            // Channel ring buffers created with 32768, the respiration window size; raw_ch1_ps and
            // raw_ch2_ps take 512-sample copies for the poor-signal calculation, which runs only
            // when CopyOut reports all 512.
            raw_ch1 = new CircBuf(32768, this);
            raw_ch1_ps = new Int16[512]; // for poorsignal input

            raw_ch2 = new CircBuf(32768, this);
            raw_ch2_ps = new Int16[512]; // for poorsignal input

            respiratoryRate = new RespiratoryRate();
            respiratoryRateValue = 0;

            // bring up respFreq
            respRate_CalcBuffer = new short[respRate_CalcBufferSize];
            // Window counters start empty, so the first respiration window needs a full 32768 good
            // samples.
            respRate_CalcBufferCounter = 0;
            respRate_CalcWindow_sn = 0;
            respRate_CalcEnabled = false;
            respRate_result = 0;
            respRate_resultReady = false;
            respRate_SlideWindowTrigger = 0;
            respRate_SlideWindow_sn = 0;
            respRate_sensorType = TGsensorType.TGAM;
            // bring up BT_ME/F
            tf_me_CalcBuffer = new short[tf_me_CalcBufferSize];
            tf_me_CalcBufferCounter = 0;
            tf_me_CalcWindow_sn = 0;
            tf_me_CalcEnabled = false;
            tf_me_MentalEffortIndex = 0;
            tf_me_MentalEffortIndexReady = false;
            tf_me_FamiliarityIndex = 0;
            tf_me_FamiliarityIndexReady = false;
            tf_me_SlideWindowTrigger = 0;
            tf_me_SlideWindow_sn = 0;
            // The calc thread polls the respRate_CalcEnabled and tf_me_CalcEnabled flags that
            // ParsePayload sets on the read thread.
            StartCalcThread();

            heartAge = new HeartAge();
            heartRiskAware = new HeartRiskAware();
            ekgSenseMan = new EkgSenseManager();

            pos_buffer = new double[20];
            pos_counter = 0;
            pos_index = 0;
            writeToLog("New connector - end");
        }

        /// <summary>
        /// Uses NLog for typed messages, the non-Unity mode.
        /// </summary>
        public Connector() : this(false)
        {

        }

        private void setEKGPersonalizationEvent()
        {

        }

        /// <summary>
        /// The finalizer stops all threads and closes every active port through Close.
        /// </summary>
        ~Connector()
        {
            writeToLog("Calling Close() from the destructor of Connector");
            writeToLog("Info", "Connector closing.");
            Close();
        }

        #region Public Members

        public State GetState()
        {
            return state;
        }

        public Connection[] AvailableConnections
        {
            get { return this.thinkGearPorts.ToArray(); }
        }

        /// <summary>
        /// True while a find-mode scan still has ports to probe; IsScanning is the same test for a
        /// connect-mode scan.
        /// </summary>
        public bool IsRefreshing
        {
            get { return this.IsFinding && this.portsToConnect.Count > 0; }
        }

        public bool IsScanning
        {
            get { return this.IsFinding == false && this.portsToConnect.Count > 0; }
        }

        /// <summary>
        /// Queues one port for FindThread in connect mode; if it yields rows on its first read it
        /// becomes the active connection.
        /// </summary>
        public void Connect(string portName)
        {
            this.writeToLog("connect");
            lock (this.portsToConnect)
            {
                this.portsToConnect.Add(new Connection(this, portName));
            }

            this.StartThreads(false);
        }

        /// <summary>
        /// Queues the port saved in LastComPort.txt first, then every available COM port not yet
        /// queued, and starts a connect-mode scan. FindThread probes them in that order and stops
        /// at the first that yields rows.
        /// </summary>
        public void ConnectScan()
        {
            // Keeps only a COMn name with n starting from 1; an unreadable or empty file gives an
            // empty match, and nothing is queued for it.
            Regex comMatcher = new Regex(@"COM[1-9][0-9]*");
            string lastPort = getLastComPort();
            String lastComMatch = comMatcher.Match(lastPort).ToString();
            writeToLog("Last com port matched with format");

            this.writeToLog("portsToConnect is " + ((portsToConnect == null) ? "null" : "not null"));
            lock (this.portsToConnect)
            {
                this.writeToLog("lock portsToConnect success");
                if (lastComMatch.Length != 0)
                {
                    this.portsToConnect.Add(new Connection(this, lastComMatch));
                    this.writeToLog("Last com port added");
                }

                String[] portNames = FindAvailablePorts();
                foreach (string portName in portNames)
                {
                    Connection tempConnection = new Connection(this, portName);
                    if (!this.portsToConnect.Exists(c => c.PortName == portName))
                    {
                        this.portsToConnect.Add(tempConnection);
                    }
                }
                this.writeToLog("All ports added");
            }

            this.writeToLog("Info", "Port scanning started.");
            this.StartThreads(false);
        }

        /// <summary>
        /// Same as ConnectScan(), but initialPort is tried before the saved port; those two are
        /// queued without a duplicate check, the available ports only when not already queued.
        /// </summary>
        public void ConnectScan(string initialPort)
        {
            Regex comMatcher = new Regex(@"COM[1-9][0-9]*");
            string lastPort = getLastComPort();

            string initComMatch = comMatcher.Match(initialPort).ToString();

            String lastComMatch = comMatcher.Match(lastPort).ToString();
            this.writeToLog("connectscan - initialport");
            lock (this.portsToConnect)
            {
                if (initComMatch.Length != 0)
                {
                    this.portsToConnect.Add(new Connection(this, initComMatch));
                }

                if (lastComMatch.Length != 0)
                {
                    this.portsToConnect.Add(new Connection(this, lastComMatch));
                }

                string[] portNames = FindAvailablePorts();
                foreach (string portName in portNames)
                {
                    Connection tempConnection = new Connection(this, portName);
                    if (!this.portsToConnect.Exists(c => c.PortName == portName))
                    {
                        this.portsToConnect.Add(tempConnection);
                    }
                }
            }

            this.writeToLog("Info", "Port scanning started at {0}.", initComMatch);
            this.StartThreads(false);
        }

        /// <summary>
        /// Returns the file's text, or an empty string when it cannot be read.
        /// </summary>
        private string getLastComPort()
        {
            string lastPort = "";
            try
            {
                lastPort = File.ReadAllText("LastComPort.txt");
                writeToLog("Last com port found: " + lastPort);
            }
            catch (Exception e)
            {
                writeToLog("Last com port not found. Exception: " + e.Message);
            }
            return lastPort;
        }

        /// <summary>
        /// FindThread writes it after a successful connect or find, so the next ConnectScan tries
        /// that port first.
        /// </summary>
        private void putLastComPort(string port)
        {
            File.WriteAllText("LastComPort.txt", port);
        }

        /// <summary>
        /// Clears the thread loop flags, so each thread exits after its current pass, stops the EKG
        /// timer and disconnects every active port.
        /// </summary>
        public void Close()
        {
            writeToLog("Connector closing.");
            this.ReadThreadEnable = false;
            this.FindThreadEnable = false;
            ekgSenseMan.timer.cancel();
            this.CalcThreadEnable = false;

            this.Disconnect();
        }

        /// <summary>
        /// FindThread checks the flag after each probed port; it is cleared when a scan pass
        /// starts, so only a call made during a pass has an effect.
        /// </summary>
        public void StopScan()
        {
            this.StopScanNow = true;
        }

        /// <summary>
        /// Iterates over a copy because Disconnect(Connection) removes entries from
        /// activePortsList.
        /// </summary>
        public void Disconnect()
        {
            this.writeToLog("Disconnecting");
            Connection[] portArray = this.activePortsList.ToArray();
            foreach (Connection port in portArray)
            {
                this.Disconnect(port);
            }
        }
        /// <summary>
        /// Acts only on a Device still in deviceList; its Connection is looked up by port name and
        /// may be missing, in which case only the device is removed.
        /// </summary>
        public void Disconnect(Device d)
        {
            if (this.deviceList.Contains(d))
            {
                int index = this.activePortsList.FindIndex(f => f.PortName == d.PortName);
                Connection c = null;
                if (index != -1)
                    c = this.activePortsList[index];
                this.DisconnectionCleanup(c, d);
            }
        }

        /// <summary>
        /// Read for each new RR interval in ParsePayload.
        /// </summary>
        public void StartEnergyLevel()
        {
            Connector.energyLevelEnabled = true;
        }

        public void StopEnergyLevel()
        {
            Connector.energyLevelEnabled = false;
        }

        #endregion

        #region heart age

        /// <summary>
        /// Arms a one-shot heart-age calculation that ParsePayload feeds with later RR intervals,
        /// this age and this file; it turns itself off after the first result.
        /// </summary>
        public void GetHeartAge(int age, String fileName)
        {
            Connector.userAge = age;
            Connector.heartAgeFileName = fileName;
            Connector.heartAgeEnabled = true;
        }

        public double GetHeartAgeStatus(String fileName)
        {
            return heartAge.progressHeartAge(fileName);
        }

        public double GetHeartRiskAware(String fileName)
        {
            return heartRiskAware.calculateHeartRiskAware(fileName);
        }

        public int ResetHeartAge(String fileName)
        {
            return heartAge.resetHeartAge(fileName);
        }
        #endregion

        /// <summary>
        /// Queues an error row whose data is the 4-byte Err_ID; it is delivered with the rows of
        /// the next parsed payload.
        /// </summary>
        private void scheduleErrorMessage(Code code, int Err_ID)
        {
            DataRow tempRow;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            tempRow = new DataRow();
            tempRow.Type = code;
            tempRow.Time = (DateTime.UtcNow - epoch).TotalSeconds;
            tempRow.Data = BitConverter.GetBytes(Err_ID);
            lock (this.errMsgdataRows)
            {
                this.errMsgdataRows.Add(tempRow);
            }
        }

        /// <summary>
        /// Message ids placed in EKGPersonalizationEventArgs by EkgTimer and EkgSenseManager.
        /// </summary>
        public static int MSG_EKG_IDENTIFIED = 268;
        public static int MSG_EKG_TRAINED = 269;
        public static int MSG_EKG_TRAIN_STEP = 270;
        public static int MSG_EKG_TRAIN_TOUCH = 271;

        // blink
        public const int ERR_MSG_BLINK_DETECT = 31;
        /// <summary>
        /// Before identification any enable request is accepted and checked again when ParsePayload
        /// identifies the device. After identification, EKG and many-channel devices refuse it and
        /// queue MSG_ERR_CFG_OVERRIDE with ERR_MSG_BLINK_DETECT. Returns the resulting state.
        /// </summary>
        public bool SetBlinkDetectionEnabled(bool enable_request)
        {
            if (enable_request == true)
            {
                if (Connector.isIdentified == true)
                {
                    if (Connector.isFunctionEKG || Connector.isManyChannel)
                    {
                        scheduleErrorMessage(Code.MSG_ERR_CFG_OVERRIDE, Connector.ERR_MSG_BLINK_DETECT);
                        this.writeToLog("Info", "OVERRIDE: BlinkDetect");
                        blinkEnabled = false;
                    }
                    else
                    {
                        this.writeToLog("Info", "enabled: BlinkDetect");
                        blinkEnabled = true;
                    }
                }
                else
                {
                    blinkEnabled = true;
                }
            }
            else
            {
                blinkEnabled = false;
            }
            return blinkEnabled;
        }

        public bool GetBlinkDetectionEnabled()
        {
            return blinkEnabled;
        }

#region Mental effort section
        /// <summary>
        /// Error ids carried in MSG_ERR_* rows; paired names share a value, so familiarity and task
        /// familiarity both report 32, and mental effort and task difficulty both report 33.
        /// </summary>
        public const int ERR_MSG_TASKFAMILIARITY = 32;
        public const int ERR_MSG_FAMILIARITY = 32;
        public const int ERR_MSG_MENTALEFFORT = 33;
        public const int ERR_MSG_TASKDIFFICULTY = 33;
        public const int ERR_MSG_POSITIVITY = 34;
        public const int ERR_MSG_RESPIRATIONRATE = 35;


        /// <summary>
        /// Returns false without change while an idle profile is being collected or when already
        /// enabled. Otherwise it needs MentalEffort provisioning and, once a device is known, a
        /// device that is neither EKG nor many-channel; after provisioning passes, positivity
        /// refuses it too. Refusals by provisioning or by device type queue an error row.
        /// </summary>
        public bool StartMentalEffort()
        {
            if (idleProfileCollecting == true || mentaleffortEnabled == true) return false;

            if (MentalEffort.isProvisioned() == false)
            {
                scheduleErrorMessage(Code.MSG_ERR_NOT_PROVISIONED, Connector.ERR_MSG_TASKDIFFICULTY);
                writeToLog("Info", "NOT PROVISIONED: Mental Effort");
                mentaleffortEnabled = false;
            }
            else if (Connector.isIdentified == true)
            { // if a device had already been identified
                if (Connector.isFunctionEKG || Connector.positivityEnabled || Connector.isManyChannel)
                { // positivity is still in-house stuff, not out yet
                    scheduleErrorMessage(Code.MSG_ERR_CFG_OVERRIDE, Connector.ERR_MSG_TASKDIFFICULTY);
                    writeToLog("Info", "OVERRIDE: Mental Effort");
                    mentaleffortEnabled = false;
                }
                else
                {
                    writeToLog("Info", "enabled: Mental Effort");
                    mentaleffortEnabled = true;
                }
            }
            else
            {// if the device had not been identified yet
                if (Connector.positivityEnabled)
                {
                    mentaleffortEnabled = false;
                }
                else
                {
                    mentaleffortEnabled = true;
                }
            }
            writeToLog("ME enabling " + (mentaleffortEnabled == true ? "succeeded" : "failed"));
            return mentaleffortEnabled;
        }

        /// <summary>
        /// Sets the shared step to 512 × outputInterval samples, so 3 gives 1536, before enabling;
        /// the step stays changed even if enabling then fails. Zero or negative intervals return
        /// false without change.
        /// </summary>
        public bool StartMentalEffort(int outputInterval)
        {
            if (outputInterval <= 0)
            {
                return false;
            }
            tf_me_SlideWindowSize = 512 * outputInterval;
            writeToLog("ME output interval: " + outputInterval);
            return StartMentalEffort();
        }

        public void StopMentalEffort()
        {
            mentaleffortEnabled = false;
        }
        #endregion

        #region Task Familiarity Section

        /// <summary>
        /// Mirrors StartMentalEffort for familiarity, with Familiarity provisioning and the
        /// ERR_MSG_FAMILIARITY id.
        /// </summary>
        public bool StartFamiliarity()
        {
            if (idleProfileCollecting == true || familiarityEnabled == true)
            {
                writeToLog("F enabling failed");
                return false;
            }
            if (Familiarity.isProvisioned() == false)
            {
                scheduleErrorMessage(Code.MSG_ERR_NOT_PROVISIONED, Connector.ERR_MSG_FAMILIARITY);
                writeToLog("Info", "NOT PROVISIONED: Familiarity");
                familiarityEnabled = false;
            }
            else if (Connector.isIdentified == true)
            {
                if (Connector.isFunctionEKG || Connector.positivityEnabled || Connector.isManyChannel)
                { // positivity is still in-house stuff
                    scheduleErrorMessage(Code.MSG_ERR_CFG_OVERRIDE, Connector.ERR_MSG_FAMILIARITY);
                    writeToLog("Info", "OVERRIDE: Familiarity");
                    familiarityEnabled = false;
                }
                else
                {
                    writeToLog("Info", "enabled: Familiarity");
                    familiarityEnabled = true;
                }
            }
            else
            {
                if (Connector.positivityEnabled == true)
                {
                    familiarityEnabled = false;
                }
                else
                {
                    familiarityEnabled = true;
                }
            }
            writeToLog("F enabling " + (familiarityEnabled == true ? "succeeded" : "failed"));
            return familiarityEnabled;
        }

        /// <summary>
        /// Changes the same step as StartMentalEffort(int), so the last call sets it for both
        /// indices.
        /// </summary>
        public bool StartFamiliarity(int outputInterval)
        {
            if (outputInterval <= 0)
            {
                return false;
            }
            tf_me_SlideWindowSize = 512 * outputInterval;
            writeToLog("F output interval: " + outputInterval);
            return StartFamiliarity();
        }

        public void StopFamiliarity()
        {
            familiarityEnabled = false;
        }

        /// <summary>
        /// Loads a stored profile when a usable one exists, otherwise starts collecting.
        /// </summary>
        public bool ActivateIdleProfile(String subjectID)
        {
            return ActivateIdleProfile(subjectID, false);
        }
        /// <summary>
        /// Turns mental effort and familiarity off, then either loads the subject's stored idle
        /// profile or starts collecting a new one. A stored profile needs task id "idle", this
        /// subject id and a date less than 60 days old; its first 30720 values fill
        /// tf_me_CalcBuffer and wait to be appended on the next good sample. If none is usable, or
        /// replaceOld is true, the old profile is deleted and collection restarts at 0. Only a
        /// loaded profile reports 100 % at once and returns true.
        /// </summary>
        public bool ActivateIdleProfile(String subjectID, bool replaceOld)
        {
            mentaleffortEnabled = false;
            familiarityEnabled = false;
            try
            {
                if (!File.Exists(idleProfileFile))
                {
                    // Creates an empty profile file so the reads below have a file to open;
                    // creation errors are logged and thrown on to the caller.
                    using (File.Create(idleProfileFile)) { }
                    writeToLog("successful in initting eeg profile");
                }
            }
            catch (Exception e)
            {
                writeToLog("failed to init eeg profile");
                throw e;
            }

            Boolean successful = false;
            if (!replaceOld)
            {
                try
                {
                    // collect previous profile
                    // if successful
                    // load from fetched data
                    // and set pendingUse to true
                    // and tf_me_CalcBufferCounter to tf_me_CalcBufferSize
                    // and idleProfileCollecting to false

                    String[] raw = File.ReadAllLines(idleProfileFile);
                    foreach (String line in raw)
                    {
                        string[] tokens = line.Split(';');
                        // looking for match sub id and task id
                        if (tokens[1] != idleProfileTaskId) continue;
                        if (tokens[0] != subjectID) continue;
                        // today - savedDate
                        if ((DateTime.Now.Subtract(DateTime.Parse(tokens[2]))).TotalDays > 60) continue;

                        idleProfileSubjectId = subjectID;
                        // found the data set, load that in
                        String[] nums = tokens[3].Split(',');
                        for (int i = 0; i < tf_me_CalcBufferSize; i++)
                        {
                            // The saved line ends with a comma, so Split gives one extra empty
                            // entry, which this loop never reaches.
                            tf_me_CalcBuffer[i] = short.Parse(nums[i]);
                        }

                        tf_me_CalcBufferCounter = tf_me_CalcBufferSize;
                        idleProfileCollecting = false;
                        idleProfilePendingUse = true;
                        successful = true;
                        writeToLog("eeg profile enabled");
                        break;
                    }
                }
                catch (Exception)
                {
                    // Any parse error in the file ends the search and falls back to collecting a
                    // new profile.
                    writeToLog("failed to enable eeg profile");
                }
            }

            if (!successful)
            {
                // try to delete previous profile for this subject
                DeleteEEGProfile(subjectID, idleProfileTaskId);

                tf_me_CalcBufferCounter = 0;
                idleProfileSubjectId = subjectID;
                idleProfileCollecting = true;
                writeToLog("start to collect eeg profile");
            }
            if (successful)
            {
                IdleProfileProgress(this, new IdleProfileEventArgs(100));
            }

            return successful;
        }

        /// <summary>
        /// Returns the date stored with the first idle profile for the subject, or
        /// DateTime.MaxValue when there is none or the file cannot be created or read.
        /// </summary>
        public DateTime GetIdleProfileCreationDate(String subjectID)
        {
            try
            {
                if (!File.Exists(idleProfileFile))
                {
                    using (File.Create(idleProfileFile)) { }
                }

            }
            catch (Exception)
            {
                return DateTime.MaxValue;
            }
            try
            {
                String[] raw = File.ReadAllLines(idleProfileFile);
                foreach (String line in raw)
                {
                    String[] tokens = line.Split(';');
                    // looking for match sub id and task id
                    if (tokens[1] != idleProfileTaskId) continue;
                    if (tokens[0] != subjectID) continue;

                    return DateTime.Parse(tokens[2]);
                }
            }
            catch (Exception)
            {
                return DateTime.MaxValue;
            }

            return DateTime.MaxValue;
        }

        /// <summary>
        /// Finds the first line with this subject and task, rewrites the file without every line
        /// whose text equals that one, and returns true; returns false when nothing matches or a
        /// file error occurs.
        /// </summary>
        public bool DeleteEEGProfile(String subjectID, String taskId)
        {
            try
            {
                String[] raw = File.ReadAllLines(idleProfileFile);

                foreach (String line in raw)
                {
                    String[] tokens = line.Split(';');
                    // looking for match sub id and task id
                    if (tokens[1] != taskId) continue;
                    if (tokens[0] != subjectID) continue;
                    // found
                    List<String> lines = new List<string>();
                    foreach (String tLine in raw) if (tLine != line) lines.Add(tLine); // to eliminate all occurences instead of the first one only
                    System.IO.File.WriteAllLines(idleProfileFile, lines.ToArray());
                    return true;
                }

            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Writes one line as subject;task;local date;values with each value followed by a comma,
        /// so samples 3 and -5 give "3,-5,". It replaces the first line for the same subject and
        /// task or else appends, and gives up without a message when the file cannot be created.
        /// The date is written in the current culture, which DateTime.Parse in ActivateIdleProfile
        /// reads back.
        /// </summary>
        static void saveEEGProfile(String subjectId, String taskId, short[] dataBuffer)
        {
            try
            {
                if (!File.Exists(idleProfileFile))
                {
                    using (File.Create(idleProfileFile)) { }
                }

            }
            catch (Exception)
            {

                return; // no file, just cancel this job
            }

            // now serialize the buffer
            String seri = "";
            for (int i = 0; i < dataBuffer.Length; i++)
            {
                seri += dataBuffer[i] + ",";
            }

            // let the save process begins
            String newLine = subjectId + ";" + taskId + ";" + DateTime.Now.ToString() + ";" + seri;

            String[] raw = System.IO.File.ReadAllLines(idleProfileFile);

            for (int i = 0; i < raw.Length; i++)
            {
                String[] tokens = raw[i].Split(';');
                if (tokens[1] != taskId || tokens[0] != subjectId) continue;

                // crop out the existing data item
                raw[i] = newLine;
                File.WriteAllLines(idleProfileFile, raw);
                return;
            }

            // if not modified, append
            System.IO.File.WriteAllLines(idleProfileFile, raw);
            System.IO.File.AppendAllText(idleProfileFile, newLine + "\r\n");

        }
#endregion
#region Respiratory rate
        /// <summary>
        /// Same shape as SetBlinkDetectionEnabled, but it also requires RespiratoryRate
        /// provisioning and, once identified, refuses EEG and many-channel devices, queuing
        /// ERR_MSG_RESPIRATIONRATE.
        /// </summary>
        public bool SetRespirationRateEnable(bool enable_request)
        {
                    if (enable_request == true)
                    {
                        if (RespiratoryRate.isProvisioned() == false)
                        {
                            scheduleErrorMessage(Code.MSG_ERR_NOT_PROVISIONED, Connector.ERR_MSG_RESPIRATIONRATE);
                            respirationEnabled = false;
                        }
                        else if (Connector.isIdentified == true)
                        {
                            if (Connector.isFunctionEEG || Connector.isManyChannel)
                            {
                                scheduleErrorMessage(Code.MSG_ERR_CFG_OVERRIDE, Connector.ERR_MSG_RESPIRATIONRATE);
                                writeToLog("Info", "OVERRIDE: Respire Rate");
                                respirationEnabled = false;
                            }
                            else
                            {
                                writeToLog("Info", "enabled: Respire Rate");
                                respirationEnabled = true;
                            }
                        }
                        else
                        {
                            respirationEnabled = true;
                        }
                    }
                    else
                    {
                        respirationEnabled = false;
                    }
            return respirationEnabled;
        }

        public bool GetRespirationRateEnable()
        {
            return respirationEnabled;
        }

#endregion

#region Appreciation

        /// <summary>
        /// The Appreciation state is reset only on a change from off to on; repeated enables keep
        /// the values gathered so far.
        /// </summary>
        public bool SetAppreciationEnabled(bool enable_request)
        {
            if (enable_request) {
                if (Connector.appreciationEnabled == false)
                {
                    Connector.appreciation.reset();
                    Connector.appreciationEnabled = true;
                }
            }
            else
            {
                Connector.appreciationEnabled = false;
            }
            return Connector.appreciationEnabled;
        }
    
        /// <summary>
        /// Sets a one-shot request that ParsePayload serves on the next Attention or Meditation
        /// row; returns false and sets nothing when no value is ready yet.
        /// </summary>
        public bool RequestAppreciationReport()
        {
            if (Connector.appreciation.isAppreciationReady())
            {
                Connector.triggerAppreciationReport = true;
                return true;
            }
            return false;
        }
#endregion


        #region EKG Sense

        /// <summary>
        /// Returns -1 when EKG personalization is off, which happens once an EEG device is
        /// identified; 0 after switching to default parameters for identification; 1 after trying
        /// to load the named parameter file.
        /// </summary>
        public int EKGloadParams(String name)
        {
            if (ekgPersonalizationEnabled == false) return -1;
            if (name.Length == 0)
            {
                Console.WriteLine("EKG Mode: Indentificiation");
                Connector.ekgSenseMan.ekgSenseObj.ekgParams = new EkgParameters();
                return 0; // identification mode
            }
            else
            {
                Console.WriteLine("EKG Mode: Authentication");
                Connector.ekgSenseMan.loadParameterFile(name);
                return 1; //authentication mode
            }
        }

        /// <summary>
        /// Clears the sample buffer and the current template, then sets ekgState so EkgTimer
        /// reports MSG_EKG_IDENTIFIED once a full epoch is processed after a sensor release.
        /// </summary>
        public void EKGstartDetection()
        {
            if (ekgPersonalizationEnabled == false) return;
            Connector.ekgSenseMan.resetBuffer(); // Reset the ekg buffer
            Connector.ekgSenseMan.ekgSenseObj.currentData = new EkgTemplate(); // Reset the current data of the ekgSense
            ekgState = Connector.EKG_IDENT;  // Set the ekg train state
        }

        public void EKGstopDetection()
        {
            if (ekgPersonalizationEnabled == false) return;
            ekgState = Connector.EKG_IDLE;
        }

        /// <summary>
        /// Starts collecting templateNum templates for userName; EkgTimer stores one per release
        /// and touch, and when all are in it builds and saves a combined template.
        /// </summary>
        public void EKGstartLongTraining(String userName)
        {
            if (ekgPersonalizationEnabled == false) return;
            ekgState = Connector.EKG_LONGLEARN;
            Connector.ekgSenseMan.ekgSenseObj.reset();
            Connector.ekgSenseMan.learnName = userName;
            Connector.ekgSenseMan.learnCounter = 0;
        }

        public void EKGstopTraining()
        {
            if (ekgPersonalizationEnabled == false) return;
            Connector.ekgState = Connector.EKG_IDLE;
            Connector.ekgSenseMan.learnName = "";
        }

        /// <summary>
        /// Deletes &lt;name&gt;.json from the templates folder under the user's Personal folder and
        /// reloads the templates. Returns true whenever the folder can be listed, whether or not a
        /// file matched; a failed delete is only printed.
        /// </summary>
        public bool EKGdeleteUser(String name)
        {
            if (ekgPersonalizationEnabled == false) return false;
            String userPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "RalvoVia");
            userPath = Path.Combine(userPath, "EKG");
            userPath = Path.Combine(userPath, "templates");
            String[] templatePaths = Directory.GetFiles(userPath);
            if (templatePaths != null)
            {
                foreach (String path in templatePaths)
                {
                    if (Path.GetFileName(path) == name + ".json")
                    {
                        try
                        {
                            File.Delete(path);
                            Connector.ekgSenseMan.loadTemplates();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("error at EKGdeleteUser: " + e.Message);
                            /* If the file does not exist, just ignore the error. */
                        }
                    }
                }
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Pairs the port with its Device by port name; the Device is null when no packet was
        /// delivered on that port yet.
        /// </summary>
        private void Disconnect(Connection c)
        {
            this.writeToLog("Disconnecting [" + c.PortName + "]");
            int deviceIndex = this.deviceList.FindIndex(f => f.PortName == c.PortName);
            Device d = null;
            if (deviceIndex != -1)
                d = this.deviceList[deviceIndex];
            DisconnectionCleanup(c, d);
        }


        /// <summary>
        /// Removes and closes the port, then removes the device, sets the state to disconnected and
        /// raises DeviceDisconnected; the event is raised only when a Device existed, that is after
        /// at least one packet was delivered on that port.
        /// </summary>
        private void DisconnectionCleanup(Connection c, Device d)
        {
            this.writeToLog("Disconnection Cleanup for [" + (c != null ? c.PortName : "") + "]");

            if (c != null)
            {
                lock (this.activePortsList)
                {
                    this.activePortsList.Remove(c);
                }
                try
                {
                    this.writeToLog("About to close serial port...");
                    c.Close();
                    this.writeToLog("Serial port closed successfully!");
                }
                catch (IOException ioEx)
                {
                    this.writeToLog("IOException occured while trying to close the serial port. Details: [" + ioEx.Message + "] Stacktrace: " + ioEx.StackTrace);
                    Console.WriteLine("Can't close: " + ioEx);
                }
            }
            if (d != null)
            {
                lock (this.deviceList)
                {
                    this.deviceList.Remove(d);
                }
                this.writeToLog("Info", "Device disconnected: {0}", d.PortName);
                this.writeToLog("Device disconnected: " + d.PortName);
                this.state = State.disconnected;
                this.DeviceDisconnected(this, new DeviceEventArgs(d));
            }
        }
        /// <summary>
        /// Writes raw bytes to the active port with this name; unknown names are ignored. Only the
        /// lookup is done under the lock.
        /// </summary>
        public void Send(string portName, byte[] byteArray)
        {
            int portIndex;
            lock (this.activePortsList)
            {
                portIndex = this.activePortsList.FindIndex(f => f.PortName == portName);
            }

            if (portIndex < 0)
                return;

            this.activePortsList[portIndex].Write(byteArray, 0, byteArray.Length);
        }

        public void RefreshAvailableConnections()
        {
            this.Find();
        }

        /// <summary>
        /// Queues every available port and starts a find-mode scan, which probes all of them and
        /// collects each port that yields rows into thinkGearPorts instead of connecting.
        /// </summary>
        public void Find()
        {
            this.writeToLog("find");
            String[] portNames = FindAvailablePorts();
            foreach (string portName in portNames)
            {
                lock (this.portsToConnect)
                {
                    this.portsToConnect.Add(new Connection(this, portName));
                }
            }

            this.StartThreads(true);
        }

        public bool FindThreadIsAlive()
        {
            return this.findThread.IsAlive;
        }

        #region Threading bookeeping

        private Thread findThread, readThread, calcThread;

        /// <summary>
        /// Loop and mode flags set by caller threads and read by the worker threads on each pass;
        /// volatile, so each check reads the current value.
        /// </summary>
        private volatile bool
            ReadThreadEnable,
            FindThreadEnable,
            CalcThreadEnable,
            IsFinding,
            StopScanNow;

        /// <summary>
        /// Sets the mode for the next FindThread pass and creates new find and read threads if the
        /// old ones have exited; FindThread returns after a successful connect, so this is how a
        /// later scan gets a running thread.
        /// </summary>
        private void StartThreads(bool isFind)
        {
            this.writeToLog("Start threads");
            this.IsFinding = isFind;

            this.ReadThreadEnable = true;
            this.FindThreadEnable = true;

            if (this.findThread == null || this.findThread.IsAlive == false)
            {
                this.findThread = new Thread(this.FindThread);
                this.findThread.Name = "TG-findThread";
                this.findThread.Start();
            }

            if (this.readThread == null || this.readThread.IsAlive == false)
            {
                this.readThread = new Thread(this.ReadThread);
                this.readThread.Name = "TG-readThread";
                this.readThread.Start();
            }
        }

        /// <summary>
        /// portsToConnect holds the candidates FindThread probes in queue order, and
        /// activePortsList the accepted ports ReadThread polls; changes to both are made under a
        /// lock on the list.
        /// </summary>
        private List<Connection> portsToConnect;
        private List<Connection> activePortsList;

        /// <summary>
        /// Devices created by DeliverPacket, one per port name and headset id.
        /// </summary>
        private List<Device> deviceList;

        /// <summary>
        /// Runs the window calculations every 250 ms. A CalcEnabled flag set by ParsePayload means
        /// its buffer holds a new window; the result and its Ready flag are written here, and the
        /// CalcEnabled flag is cleared last, which tells ParsePayload it may publish and schedule
        /// the next window.
        /// </summary>
        private void CalcThread()
        {
            bool useOldMethod = false;
            while (this.CalcThreadEnable)
            {
                if (Connector.respRate_CalcEnabled)
                {
                    writeToLog("Info", "CalcRespRate  start");

                    Connector.respRate_result = Connector.respiratoryRate.new_calculateRespiratoryRate(Connector.respRate_CalcBuffer, Connector.respRate_sensorType);
                    // A negative result leaves respRate_resultReady false, so nothing is reported
                    // for that window.
                    if (Connector.respRate_result < 0)
                    {
                        writeToLog("Info", "CalcRespRate  --CAN NOT Calc, window skipped, not enough beats");
                        Connector.respRate_resultReady = false;
                    }
                    else
                    {
                        Connector.respRate_resultReady = true;
                    }
                    writeToLog("Info", "CalcRespRate  --end");
                    Connector.respRate_CalcEnabled = false;

                } // respRate_CalcEnabled

                if (Connector.tf_me_CalcEnabled)
                {
                    if (useOldMethod)
                    {
                        if (Connector.mentaleffortEnabled)
                        {
                            writeToLog("Info", "CalcMentEff-Old  start");
                            Connector.tf_me_MentalEffortIndex = Connector.mentalEffort.CalculateMentalEffort(Connector.tf_me_CalcBuffer, Connector.tf_me_sensorType);

                            Connector.tf_me_MentalEffortIndexReady = true;
                            writeToLog("Info", "CalcMentEff-Old  --end");
                        }

                        if (Connector.familiarityEnabled == true)
                        {
                            writeToLog("Info", "CalcFamil-Old start");
                            Connector.tf_me_FamiliarityIndex = Connector.familiarity.CalculateFamiliarity(Connector.tf_me_CalcBuffer, Connector.tf_me_sensorType);

                            Connector.tf_me_FamiliarityIndexReady = true;
                            writeToLog("Info", "CalcFamil-Old --end");
                        }
                    }
                    else
                    {
                        double[] dataForSensor;
                        TF_PREPROCESSING pre = new TF_PREPROCESSING();
                        writeToLog("Info", "CalcGetM-New  start");
                        // One preprocessing result feeds both indices; mental effort gets its own
                        // copy of the array, familiarity the array itself.
                        double[] result = pre.TF_prepareForPredictionModel(Connector.tf_me_CalcBuffer, Connector.tf_me_sensorType);
                        writeToLog("Info", "CalcGetM-New  --end");
                        
                        if (Connector.mentaleffortEnabled)
                        {
                            writeToLog("Info", "CalcMentEff-New  start");
                            writeToLog("Start calculating ME index.");
                            dataForSensor = new double[result.Length];
                            Array.Copy(result, dataForSensor, result.Length);
                            Connector.tf_me_MentalEffortIndex = Connector.mentalEffort.new_CalculateMentalEffort(dataForSensor);

                            Connector.tf_me_MentalEffortIndexReady = true;
                            writeToLog("Info", "CalcMentEff-New  --end");
                            writeToLog("ME index ready.");
                        }

                        if (Connector.familiarityEnabled == true)
                        {
                            writeToLog("Info", "CalcFamil-New start");
                            writeToLog("Start calculating F index.");
                            Connector.tf_me_FamiliarityIndex = Connector.familiarity.new_CalculateFamiliarity(result);

                            Connector.tf_me_FamiliarityIndexReady = true;
                            writeToLog("Info", "CalcFamil-New --end");
                            writeToLog("F index ready.");
                        }
                    }
                    Connector.tf_me_CalcEnabled = false;
                }
                Thread.Sleep(250);
            }
        }
        
        /// <summary>
        /// The calc thread runs at below-normal priority relative to the find and read threads.
        /// </summary>
        private void StartCalcThread()
        {
            this.CalcThreadEnable = true;

            if (this.calcThread == null || this.calcThread.IsAlive == false)
            {
                this.calcThread = new Thread(this.CalcThread);
                this.calcThread.Name = "TG-calcThread";
                this.calcThread.Priority = ThreadPriority.BelowNormal;
                this.calcThread.Start();
            }
        }
        #endregion

        /// <summary>
        /// Returns the available port names cut down to their COMn part and sorted by number, so
        /// COM2 comes before COM10. Ports whose hardware id starts with a fixed USB id, or whose
        /// friendly name contains "Bluetooth", are moved to the front; since each match is moved to
        /// index 0 in ascending order, the highest-numbered match ends up first, so with COM3 and
        /// COM7 matching the list starts COM7, COM3.
        /// </summary>
        private String[] FindAvailablePorts()
        {
            String[] portArray = SerialPort.GetPortNames();
            String foundPortNames = "";
            List<String> comPortList = new List<String>();

            Regex comMatcher = new Regex(@"COM[1-9][0-9]*");

            foreach (String port in portArray)
            {
                string portMatched = comMatcher.Match(port).ToString();
                if (portMatched.Length != 0)
                {
                    comPortList.Add(portMatched);
                    foundPortNames = foundPortNames + portMatched + " ";
                }
            }

            this.writeToLog("Info", "Found ports: {0}", foundPortNames);
            comPortList.Sort(delegate (string x, string y) {
                // Substring(3) drops the "COM" prefix that the regex guarantees, so the comparison
                // is numeric.
                int a=int.Parse(x.Substring(3));
                int b=int.Parse(y.Substring(3));
                return a.CompareTo(b);
            });

            List<String> tempList = new List<string>(comPortList);
            foreach (String portName in tempList)
            {
                bool isUSBToSerialDevice = HardwareOperation.GetHardWareIdFromPortName(portName)
                    .ToLower().StartsWith(@"USB\VID_1A86&PID_7523".ToLower());
                bool isBTSerialDevice = HardwareOperation.GetFriendlyNameFromPortName(portName)
                    .ToLower().Contains("Bluetooth".ToLower());
                if (isUSBToSerialDevice || isBTSerialDevice)
                { // put this prioritized port to the first candidate
                    comPortList.Remove(portName);
                    comPortList.Insert(0, portName);
                }
            }

            return comPortList.ToArray();
        }

        /// <summary>
        /// Probes queued ports one by one: open, wait PORT_OPEN_WAIT, read one chunk, and accept
        /// the port if ReadPacket returned any row. In connect mode the first accepted port becomes
        /// active and the thread returns; in find mode every accepted port is collected and the
        /// pass ends with DeviceFound or DeviceNotFound. Ports that fail are closed and dropped
        /// from the queue.
        /// </summary>
        private void FindThread()
        {
            this.writeToLog("Find thread");
            while (this.FindThreadEnable)
            {
                Connection[] portArray;
                lock (this.portsToConnect)
                {
                    // Works on a snapshot, so callers can queue more ports while a pass runs.
                    portArray = this.portsToConnect.ToArray();
                }

                /* If there are any ports that need to be connected, connect them. */
                if (portArray.Length > 0)
                {
                    /* If this is a find, then clear the connection array. */
                    if (this.IsFinding)
                    {
                        lock (this.thinkGearPorts)
                        {
                            this.thinkGearPorts.Clear();
                        }
                    }
                    this.StopScanNow = false;

                    for (int i = 0; i < portArray.Length; i++)
                    {
                        Connection port = portArray[i];

                        // In Unity mode names longer than four characters, such as COM10, are
                        // opened through a new Connection carrying the \\.\ device prefix.
                        if (port.PortName.Length > 4 && this.isUnity)
                        {
                            port = new Connection(this, @"\\.\" + port.PortName);
                        }


                        this.writeToLog("Info", "Scanning {0}", port.PortName);
                        this.state = State.scanning;
                        this.DeviceValidating(this, new ConnectionEventArgs(port));

                        try
                        {
                            port.Open();
                            Thread.Sleep(Connector.PORT_OPEN_WAIT);
                        }
                        catch (Exception ex)
                        {
                            this.writeToLog("Debug", "Caught exception on port open: {0}", ex.Message);
                        }

                        if (port.IsOpen)
                        {
                            Packet packet = new Packet();
                            try
                            {
                                // During identification any checksum-valid packet yields a
                                // TimeStamp or identified row, so one good packet in this first
                                // read is enough to accept the port.
                                packet = port.ReadPacket();
                            }

                            catch (Exception ex)
                            {
                                this.writeToLog("Debug", "Caught exception on port read: {0}", ex.Message);
                            }

                            if (packet.DataRowArray != null && packet.DataRowArray.Length > 0)
                            {
                                if (this.StopScanNow)
                                {
                                    // A stop request seen after a good read closes the port and
                                    // abandons the scan without connecting.
                                    port.Close();
                                    lock (this.portsToConnect)
                                    {
                                        this.portsToConnect.Clear();
                                    }
                                    break;
                                }
                                if (this.IsFinding)
                                {
                                    lock (this.thinkGearPorts)
                                    {
                                        this.thinkGearPorts.Add(port);
                                    }

                                }
                                if (this.IsFinding == false)
                                {
                                    lock (this.portsToConnect)
                                    {
                                        // Connecting ends the scan: the remaining queued ports are
                                        // discarded.
                                        this.portsToConnect.Clear();
                                    }

                                    lock (this.activePortsList)
                                    {
                                        this.activePortsList.Add(port);
                                    }

                                    port.ReadTimeout = Connector.READ_TIMEOUT;
                                    putLastComPort(port.PortName);
                                    this.writeToLog("Info", "Connected to device on {0}.", port.PortName);
                                    return;
                                }
                            }

                            port.Close();
                            if (this.StopScanNow)
                            {
                                lock (this.portsToConnect)
                                {
                                    this.portsToConnect.Clear();
                                }
                                break;
                            }
                        }

                        lock (this.portsToConnect)
                        {
                            // Removes the queued original, which differs from port when the Unity
                            // prefix created a new Connection.
                            this.portsToConnect.Remove(portArray[i]);
                        }  
                    }
                    // Reached in connect mode only when no port was accepted; thinkGearPorts is
                    // filled only in find mode, so a list left by an earlier find leads to
                    // DeviceFound instead of DeviceConnectFail.
                    if (this.IsFinding == false && this.thinkGearPorts.Count == 0)
                    {
                        this.writeToLog("Info", "Port scan failed. Could not find any devices.");
                        this.state = State.notFound;
                        this.DeviceConnectFail(this, EventArgs.Empty);
                    }
                    else if (this.thinkGearPorts.Count > 0)
                    {
                        putLastComPort(this.thinkGearPorts[0].PortName);
                        this.writeToLog("Info", "Found ThinkGear Device on {0}", this.thinkGearPorts[0].PortName);
                        this.DeviceFound(this, new PortEventArgs(this.thinkGearPorts[0].PortName));
                    }
                    else
                    {
                        this.writeToLog("Info", "Could not find any devices.");
                        this.state = State.notFound;
                        this.DeviceNotFound(this, EventArgs.Empty);
                    }
                    // Each finished pass leaves the thread in connect mode.
                    this.IsFinding = false;
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Polls every active port about every 20 ms. A read that throws starts or continues a
        /// failure run, and a run longer than DISCONNECT_TIMER disconnects the port; a packet with
        /// rows ends the run and is delivered.
        /// </summary>
        private void ReadThread()
        {
            while (this.ReadThreadEnable)
            {
                Connection[] ports;

                lock (this.activePortsList)
                {
                    ports = this.activePortsList.ToArray();
                }

                foreach (Connection port in ports)
                {
                    Packet packet = new Packet();
                    try
                    {
                        packet = port.ReadPacket();
                    }
                    catch (Exception)
                    {
                        if (port.PacketReceivedBefore)
                        {
                            port.PacketReceivedBefore = false;
                            port.TimeoutStartTime = DateTime.UtcNow;
                        }
                        else
                        {
                            if ((DateTime.UtcNow - port.TimeoutStartTime).TotalMilliseconds > Connector.DISCONNECT_TIMER)
                            {
                                if (this.activePortsList.Contains(port))
                                {
                                    this.Disconnect(port);
                                    this.writeToLog("Info", "Disconnected due to read timeout");
                                }
                            }
                        }
                        continue;
                    }

                    // A read that produced only partial or dropped packets is not delivered and
                    // does not end a failure run.
                    if (packet.DataRowArray.Length != 0)
                    {
                        port.PacketReceivedBefore = true;
                        this.DeliverPacket(packet);
                    }
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Creates the Device on the first packet from a new port and headset id and raises
        /// DeviceConnected, then hands the rows to the matching Device; when no Device matches, the
        /// packet is dropped with a console message.
        /// </summary>
        private void DeliverPacket(Packet packet)
        {
            Device tempDevice = new Device(packet.PortName, packet.HeadsetID);
            // Contains relies on Device's own equality; the lookup below matches port name and
            // headset id explicitly.
            if (!this.deviceList.Contains(tempDevice))
            {
                lock (this.deviceList)
                {
                    this.deviceList.Add(tempDevice);
                }
                this.state = State.connected;
                this.DeviceConnected(this, new DeviceEventArgs(tempDevice));
            }

            int index = this.deviceList.FindIndex(f => (f.PortName == tempDevice.PortName) && (f.HeadsetID == tempDevice.HeadsetID));
            if (index < 0)
            {
                Console.WriteLine("\t\t\t DeliverPacket CAN NOT DELIVER: {0}", index);
                return;
            }
            this.deviceList[index].Deliver(packet.DataRowArray);
        }



        #region Android algorithms

        #region mental effort fields
        /// <summary>
        /// Algorithm objects shared by every Connector; each Connector constructor creates new
        /// ones.
        /// </summary>
        private static MentalEffort mentalEffort;
        private static Familiarity familiarity;
        private static Appreciation appreciation;

        /// <summary>
        /// Results written by CalcThread and read and cleared by ParsePayload; a Ready flag marks a
        /// value not yet published.
        /// </summary>
        public static double tf_me_MentalEffortIndex = 0.0;
        public static bool tf_me_MentalEffortIndexReady = false;
        public static double tf_me_FamiliarityIndex = 0.0;
        public static bool tf_me_FamiliarityIndexReady = false;

        /// <summary>
        /// tf_me_CalcBuffer holds either the window being calculated or a loaded idle profile; the
        /// counter is the number of good samples toward a full window, capped at
        /// tf_me_CalcBufferSize, and the two _sn fields number triggered and scheduled windows.
        /// </summary>
        private static short[] tf_me_CalcBuffer;
        private static int tf_me_CalcBufferCounter;
        private static int tf_me_CalcWindow_sn;
        private static bool tf_me_CalcEnabled;
        private static int tf_me_SlideWindowTrigger;
        private static int tf_me_SlideWindow_sn;
        public static TGsensorType tf_me_sensorType;
        #endregion

        #region respiration rate fields

        private static RespiratoryRate respiratoryRate;

        /// <summary>
        /// Respiration counterparts of the tf_me fields, handed between ParsePayload and CalcThread
        /// in the same way.
        /// </summary>
        private static short[] respRate_CalcBuffer;
        private static short[] respRate_BufferTemp;
        private static int respRate_CalcBufferCounter;
        private static int respRate_CalcWindow_sn;
        private static bool respRate_CalcEnabled;
        public static double respRate_result;
        public static bool respRate_resultReady;

        private static int respRate_SlideWindowTrigger;
        private static int respRate_SlideWindow_sn;
        private static TGsensorType respRate_sensorType;

        #endregion
        #region eSense and raw buffer fields
        private static double[] eSense1_Buffer;
        private static double[] eSense2_Buffer;
        private static double[] eSenseBufferTemp;
        private static double[] eSenseEmptyImaginaryBuffer;
        private static int eSenseBufferCounter;
        private static int eSenseBufferSize;

        private static CircBuf raw_ch1;
        private static short[] raw_ch1_ps;
        private static CircBuf raw_ch2;
        private static short[] raw_ch2_ps;

        private static double[] pos_buffer;
        private static int pos_counter;
        private static int pos_index;
        #endregion
        #region heart age fields
        private static HeartAge heartAge;
        private static HeartRiskAware heartRiskAware;
        private static int userAge;
        private static String heartAgeFileName;
        #endregion
        #endregion

        #region passed in Android SDK

        /// <summary>
        /// Current EKG mode, written by the EKG* methods and EkgTimer and read by EkgTimer and
        /// EkgSenseManager.
        /// </summary>
        public static int ekgState = Connector.EKG_IDLE;
        /// <summary>
        /// Keeps the newest epochLen raw samples for EKG matching and the templates stored under
        /// Personal/RalvoVia/EKG. addSample follows the firmware poor signal to see touch and
        /// release: after a change from 0 to 200 it discards 4 × 512 = 2048 samples before filling
        /// the buffer, and a change from 200 to 0 clears the buffer and sets sensorReleased, which
        /// EkgTimer waits for before each identification or training step.
        /// </summary>
        private class EkgSenseManager{
            private int DUMPTIME = 4;

            public EkgSense ekgSenseObj;
            public double[] buffer;
            private double[] temp;
            /// <summary>
            /// Samples in buffer, capped at epochLen; EkgTimer processes only a full buffer.
            /// </summary>
            public int bufferCount;

            private bool dumpSamples = true;
            private int dumpCount;

            public EkgTemplate[] learnTemplates;
            public int learnCounter;
            public String learnName = "";

            public EkgTimer timer;

            private String paramPath;
            private String templatePath;

            public bool sensorReleased = true;

            private int prevPoorSignal = 0;

            /// <summary>
            /// Creates default parameters and the parameter and template folders, loads any stored
            /// templates and starts the EKG timer thread; folder errors are only printed.
            /// </summary>
            public EkgSenseManager()
            {
                ekgSenseObj = new EkgSense(new EkgParameters());
                buffer = new double[ekgSenseObj.ekgParams.epochLen];
                temp = new double[ekgSenseObj.ekgParams.epochLen];

                String ekgPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "RalvoVia");
                ekgPath = Path.Combine(ekgPath, "EKG");
                paramPath = Path.Combine(ekgPath, "parameters");
                templatePath = Path.Combine(ekgPath, "templates");
                try
                {
                    if (!Directory.Exists(templatePath))
                    {
                        Directory.CreateDirectory(templatePath);
                    }
                    if (!Directory.Exists(paramPath))
                    {
                        Directory.CreateDirectory(paramPath);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error in creating new directory for EKG personalization: " + e.Message);
                }

                this.loadTemplates();
                learnTemplates = new EkgTemplate[ekgSenseObj.ekgParams.templateNum];
                timer = new EkgTimer();
                timer.start();
            }

            public void resetBuffer()
            {
                buffer = new double[ekgSenseObj.ekgParams.epochLen];
                bufferCount = 0;
            }

            /// <summary>
            /// Per-sample update driven by the firmware poor signal, where a change from 0 to 200
            /// is a touch and 200 to 0 a release.
            /// </summary>
            public void addSample(int rawSample, int poorSignal)
            {
                // A steady 0 stores nothing.
                if ((poorSignal == 0) &&
                    (prevPoorSignal == 0) )
                { // for stability, and is continuing
                    prevPoorSignal = poorSignal;
                    return;
                }

                if ((poorSignal == 0) &&
                    (prevPoorSignal == 200))
                { // releasing the device, to seize all ongoing activities
                    ekgSenseObj.currentData = new EkgTemplate();
                    this.resetBuffer();
                    this.sensorReleased = true;
                    prevPoorSignal = poorSignal;
                    if (Connector.ekgState == Connector.EKG_LONGLEARN)
                    {
                        EKGPersonalizationEventArgs ekgArgs = new EKGPersonalizationEventArgs(Connector.MSG_EKG_TRAIN_TOUCH, null);
                        Connector.EKGPersonalizationEvent(this, ekgArgs);
                    }
                    return;
                }
                if (poorSignal == 200 &&
                    prevPoorSignal == 0)
                { // on 0 ---> 200 transition, grabbing new data
                    this.dumpSamples = true;
                    this.dumpCount = 0;
                    this.resetBuffer();
                    prevPoorSignal = poorSignal;
                }

                // The first 2048 samples after a touch are discarded; on the 2049th the dump ends,
                // templates are reloaded and that sample is stored.
                if (this.dumpSamples && this.dumpCount < DUMPTIME * 512)
                {
                    this.dumpCount++;
                    return;
                }
                else if (this.dumpSamples && this.dumpCount == DUMPTIME * 512)
                {
                    this.dumpSamples = false;
                    this.dumpCount = 0;
                    this.loadTemplates();
                }

                // Shifts left by one and appends, so buffer holds the newest samples with the
                // newest last.
                Array.Copy(buffer, 1, temp, 0, buffer.Length - 1);
                temp[temp.Length - 1] = rawSample;
                Array.Copy(temp, 0, buffer, 0, buffer.Length);

                if (bufferCount < buffer.Length)
                    bufferCount++;

                prevPoorSignal = poorSignal;
            }

            /// <summary>
            /// Reads &lt;name&gt;.json from the parameters folder and replaces the current
            /// parameters; returns false and prints why when the folder or file is missing or
            /// loading throws.
            /// </summary>
            public bool loadParameterFile(String name)
            {
                String paramURL = Path.Combine(this.paramPath, name + ".json");
                try
                {
                    if (Directory.Exists(paramPath) == false)
                    {
                        Console.WriteLine("paramPath does not exist");
                        return false;
                    }
                    if (File.Exists(paramURL) == false)
                    {
                        Console.WriteLine("parameter file not found");
                        return false;
                    }
                    String fileContent = "";
                    String line;
                    using (StreamReader sr = new StreamReader(paramURL))
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            fileContent += line;
                        }
                    }
                    this.ekgSenseObj.ekgParams = new EkgParameters(fileContent);
                    Console.WriteLine("EKG Parmeters loaded");
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("error at loading parameter file in EKGSenseManager: " + e.Message);
                    return false;
                }
            }

            /// <summary>
            /// Clears the classifier, then adds every .json file in the templates folder that
            /// loadJson accepts; a file that fails is skipped with a console message.
            /// </summary>
            public void loadTemplates()
            {
                String[] templatePaths = Directory.GetFiles(this.templatePath);
                if (templatePaths != null)
                {
                    this.ekgSenseObj.reset();
                    foreach (String path in templatePaths)
                    {
                         if (Path.GetExtension(path) == ".json")
                        {
                            try
                            {
                                
                                String fileContent = "";
                                String line;
                                EkgTemplate t = new EkgTemplate();
                                using (StreamReader sr = new StreamReader(path))
                                {
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        fileContent += line;
                                    }
                                }
                                if (t.loadJson(fileContent))
                                {
                                    this.ekgSenseObj.addTemplate(t);
                                }
                                else
                                {
                                    Console.WriteLine("Template load failed: " + path);
                                }
                            }
                            catch(Exception e)
                            {
                                Console.WriteLine("Exception at loadTemplates: " + e.Message);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Saves the current template under the given name as &lt;name&gt;.json, overwriting
            /// any file of that name.
            /// </summary>
            public bool addUser(String name)
            {
                String userURL = Path.Combine(templatePath, name+".json");
                try
                {
                    StreamWriter writer = new StreamWriter(userURL, false);
                    this.ekgSenseObj.currentData.subjectName = name;
                    writer.Write(this.ekgSenseObj.currentData.toJSONString());
                    writer.Close();
                }
                catch (Exception e)
                {
                   Console.WriteLine("error at addUser: " + e.Message);
                    return false;
                }
                return true;
            }

            public bool addUser(EkgTemplate t)
            {
                String userURL = Path.Combine(templatePath, t.subjectName+".json");
                try
                {
                    StreamWriter writer = new StreamWriter(userURL, false);
                    writer.Write(t.toJSONString());
                    writer.Close();
                }
                catch (Exception e)
                {
                   Console.WriteLine("error in addUser: " + e.Message);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Writes each of the first lastTemplateInd templates to &lt;subject&gt;2.json; errors
            /// are printed and the method returns true regardless.
            /// </summary>
            public bool saveData()
            {
                String path;
                for (int i = 0; i < this.ekgSenseObj.lastTemplateInd; i++)
                {
                    path = Path.Combine(templatePath, this.ekgSenseObj.templates[i].subjectName + "2" + ".json");
                    try
                    {
                        if (!File.Exists(path))
                            using (File.Create(path)) { }

                        StreamWriter writer = new StreamWriter(path);
                        writer.Write(this.ekgSenseObj.templates[i].toJSONString());
                        writer.Close();
                    }
                    catch (Exception e)
                    {
                         Console.WriteLine("caught exception at saveData: " + e.Message);
                    }
                }
                return true;
            }
        };
        private static EkgSenseManager ekgSenseMan;

        /// <summary>
        /// Background loop that runs EKG matching while ekgState is not idle. It polls every 20 ms
        /// and processes a full buffer at most once per delay, which starts at 200 ms and is
        /// redrawn between 150 and 250 ms after each processed epoch.
        /// </summary>
        private class EkgTimer
        {
            private Thread ekgTimerThread;
            private EKGPersonalizationEventArgs ekgArgs;

            public event EventHandler localEKGPersonalizationEvent = (a, b) => { };
            public EkgTimer()
            {
                 
            }

            public void start()
            {
                ekgTimerThread = new Thread(this.run);
                ekgTimerThread.Name = "TG-ekgTimerThread";
                ekgTimerThread.Start();
            }

            public void run()
            {
                long tempLastEKGTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                Random rand = new Random();
                int ekg_delay = 200;
                while (go)
                {
                    if (((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - tempLastEKGTime) > ekg_delay &&
                                (Connector.ekgState != Connector.EKG_IDLE) &&
                                (Connector.ekgSenseMan.bufferCount == Connector.ekgSenseMan.ekgSenseObj.ekgParams.epochLen))
                    {
                        // Only a true result from processData leads to an action for the current
                        // state.
                        if (Connector.ekgSenseMan.ekgSenseObj.processData(Connector.ekgSenseMan.buffer))
                        {
                            switch (Connector.ekgState)
                            {
                                // Single-template learning saves the user, reloads templates and
                                // returns to idle with MSG_EKG_TRAINED.
                                case Connector.EKG_LEARN: //add to database
                                    Connector.ekgSenseMan.addUser(Connector.ekgSenseMan.learnName);
                                    Connector.ekgSenseMan.resetBuffer();
                                    Connector.ekgSenseMan.loadTemplates();
                                    Connector.ekgState = Connector.EKG_IDLE;

                                    ekgArgs = new EKGPersonalizationEventArgs(Connector.MSG_EKG_TRAINED, null);
                                    Connector.EKGPersonalizationEvent(this, ekgArgs);
                                    break;
                                case Connector.EKG_LONGLEARN:
                                    // A template is taken only after the sensor was released since
                                    // the previous one; continue goes straight to the next poll
                                    // without restarting the delay.
                                    if (!Connector.ekgSenseMan.sensorReleased)
                                    {
                                        continue;
                                    }
                                    Connector.ekgSenseMan.learnTemplates[Connector.ekgSenseMan.learnCounter] = Connector.ekgSenseMan.ekgSenseObj.currentData;
                                    Connector.ekgSenseMan.learnTemplates[Connector.ekgSenseMan.learnCounter].subjectName = Connector.ekgSenseMan.learnName;

                                    Connector.ekgSenseMan.learnCounter++;
                                    // After templateNum templates a combined template is built and
                                    // saved, and the counter restarts at 0 even if building fails.
                                    if (Connector.ekgSenseMan.learnCounter == Connector.ekgSenseMan.ekgSenseObj.ekgParams.templateNum)
                                    {
                                        EkgTemplate temp = new EkgTemplate(Connector.ekgSenseMan.learnName);
                                        try
                                        {
                                            temp = EkgTemplate.buildStrongTemplate(Connector.ekgSenseMan.learnTemplates);
                                            temp.subjectName = Connector.ekgSenseMan.learnName;
                                            Connector.ekgSenseMan.addUser(temp);
                                            Connector.ekgState = Connector.EKG_IDLE;
                                            Connector.ekgSenseMan.learnName = "";

                                            Connector.ekgSenseMan.loadTemplates();

                                            ekgArgs = new EKGPersonalizationEventArgs(Connector.MSG_EKG_TRAINED, null);
                                            Connector.EKGPersonalizationEvent(this, ekgArgs);
                                            Connector.ekgSenseMan.loadTemplates();
                                            Connector.ekgSenseMan.sensorReleased = false;
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine("error at EKG_LONGLEARN: " + e.Message);
                                        }
                                        Connector.ekgSenseMan.learnCounter = 0;
                                    }
                                    else
                                    {
                                        //event trigger 270
                                        ekgArgs = new EKGPersonalizationEventArgs(Connector.MSG_EKG_TRAIN_STEP, Connector.ekgSenseMan.learnCounter);
                                        Connector.EKGPersonalizationEvent(this, ekgArgs);
                                    }
                                    // Clearing sensorReleased means the user must release and
                                    // touch again before the next template is taken.
                                    Connector.ekgSenseMan.sensorReleased = false;
                                    break;
                                case Connector.EKG_IDENT: //identify user
                                    // Identification also waits for a release; the classification
                                    // results are sent once and the state returns to idle.
                                    if (!Connector.ekgSenseMan.sensorReleased)
                                    {
                                        continue;
                                    }
                                    ekgArgs = new EKGPersonalizationEventArgs(Connector.MSG_EKG_IDENTIFIED, Connector.ekgSenseMan.ekgSenseObj.getClassificationResults());
                                    Connector.EKGPersonalizationEvent(this, ekgArgs);
                                    Connector.ekgState = Connector.EKG_IDLE;
                                    break;
                            }
                        }

                        // rand.Next(101) returns 0 to 100, so the next delay is 150 to 250 ms.
                        ekg_delay = 150 + rand.Next(101);
                        tempLastEKGTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                    }

                    try
                    {
                        Thread.Sleep(20);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error at ekg timer: " + e.Message);
                    }
                }
            }
            /// <summary>
            /// Cleared by cancel, which Connector.Close calls; the loop exits at its next check.
            /// </summary>
            private bool go = true;
            public void cancel()
            {
                go = false;
            }
        };
        #endregion
        
    }
}

/*
 * Runs the Connector against a pseudo-terminal, one per test, covering connecting, scanning,
 * finding, sending, disconnecting, model identification, the EEG algorithms and the file log. Rig
 * owns one Connector and its PseudoTerminal: it resets the Connector's static settings, records
 * every DataRow the connected Device delivers, and offers Play, Pump, Settle and Await so a test
 * can feed packets and wait for results. Signal supplies a polling Wait and deterministic EEG and
 * ECG generators, so each run replays the same signal. Both test classes share static Connector
 * state, so they sit in one xUnit collection, whose tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Headset;
using RalvoVia.ThinkGear;
using Xunit;
using static ThinkGearConnector.Tests.Signal;

namespace ThinkGearConnector.Tests
{
    /// <summary>
    /// The Connector's jobs through a serial port: the headset stand-in's pseudo-terminal, linked as
    /// COMn in the working folder, plays protocol packets (0xAA 0xAA, length, payload, checksum).
    /// Packets go faster than the headset's 512 raw samples a second, so a minute of signal takes
    /// a few seconds.
    /// </summary>
    [Collection("Serial port")]
    public class ConnectorTests
    {
        /// <summary>
        /// Covers one whole session: connect, deliver rows, write to the headset, then disconnect
        /// and stop delivering.
        /// </summary>
        [Fact]
        public void ConnectDeliversTheHeadsetsRowsSendWritesToItAndDisconnectEndsIt()
        {
            using Rig rig = new Rig(21);
            List<string> validated = new List<string>();
            Device gone = null;
            // Records the port and the Connector's state at validation. The check below expects
            // the state to be scanning while the port is checked.
            rig.Connector.DeviceValidating += (s, e) => validated.Add(e.Connection.PortName + " " + rig.Connector.GetState());
            rig.Connector.DeviceDisconnected += (s, e) => gone = e.Device;

            Assert.Equal(State.disconnected, rig.Connector.GetState());
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            Assert.Equal(new[] { "COM21 scanning" }, validated);
            Assert.Equal(State.connected, rig.Connector.GetState());
            Assert.Equal("COM21", rig.Device.PortName);
            // Connecting writes the port name to LastComPort.txt in the working folder.
            Assert.Equal("COM21", File.ReadAllText("LastComPort.txt"));

            // The stand-in's session: three seconds of raw wave and one eSense packet a second.
            rig.Headset.Write(SessionFile.Load(Path.Combine(AppContext.BaseDirectory, "session.txt")).SelectMany(p => p.Bytes).ToArray());
            // (a sample only the last second has)
            Wait(() => rig.Of(Code.Raw).Any(r => (short)(r.Data[0] << 8 | r.Data[1]) == -124), "no Raw row -124");
            // These are the values in the session's last eSense packet, plus the 24-byte length of
            // its band-power payload.
            Assert.Equal(60, rig.Of(Code.Attention).Last().Data[0]);
            Assert.Equal(66, rig.Of(Code.Meditation).Last().Data[0]);
            Assert.Equal(24, rig.Of(Code.EEGPowerInt).Last().Data.Length);

            // Sending by port name writes the byte to the headset, which reads it back within 2 s.
            rig.Connector.Send("COM21", new byte[] { 0xC2 });
            Assert.Equal(new byte[] { 0xC2 }, rig.Headset.Read(2000));

            // Disconnect raises DeviceDisconnected with the same Device object and returns the
            // state to disconnected.
            rig.Connector.Disconnect(rig.Device);
            Assert.Same(rig.Device, gone);
            Assert.Equal(State.disconnected, rig.Connector.GetState());
            int count = rig.Rows.Count;
            // After disconnecting, played packets must add no rows and Send must write nothing
            // within 300 ms.
            rig.Play("PoorSignal 0 Attention 50");
            rig.Connector.Send("COM21", new byte[] { 0xC2 });
            Assert.Empty(rig.Headset.Read(300));
            Assert.Equal(count, rig.Rows.Count);
        }

        /// <summary>
        /// Connects a headset that then sends nothing, and times how long the Connector takes to
        /// give up.
        /// </summary>
        [Fact]
        public void ConnectScanConnectsTheGivenPortAndASilentHeadsetTimesOut()
        {
            using Rig rig = new Rig(22);
            Stopwatch silence = new Stopwatch();
            // The stopwatch starts once connected and stops on DeviceDisconnected, so it measures
            // the silence.
            rig.Connector.DeviceDisconnected += (s, e) => silence.Stop();

            rig.Connect(() => rig.Connector.ConnectScan(rig.Port));
            Assert.Equal("COM22", rig.Device.PortName);
            silence.Start();
            // Allows up to 20 s, the top of the range asserted below.
            Wait(() => !silence.IsRunning, "no DeviceDisconnected", 20000);
            // the read time-out, then DISCONNECT_TIMER (5 s) of further failed reads
            Assert.InRange(silence.ElapsedMilliseconds, 5000, 20000);
        }

        [Fact]
        public void ConnectScanWithNoHeadsetOnThePortRaisesDeviceConnectFail()
        {
            using Rig rig = new Rig(23);
            // Earlier tests leave LastComPort.txt behind; deleting it leaves the scan only the
            // given port, and validated is expected to hold COM39 alone.
            File.Delete("LastComPort.txt");
            List<string> validated = new List<string>();
            bool failed = false, connected = false;
            rig.Connector.DeviceValidating += (s, e) => validated.Add(e.Connection.PortName);
            rig.Connector.DeviceConnectFail += (s, e) => failed = true;
            rig.Connector.DeviceConnected += (s, e) => connected = true;

            // Nothing in this test answers on COM39, so validation fails there.
            rig.Connector.ConnectScan("COM39");
            Wait(() => failed, "no DeviceConnectFail");
            Assert.Equal(new[] { "COM39" }, validated);
            // A failed scan leaves the state at notFound and raises no DeviceConnected.
            Assert.Equal(State.notFound, rig.Connector.GetState());
            Assert.False(connected);
        }

        // SerialPort.GetPortNames lists no COM names on Linux, so the port to look at is the one queued by Connect.
        [Fact]
        public void FindListsAPortWithAHeadsetWithoutConnectingIt()
        {
            using Rig rig = new Rig(24);
            string found = null;
            bool connected = false;
            rig.Connector.DeviceFound += (s, e) => found = e.PortName;
            rig.Connector.DeviceConnected += (s, e) => connected = true;

            // Connect queues the rig's port, which RefreshAvailableConnections then examines.
            rig.Connector.Connect(rig.Port);
            rig.Connector.RefreshAvailableConnections();
            // Pump keeps packets coming until the port is reported found.
            rig.Pump(() => found != null, "DeviceFound");
            Assert.Equal("COM24", found);
            Assert.Equal(new[] { "COM24" }, rig.Connector.AvailableConnections.Select(c => c.PortName));
            // Found only: the listed connection is not left open, and no DeviceConnected fires.
            Assert.False(rig.Connector.AvailableConnections[0].IsOpen);
            Assert.False(connected);
        }

        [Fact]
        public void StopScanEndsAScanWithoutConnecting()
        {
            using Rig rig = new Rig(25);
            bool failed = false, connected = false;
            // Stopping from inside the validation handler ends the scan while the port is still
            // being checked.
            rig.Connector.DeviceValidating += (s, e) => rig.Connector.StopScan();
            rig.Connector.DeviceConnectFail += (s, e) => failed = true;
            rig.Connector.DeviceConnected += (s, e) => connected = true;

            rig.Connector.ConnectScan(rig.Port);
            // The scan is running right after ConnectScan returns.
            Assert.True(rig.Connector.IsScanning);
            rig.Pump(() => failed, "DeviceConnectFail");
            Assert.False(rig.Connector.IsScanning);
            // A short pause gives a late DeviceConnected time to fire before asserting that none
            // did.
            Thread.Sleep(200);
            Assert.False(connected);
        }

        // Identified by a code in its first payload (a TGAM, by having none in 768: Rig.IdentifyTgam), and
        // what each model allows: blink detection, respiration rate, mental effort, familiarity; each
        // refusal sends a MSG_ERR_CFG_OVERRIDE row with the feature's code.
        [Theory]
        [InlineData(28, "EGOTrim 45 EGODebug3 0 0 0xF0", "BMD100 EKG: respiration; refused 31 32 33", "AA-AA-04-03-40-F9-00-2D")]
        [InlineData(29, "EGOTrim 45 EGODebug3 0 0 0x00", "BMD101 EKG: respiration; refused 31 32 33", "")]
        [InlineData(31, "RawMSWithMultiTimeStamp 0 0", "ThinkCap EEG: none; refused 31 32 33 35", "")]
        [InlineData(32, "RawMSWithoutTimeStampNew 0 0 0 0", "BMD101 two-channel EEG: blink effort familiarity; refused 35", "")]
        public void DeviceIsIdentifiedFromItsPackets(int com, string packet, string identified, string trimCommand)
        {
            using Rig rig = new Rig(com);
            // Each data row gives the COM number, one identifying packet, the expected summary,
            // and what the Connector writes to the headset after identifying it: a hyphenated hex
            // string, empty when nothing arrives within 300 ms.
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            // The packets pumped while connecting carry no identifying code, so the model is still
            // unknown.
            Assert.False(Connector.isIdentified);

            rig.Play(packet);
            Assert.Equal(0, Int(rig.Await(Code.MSG_MODEL_IDENTIFIED)));
            Assert.Equal(trimCommand, BitConverter.ToString(rig.Headset.Read(300)));
            Connector c = rig.Connector;
            // Tries each optional feature in turn; refused ones drop out of the list, and a model
            // that allows none reads none.
            string allowed = string.Join(" ", new[] {
                c.SetBlinkDetectionEnabled(true) ? "blink" : null,
                c.SetRespirationRateEnable(true) ? "respiration" : null,
                c.StartMentalEffort() ? "effort" : null,
                c.StartFamiliarity() ? "familiarity" : null }.Where(f => f != null).DefaultIfEmpty("none"));
            // Awaiting this Battery row gives the refusal rows time to arrive before they are
            // counted.
            rig.Play("Battery 100");
            rig.Await(Code.Battery);
            // Refusal codes are sorted so their order of arrival does not matter.
            string refused = string.Join(" ", rig.Of(Code.MSG_ERR_CFG_OVERRIDE).Select(Int).OrderBy(i => i));

            // The flags are tested in this order, so a model that sets more than one flag gets the
            // first name that matches.
            string model = Connector.isBMD100 ? "BMD100" : Connector.isManyChannel ? "ThinkCap"
                : Connector.isTwoChannel ? "BMD101 two-channel" : Connector.isBMD101 ? "BMD101" : "?";
            string function = (Connector.isFunctionEEG ? "EEG" : "") + (Connector.isFunctionEKG ? "EKG" : "");
            Assert.Equal(identified, model + " " + function + ": " + allowed + "; refused " + refused);
        }

        [Fact]
        public void MentalEffortAndFamiliarityComeAfterAMinuteOfGoodSignalAndThenEachInterval()
        {
            using Rig rig = new Rig(33);
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            rig.IdentifyTgam();
            // An interval of 0 is refused and 2 is accepted; the sample check below shows the
            // interval counts in seconds.
            Assert.False(rig.Connector.StartMentalEffort(0));
            Assert.True(rig.Connector.StartMentalEffort(2));
            Assert.True(rig.Connector.StartFamiliarity());

            // Good contact from here on (later PoorSignal rows would go through the software estimate).
            rig.Play("PoorSignal 0");
            // One full minute of EEG in one go, then one more second per pass.
            rig.Play(Eeg(0, 60 * 512));
            for (int second = 60; rig.Of(Code.MentalEffort).Count == 0 || rig.Of(Code.Familiarity).Count == 0; second++)
            {
                Assert.True(second < 300, "no MentalEffort or Familiarity row");
                rig.Play(Eeg(second * 512, 512));
                Thread.Sleep(20);
            }

            foreach (Code code in new[] { Code.MentalEffort, Code.Familiarity })
            {
                // The first row must land on sample 62 * 512 or later, a whole number of 2-second
                // steps (1024 samples) after the first minute. For example, 31744 is 1024 past
                // 30720.
                int sample = rig.SampleOf(code);
                Assert.True(sample >= 62 * 512 && (sample - 60 * 512) % 1024 == 0, code + " on sample " + sample);
                // The payload is a double, which must be neither zero nor NaN.
                double value = BitConverter.ToDouble(rig.Of(code)[0].Data, 0);
                Assert.True(value != 0 && !double.IsNaN(value), code + " " + value);
            }
        }

        [Fact]
        public void IdleProfileIsCollectedSavedAndLetsMentalEffortStartAtOnce()
        {
            // A unique subject keeps this run's saved profile apart from any other.
            string subject = "idle-test-" + Guid.NewGuid().ToString("N");
            using Rig rig = new Rig(34);
            List<int> progress = new List<int>();
            // Progress events come from the Connector while the test reads the list, hence the
            // lock.
            rig.Connector.IdleProfileProgress += (s, e) => { lock (progress) progress.Add(e.Progress); };
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            rig.IdentifyTgam();

            // No saved profile exists yet to activate, and starting mental effort is expected to
            // fail at this point.
            Assert.False(rig.Connector.ActivateIdleProfile(subject));
            Assert.False(rig.Connector.StartMentalEffort(1));
            rig.Play("PoorSignal 0");
            rig.Play(Eeg(0, 60 * 512));
            // The minute of good signal is expected to report progress 0 through 100: 101 events
            // in order.
            Wait(() => progress.Count == 101, "101 progress events", 10000);
            Assert.Equal(Enumerable.Range(0, 101), progress);
            // The creation date comes from the profile saved for this subject, so it falls within
            // the last two minutes.
            Assert.InRange(rig.Connector.GetIdleProfileCreationDate(subject), DateTime.Now.AddMinutes(-2), DateTime.Now);

            // Activating the saved profile raises no progress beyond the final 100.
            Assert.True(rig.Connector.ActivateIdleProfile(subject));
            Assert.Equal(100, progress.Last());
            Assert.True(rig.Connector.StartMentalEffort(1));
            for (int second = 60; rig.Of(Code.MentalEffort).Count == 0; second++)
            {
                Assert.True(second < 300, "no MentalEffort row");
                rig.Play(Eeg(second * 512, 512));
                Thread.Sleep(20);
            }
            // effort started on sample 60 * 512: without the profile it would need a minute more
            Assert.InRange(rig.SampleOf(Code.MentalEffort), 61 * 512, 119 * 512);

            // Deleting the idle profile makes the creation date DateTime.MaxValue, the value
            // reported when no profile exists.
            Assert.True(rig.Connector.DeleteEEGProfile(subject, "idle"));
            Assert.Equal(DateTime.MaxValue, rig.Connector.GetIdleProfileCreationDate(subject));
        }

        [Fact]
        public void AppreciationComesFromTwoMinutesOfAttentionAndMeditation()
        {
            using Rig rig = new Rig(35);
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            rig.IdentifyTgam();
            Assert.True(rig.Connector.SetAppreciationEnabled(true));
            // No report is available before two minutes of eSense have been played.
            Assert.False(rig.Connector.RequestAppreciationReport());

            // 120 eSense packets, two minutes at one a second, all with attention 50 and
            // meditation 60.
            rig.Play(Enumerable.Repeat("PoorSignal 0 Attention 50 Meditation 60", 120).ToArray());
            rig.Await(Code.HeartTouching);
            // arousal 4.3544 + 0.0128 * 50 + 0.0294 * 60 = 6.76, liking 6.85, heart touching 6.55
            Assert.Equal("7 7 7", string.Join(" ", new[] { Code.Arousal, Code.Liking, Code.HeartTouching }.Select(c => Int(rig.Await(c)))));

            // After the two minutes, a report can be requested; it arrives as an Appreciation row
            // with the next packet.
            Assert.True(rig.Connector.RequestAppreciationReport());
            rig.Play("PoorSignal 0 Attention 50 Meditation 60");
            Assert.Equal(6, Int(rig.Await(Code.Appreciation)));   // (6.76 - 5.6) * 5
            // Switching off returns false.
            Assert.False(rig.Connector.SetAppreciationEnabled(false));
        }

        [Fact]
        public void CloseDisconnectsAndStopsReadingAndUnityModeLogsToTheFile()
        {
            // true selects the mode that writes SDKLog.txt in the working folder.
            using (Rig rig = new Rig(8, true))
            {
                Device gone = null;
                rig.Connector.DeviceDisconnected += (s, e) => gone = e.Device;
                rig.Connect(() => rig.Connector.Connect(rig.Port));

                // Close raises DeviceDisconnected for the connected device, and packets played
                // afterwards add no rows.
                rig.Connector.Close();
                Assert.Same(rig.Device, gone);
                int count = rig.Rows.Count;
                rig.Play("PoorSignal 200", "PoorSignal 200");
                Thread.Sleep(300);
                Assert.Equal(count, rig.Rows.Count);
            }

            // The log is read after the Rig is disposed. Each line ends in CRLF after a prefix
            // closed by ']'.
            string log = File.ReadAllText("SDKLog.txt");
            Assert.Contains("] Connector initialized.\r\n", log);
            Assert.Contains("] Connected to device on COM8.\r\n", log);
            Assert.Contains("] Device disconnected: COM8\r\n", log);
        }

        [Fact]
        public void UnityModeLogsEachLineOfTwoThreadsOnceAndScansAPortWithNoDeviceOnce()
        {
            using Rig rig = new Rig(42, true);
            List<Exception> errors = new List<Exception>();
            // Two threads write 1000 lines each at the same time. Any exception is collected,
            // since one thrown on a worker thread would not fail the test.
            Thread[] writers = new[] { "a", "b" }.Select(w => new Thread(() =>
            {
                try { for (int i = 0; i < 1000; i++) rig.Connector.writeToLog("Info", w + i); }
                catch (Exception ex) { lock (errors) errors.Add(ex); }
            })).ToArray();
            Array.ForEach(writers, t => t.Start());
            Array.ForEach(writers, t => t.Join());
            Assert.Empty(errors);
            string[] lines = File.ReadAllLines("SDKLog.txt");
            // Every line must appear exactly once, so concurrent writes neither drop nor duplicate
            // a line.
            Assert.All(new[] { "a", "b" }.SelectMany(w => Enumerable.Range(0, 1000).Select(i => w + i)),
                line => Assert.Single(lines, l => l.EndsWith("] " + line)));

            // a name longer than four characters is opened as \\.\COM49, where there is no device
            List<string> validated = new List<string>();
            int failed = 0;
            rig.Connector.DeviceValidating += (s, e) => { lock (validated) validated.Add(e.Connection.PortName); };
            rig.Connector.DeviceConnectFail += (s, e) => Interlocked.Increment(ref failed);
            // Connect on a port with no device is expected to validate it and fail.
            rig.Connector.Connect("COM49");
            Wait(() => failed > 0, "no DeviceConnectFail");
            // One more second lets a second validation or failure show up; the counts below must
            // still be one.
            Thread.Sleep(1000);
            Assert.Equal(1, failed);
            lock (validated) Assert.Equal(new[] { @"\\.\COM49" }, validated);
            Assert.False(rig.Connector.IsScanning);
        }
    }

    /// <summary>A Connector and the headset it reads, and every DataRow it delivers.</summary>
    internal sealed class Rig : IDisposable
    {
        public readonly string Port;
        /// <summary>
        /// Pseudo-terminal linked as Port. Tests write packets into it and read what the Connector
        /// sends.
        /// </summary>
        public readonly PseudoTerminal Headset;
        public readonly Connector Connector;
        /// <summary>
        /// Set from DeviceConnected; null until a connection is made.
        /// </summary>
        public Device Device;
        /// <summary>
        /// Every row delivered since connecting. It is guarded by its own lock because DataReceived
        /// fires while tests read it.
        /// </summary>
        private readonly List<DataRow> rows = new List<DataRow>();
        /// <summary>
        /// Set once DeviceConnected fires; Connect pumps packets until then.
        /// </summary>
        private readonly ManualResetEventSlim connected = new ManualResetEventSlim();

        public Rig(int com, bool unity = false)
        {
            // Device and algorithm settings live in static fields: start from the defaults.
            Connector.isManyChannel = false;
            Connector.ekgPersonalizationEnabled = true;
            Connector.energyLevelEnabled = true;
            Connector.heartAgeEnabled = false;
            Connector.respirationEnabled = false;
            Connector.mentaleffortEnabled = false;
            Connector.familiarityEnabled = false;
            // Resetting EKG state to idle keeps a previous test's training or detection from
            // carrying over.
            Connector.ekgState = Connector.EKG_IDLE;
            Port = "COM" + com;
            Headset = new PseudoTerminal(Port);
            // The unity flag selects the mode that logs to SDKLog.txt.
            Connector = new Connector(unity);
            // Blink detection is switched off on each new Connector, so only the tests that need
            // it turn it on.
            Connector.SetBlinkDetectionEnabled(false);
            Connector.DeviceConnected += (s, e) =>
            {
                Device = e.Device;
                // Subscribing inside DeviceConnected records rows from the device's first
                // DataReceived on.
                e.Device.DataReceived += (s2, d) => { lock (rows) rows.AddRange(d.DataRowArray); };
                connected.Set();
            };
        }

        public List<DataRow> Rows
        {
            // Returns a copy, so callers can enumerate and filter while rows keep arriving.
            get { lock (rows) return new List<DataRow>(rows); }
        }

        public List<DataRow> Of(Code code)
        {
            return Rows.Where(r => r.Type == code).ToList();
        }

        /// <summary>Starts a connection and plays a packet every 50 ms until the device is connected.</summary>
        public void Connect(Action start)
        {
            // Settle after connecting lets the packets pumped meanwhile be delivered, so each test
            // starts from a quiet stream.
            start();
            Pump(() => connected.IsSet, "DeviceConnected");
            Settle();
        }

        /// <summary>Plays a packet of an unidentified headset every 50 ms until done.</summary>
        public void Pump(Func<bool> done, string what)
        {
            // A packet with no model code. Ten seconds at 50 ms is about 200 packets, fewer than
            // the 768 after which the Connector identifies such a headset.
            byte[] packet = SessionFile.Encode("PoorSignal 200").Bytes;
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "no " + what);
                Headset.Write(packet);
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until the Connector has delivered all it was sent.</summary>
        public void Settle()
        {
            // Returns once the row count is unchanged across 150 ms.
            int count;
            do
            {
                count = Rows.Count;
                Thread.Sleep(150);
            } while (count != Rows.Count);
        }

        public void Play(params string[] lines)
        {
            // SessionFile.Encode turns each line into one packet, and all of them are written in a
            // single call.
            Headset.Write(lines.SelectMany(l => SessionFile.Encode(l).Bytes).ToArray());
        }

        /// <summary>Raw rows, 40 to a packet.</summary>
        public void Play(short[] samples)
        {
            List<string> lines = new List<string>();
            // For example, 512 samples make 13 packets, the last one holding 32 Raw values.
            for (int i = 0; i < samples.Length; i += 40)
                lines.Add(string.Join(" ", samples.Skip(i).Take(40).Select(v => "Raw " + v)));
            Play(lines.ToArray());
        }

        public DataRow Await(Code code, int timeout = 5000)
        {
            // Returns the first row of that code, not the newest.
            Wait(() => Of(code).Count > 0, "no " + code + " row", timeout);
            return Of(code)[0];
        }

        /// <summary>Plays a TGAM's packets (no identifying code): it is identified after 768 payloads.</summary>
        public void IdentifyTgam()
        {
            // Plays enough packets for the count to pass 768, whatever the connect pumping already
            // counted: with 20 counted, 780 more, 800 in all. The counter must then read exactly
            // 768.
            Play(Enumerable.Repeat("PoorSignal 200", 800 - Connector.isIdentified_pkt_cnt).ToArray());
            Await(Code.MSG_MODEL_IDENTIFIED);
            Assert.True(Connector.isTGAM && Connector.isFunctionEEG);
            Assert.Equal(768, Connector.isIdentified_pkt_cnt);
        }

        /// <summary>How many Raw rows came before the first row of code (the sample it came on).</summary>
        public int SampleOf(Code code)
        {
            List<DataRow> all = Rows;
            // Rows are kept in arrival order, so the Raw rows before the first row of code give
            // its sample number.
            return all.TakeWhile(r => r.Type != code).Count(r => r.Type == Code.Raw);
        }

        public void Dispose()
        {
            // Close raises DeviceDisconnected and ends reading before the pseudo-terminal is
            // disposed below.
            Connector.Close();
            // Close ran; the finalizer's Close would stop the next Connector's EKG timer (a static).
            GC.SuppressFinalize(Connector);
            Headset.Dispose();
        }
    }

    /// <summary>Waiting, and the signals the tests play.</summary>
    internal static class Signal
    {
        /// <summary>
        /// Polls every 20 ms and fails with what once timeout milliseconds have passed.
        /// </summary>
        public static void Wait(Func<bool> done, string what, int timeout = 5000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < timeout, what);
                Thread.Sleep(20);
            }
        }

        public static int Int(DataRow row)
        {
            // Reads the first four payload bytes as an Int32 in the machine's byte order.
            return BitConverter.ToInt32(row.Data, 0);
        }

        // Pseudo-random -16..15, fixed for each sample number.
        public static int Noise(long n)
        {
            // Casting to uint keeps the low 32 bits of the product, and shifting by 27 leaves
            // 0..31, hence -16..15. For example, n = 0 gives -16 and n = 1 gives 19 - 16 = 3.
            return (int)((uint)(n * 2654435761u) >> 27) - 16;
        }

        // EEG-like: 10 Hz alpha, 20 Hz beta, 6 Hz theta and noise.
        public static short[] Eeg(long from, int count)
        {
            short[] s = new short[count];
            for (int i = 0; i < count; i++)
            {
                // Time in seconds at 512 samples a second. Amplitudes 60 + 30 + 40 plus noise up
                // to 16 stay within ±146, well inside short.
                double t = (from + i) / 512.0;
                s[i] = (short)(60 * Math.Sin(2 * Math.PI * 10 * t) + 30 * Math.Sin(2 * Math.PI * 20 * t + 1)
                    + 40 * Math.Sin(2 * Math.PI * 6 * t + 2) + Noise(from + i));
            }
            return s;
        }

        // ECG-like: a sharp R peak (2400 counts, 9 samples) on each beat over a noisy baseline.
        public static short[] Ecg(long from, int count, Func<long, bool> beatAt)
        {
            short[] s = new short[count];
            for (int i = 0; i < count; i++)
            {
                double peak = 0;
                // The peak forms a triangle over the 9 samples after a beat: k = 4 gives 2400, k =
                // 3 or 5 gives 1800, and k = 0 or 8 gives 0. If beats come closer than 9 samples,
                // the largest k with a beat sets the value.
                for (int k = 0; k < 9; k++)
                    if (beatAt(from + i - k))
                        peak = 2400 * (1 - Math.Abs(k - 4) / 4.0);
                s[i] = (short)(peak + Noise(from + i));
            }
            return s;
        }
    }
}

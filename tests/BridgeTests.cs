/*
 * Runs the whole server in-process. Each test starts a Bridge on a free loopback port, with its
 * data folder under a temporary XDG_DATA_HOME, and talks to it through raw TCP clients that gather
 * everything they receive on a background thread. Bridge events arrive on other threads, so they
 * are noted in a locked list that tests poll with a timeout. Tests that need a headset play
 * packets, encoded from text lines, in a loop onto a pseudo-terminal opened under the port name
 * given to the Bridge. Dispose tears down in order: clients, the Bridge, the player thread and
 * terminal, then the environment variable and the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Headset;
using RalvoVia.ThinkGear;
using ThinkGear.Libraries;
using Xunit;
using ErrorEventArgs = ThinkGear.Libraries.ErrorEventArgs;

namespace ThinkGearConnector.Tests
{
    /// <summary>
    /// The server's jobs through TCP clients on 127.0.0.1, against a Bridge made and started as the
    /// program makes it, with its data folder in a temporary XDG_DATA_HOME. Where a job needs a
    /// headset, one plays on a pseudo-terminal linked under the test's own COM name.
    /// </summary>
    [Collection("Serial port")]
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// Every JSON keep-alive line starts with this text. Command skips such lines when looking
        /// for a reply.
        /// </summary>
        private const string JsonKeepAlive = "{\"poorSignalLevel\":200,";
        /// <summary>
        /// A text row for SessionFile.Encode. JSON clients are expected to see it as attention 50
        /// and meditation 60.
        /// </summary>
        private const string ESense = "PoorSignal 0 Attention 50 Meditation 60";

        // The word "data" in the folder's path: replies that name a file there still go to the client.
        private readonly string home = Path.Combine(Path.GetTempPath(), "bridge-data-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so that Dispose can restore the variable for later tests.
        /// </summary>
        private readonly string oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Bridge events as text, added from the Bridge's threads. Every read and write is under a
        /// lock on the list.
        /// </summary>
        private readonly List<string> events = new List<string>();
        private readonly List<Client> clients = new List<Client>();
        private Bridge bridge;
        private int port;
        private PseudoTerminal headset;
        private Thread player;
        /// <summary>
        /// Play replaces this array while the player thread reads it. The thread reads the field
        /// again at the start of each pass, so a swap takes effect on the next pass.
        /// </summary>
        private volatile byte[][] loop;
        /// <summary>
        /// Taken with Interlocked.Exchange, so a one-off packet is written exactly once.
        /// </summary>
        private byte[] oneOff;
        private volatile bool stopPlaying;

        private void Start(string headsetPort)
        {
            Directory.CreateDirectory(home);
            // The session file paths in the tests show that the Bridge's data folder ends up under
            // this variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            bridge = new Bridge();
            bridge.HeadsetPortName = headsetPort;
            bridge.ClientConnected += (s, e) => Note("ClientConnected");
            bridge.ClientDisconnected += (s, e) => Note("ClientDisconnected");
            bridge.HeadsetScanning += (s, e) => Note("HeadsetScanning " + ((HeadsetEventArgs)e).portName);
            bridge.HeadsetConnected += (s, e) => Note("HeadsetConnected " + ((HeadsetEventArgs)e).portName);
            bridge.HeadsetDisconnected += (s, e) => Note("HeadsetDisconnected " + ((HeadsetEventArgs)e).portName);
            bridge.HeadsetConnectionError += (s, e) => Note("HeadsetConnectionError " + ((ErrorEventArgs)e).type);
            bridge.HeadsetStatusNotification += (s, e) => Note("HeadsetStatusNotification " + ((StatusEventArgs)e).type);
            // Binding port 0 lets the OS pick a free port. The listener is stopped so the Bridge
            // can bind the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            bridge.Start("127.0.0.1", port);
        }

        private void Note(string e)
        {
            lock (events) events.Add(e);
        }

        private bool Seen(string e)
        {
            lock (events) return events.Contains(e);
        }

        private int Count(string e)
        {
            lock (events) return events.Count(x => x == e);
        }

        private string Events()
        {
            // Each event appears once, to keep failure messages short.
            lock (events) return string.Join(", ", events.Distinct());
        }

        private void WaitEvent(string e, int timeout = 15000)
        {
            // On failure, the message lists what did happen, in place of the missing event.
            Assert.True(Until(() => Seen(e), timeout), "no " + e + " among: " + Events());
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the timeout passes. It returns false
        /// rather than throwing, so callers decide whether to assert. The condition is checked
        /// before the clock, so it gets one last try after the deadline.
        /// </summary>
        private static bool Until(Func<bool> condition, int timeout = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private Client Connect(string firstMessage = null)
        {
            Client c = new Client(port);
            // Kept so that Dispose closes every client, even when a test fails part way.
            clients.Add(c);
            if (firstMessage != null)
                c.Send(firstMessage);
            return c;
        }

        /// <summary>Plays the headset on a pseudo-terminal linked as name: the packets of the lines, over and over (oneOff once first).</summary>
        private void Play(string name, params string[] lines)
        {
            // Only the first call opens the terminal and starts the thread. Later calls just
            // change what is played.
            loop = lines.Select(l => SessionFile.Encode(l).Bytes).ToArray();
            if (headset != null) return;
            headset = new PseudoTerminal(name);
            player = new Thread(delegate ()
            {
                try
                {
                    while (!stopPlaying)
                    {
                        // A pending one-off replaces one whole pass of the loop. Otherwise every
                        // packet of the loop is written in order.
                        byte[] next = Interlocked.Exchange(ref oneOff, null);
                        foreach (byte[] p in next != null ? new[] { next } : loop)
                            headset.Write(p);
                    }
                }
                catch (IOException) { }
            });
            player.IsBackground = true;
            player.Start();
        }

        /// <summary>Waits for the 0xC2 (reconnect) command on the headset's port.</summary>
        private bool HeadsetGotC2()
        {
            // Reads in 100 ms slices until one slice holds the byte, giving up after Until's
            // default of 10 s.
            return Until(() => headset.Read(100).Contains((byte)0xC2));
        }

        public void Dispose()
        {
            // Set first so the player leaves its loop. The one-second Join lets it finish before
            // the terminal it writes to is disposed.
            stopPlaying = true;
            foreach (Client c in clients) c.Dispose();
            if (bridge != null && bridge.IsStarted) bridge.Stop();
            if (player != null) player.Join(1000);
            if (headset != null) headset.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldHome);
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }

        [Fact]
        public void SilentClientGetsTheBinaryKeepAliveWithoutHeadset()
        {
            // There is no Play call, so no headset ever answers on this port.
            Start("COM91");
            Client c = Connect();
            // A client that sends nothing is expected to get this binary packet. The first 16
            // bytes must be two copies of it.
            byte[] keepAlive = { 0xAA, 0xAA, 0x04, 0x02, 0xC8, 0x03, 0x40, 0xF2 };
            Assert.True(Until(() => c.Bytes.Length >= 16));
            Assert.Equal(keepAlive.Concat(keepAlive), c.Bytes.Take(16));
        }

        [Fact]
        public void PolicyFileRequestGetsTheCrossDomainPolicy()
        {
            Start("COM92");
            Client c = Connect("<policy-file-request/>");
            // The policy ends with a NUL byte, so the wait is for that end.
            Assert.True(Until(() => c.Text.Contains("</cross-domain-policy>\0")), c.Text);
            Assert.Contains("<cross-domain-policy>\n<allow-access-from domain=\"*\" to-ports=\"*\" />\n</cross-domain-policy>\0", c.Text);
        }

        [Fact]
        public void ClientsAreCountedAndReportedAsTheyComeAndGo()
        {
            Start("COM93");
            Client first = Connect();
            Connect();
            // The count and the events both come from other threads, hence the polling until both
            // agree.
            Assert.True(Until(() => bridge.ConnectedClients == 2 && Count("ClientConnected") == 2));
            first.Dispose();
            Assert.True(Until(() => bridge.ConnectedClients == 1 && Count("ClientDisconnected") == 1));
        }

        [Fact]
        public void SessionCommandsAnswerTheClientAndEventsGoToListeners()
        {
            Start("COM94");
            Client listener = Connect("{\"format\":\"EventListener\"}");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor(JsonKeepAlive));

            // An empty string means the reply was only the terminator.
            Assert.Equal("", c.Command("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"Game\"}"));
            c.Send("{\"eventType\":\"click\"}");
            // The event sent by c is awaited on the EventListener client.
            Assert.NotNull(listener.WaitFor("\"eventId\":1,\"event\":{\"eventType\":\"click\"}}"));
            string stopped = c.Command("{\"stopRecording\":true}");
            string file = Path.Combine(home, "RalvoVia, Inc.", "ThinkGear Connector", "Sessions", "1", "Game", "1.json");
            Assert.Equal("{\"status\":\"recordingStopped\",\"sessionId\":1,\"filePath\":\"" + file + "\"}", stopped);
            Assert.Contains("\"eventType\":\"click\"", File.ReadAllText(file));

            Assert.Equal("{\"appNames\":[\"Game\"]}", c.Command("{\"getAppNames\":true}"));
            Assert.StartsWith("{\"availableSessionIds\":[{\"sessionId\":1,\"timeStamp\":\"", c.Command("{\"getSessionIds\":\"Game\"}"));
            c.Send("{\"getSessionId\":1,\"applicationName\":\"Game\"}");
            // The data reply to c's getSessionId is awaited on the listener.
            Assert.StartsWith("{\"sessionId\":1,\"data\":[{\"timeStamp\":", listener.WaitFor("\"data\""));

            Assert.Equal("", c.Command("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"Game\"}"));
            // A start creates the next session file, 2.json, at once. Cancel then deletes it.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(file), "2.json")));
            Assert.Equal("{\"status\":\"canceled\"}", c.Command("{\"cancelRecording\":true}"));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(file), "2.json")));
        }

        [Fact]
        public void UserCommandsSetListAndDeleteUsers()
        {
            Start("COM95");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor(JsonKeepAlive));
            // userId 0 is treated as a new user and gets id 2.
            Assert.Equal("{\"setUserSuccess\":{\"userId\":2,\"userName\":\"Ann\"}}", c.Command("{\"setUser\":{\"userId\":0,\"userName\":\"Ann\"}}"));
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Default\"},{\"userId\":2,\"userName\":\"Ann\"}]}", c.Command("{\"getUsers\":true}"));
            Assert.StartsWith("{\"deleteUserSuccess\":{\"userId\":2,", c.Command("{\"deleteUser\":{\"userId\":2}}"));
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Default\"}]}", c.Command("{\"getUsers\":true}"));
            // The deletion is written through to Users.json in the Sessions folder.
            string users = File.ReadAllText(Path.Combine(home, "RalvoVia, Inc.", "ThinkGear Connector", "Sessions", "Users.json"));
            Assert.DoesNotContain("Ann", users);
        }

        [Fact]
        public void ARefusedApplicationNameLeavesTheServerAnswering()
        {
            Start("COM96");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor(JsonKeepAlive));
            // Refused requests are sent raw, each followed by a sleep so the server handles it.
            // The server must then still answer commands and accept a new client.
            c.Send("{\"startRecording\":{},\"applicationName\":\"../2\"}");
            Thread.Sleep(200);
            // A start without applicationName.
            c.Send("{\"startRecording\":{\"eSense\":true}}");
            Thread.Sleep(200);
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Default\"}]}", c.Command("{\"getUsers\":true}"));
            Assert.NotNull(Connect("{\"format\":\"Json\"}").WaitFor(JsonKeepAlive));
        }

        [Fact]
        public void ClientsThatHangUpBeforeTheirReplyOrAnEventLeaveTheServerAnsweringTheOthers()
        {
            Start("COM97");
            // the listener that hangs up is taken first, so it comes before the other in the list
            Client gone = Connect("{\"format\":\"EventListener\"}");
            Thread.Sleep(300);
            Client listener = Connect("{\"format\":\"EventListener\"}");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor(JsonKeepAlive));
            Assert.Equal("", c.Command("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"Game\"}"));

            Client d = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(d.WaitFor(JsonKeepAlive));
            // d asks and then resets before reading, so the Bridge's reply goes to a dead
            // connection. c must still be answered afterwards.
            d.Send("{\"getUsers\":true}");
            d.HangUp();
            Thread.Sleep(200);
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Default\"}]}", c.Command("{\"getUsers\":true}"));

            Assert.NotNull(c.WaitFor(JsonKeepAlive));
            // gone is reset just before the event, so delivering the event to the first listener
            // fails. The second listener must still get it.
            gone.HangUp();
            c.Send("{\"eventType\":\"click\"}");
            Assert.NotNull(listener.WaitFor("\"eventId\":1,\"event\":{\"eventType\":\"click\"}}"));
        }

        [Fact]
        public void AListenerThatHangsUpDuringASessionTransferLeavesTheServerAnswering()
        {
            Start("COM99");
            string folder = Path.Combine(home, "RalvoVia, Inc.", "ThinkGear Connector", "Sessions", "1", "Long");
            Directory.CreateDirectory(folder);
            // A 4000-line session makes the reply long enough to still be on its way when the
            // listener resets.
            File.WriteAllLines(Path.Combine(folder, "1.json"), Enumerable.Range(0, 4000).Select(i => "{\"timeStamp\":" + i + ",\"rawEeg\":5}"));
            Client gone = Connect("{\"format\":\"EventListener\"}");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor(JsonKeepAlive));
            gone.Send("{\"getSessionId\":1,\"applicationName\":\"Long\"}");
            // The hang-up comes only after part of the reply has arrived, that is, during the
            // transfer.
            Assert.True(Until(() => gone.Bytes.Length > 0));
            gone.HangUp();
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Default\"}]}", c.Command("{\"getUsers\":true}"));
            Client listener = Connect("{\"format\":\"EventListener\"}");
            Thread.Sleep(300);
            listener.Send("{\"getSessionId\":1,\"applicationName\":\"Long\"}");
            // A new listener then gets the whole session, ending with its last line.
            Assert.EndsWith("{\"timeStamp\":3999,\"rawEeg\":5}]}", listener.WaitFor("\"data\""));
        }

        [Fact]
        public void GetSessionIdWithoutAnApplicationNameLeavesTheServerAnswering()
        {
            Start("COM100");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor(JsonKeepAlive));
            // Sent with no reply expected. The next query must still answer, with null because no
            // session exists.
            c.Send("{\"getSessionId\":1}");
            Thread.Sleep(200);
            Assert.Equal("{\"availableSessionIds\":null}", c.Command("{\"getSessionIds\":\"Game\"}"));
        }

        [Fact]
        public void StartAfterStopServesClientsAgain()
        {
            Start("COM98");
            bridge.Stop();
            // Same port as before, so the first Stop must free it.
            bridge.Start("127.0.0.1", port);
            Assert.NotNull(Connect("{\"format\":\"Json\"}").WaitFor(JsonKeepAlive));
        }

        [Fact]
        public void JsonClientsGetKeepAliveLinesThenHeadsetRowsWithRawOnlyWhenEnabled()
        {
            Start("COM22");
            Play("COM22", ESense, "Raw 5");
            Client raw = Connect("{\"enableRawOutput\":true,\"format\":\"Json\"}");
            Client noRaw = Connect("{\"enableRawOutput\":false,\"format\":\"Json\"}");
            // The first lines, before headset rows, are keep-alives that carry the scanning
            // status.
            Assert.NotNull(raw.WaitFor("{\"poorSignalLevel\":200,\"status\":\"scanning\"}"));
            // 15 s, since the headset must be found before rows arrive.
            Assert.NotNull(raw.WaitFor("{\"eSense\":{\"attention\":50,\"meditation\":60},", 15000));
            Assert.NotNull(raw.WaitFor("{\"rawEeg\":5"));
            Assert.NotNull(noRaw.WaitFor("{\"eSense\":{\"attention\":50,\"meditation\":60},"));
            // The client that turned raw output off never receives rawEeg.
            Assert.DoesNotContain("rawEeg", noRaw.Text);
        }

        [Fact]
        public void HeadsetEventsFollowScanErrorConnectionAndTheLastClientLeaving()
        {
            Start("COM23");
            Client c = Connect();
            WaitEvent("HeadsetScanning COM23");
            // Nothing plays yet, so the first scan is expected to fail with ScanError.
            WaitEvent("HeadsetConnectionError ScanError");
            // Once the terminal plays, the Bridge connects to it on a later scan.
            Play("COM23", ESense, "Raw 5");
            WaitEvent("HeadsetConnected COM23");
            Assert.True(bridge.IsHeadsetConnected);
            // Closing the only client is expected to disconnect the headset.
            c.Dispose();
            WaitEvent("HeadsetDisconnected COM23");
            Assert.False(bridge.IsHeadsetConnected);
        }

        [Fact]
        public void StopWithAClientAndAHeadsetDisconnectsTheHeadsetWithoutScanningAgain()
        {
            Start("COM27");
            Play("COM27", ESense, "Raw 5");
            Connect();
            WaitEvent("HeadsetConnected COM27");
            bridge.Stop();
            // Stop reports the headset disconnect itself, not an AbruptDisconnectError, and drops
            // all clients.
            Assert.True(Seen("HeadsetDisconnected COM27"), Events());
            Assert.False(Seen("HeadsetConnectionError AbruptDisconnectError"));
            Assert.Equal(0, bridge.ConnectedClients);
        }

        [Fact]
        public void DongleStatusRowsAreAnsweredOnThePortAndLowBatteryIsNotified()
        {
            Start("COM25");
            Play("COM25", "DongleStatus 1");
            Client c = Connect("{\"format\":\"Json\"}");
            WaitEvent("HeadsetConnected COM25");
            // a searching dongle: the clients keep getting keep-alive lines
            Assert.NotNull(c.WaitFor("{\"poorSignalLevel\":200,\"status\":\"notscanning\"}"));
            // Each Play swaps the looped packets. A not-found row is expected to make the Bridge
            // write 0xC2 on the port.
            Play("COM25", "HeadsetNotFound 0 0");
            Assert.True(HeadsetGotC2());
            // A Battery 100 row, which the test expects to raise BatteryLow.
            Play("COM25", "Battery 100");
            WaitEvent("HeadsetStatusNotification BatteryLow");
            // Drains what is already on the port, so the next 0xC2 must come from the DongleStatus
            // 0 row.
            while (headset.Read(300).Length > 0) { }
            Play("COM25", "DongleStatus 0");
            Assert.True(HeadsetGotC2());
        }

        [Fact]
        public void HeadsetRowsAreRecordedIntoTheOpenSession()
        {
            Start("COM24");
            Play("COM24", ESense, "Raw 5");
            Client c = Connect("{\"format\":\"Json\"}");
            Assert.NotNull(c.WaitFor("\"eSense\"", 15000));
            c.Send("{\"startRecording\":{\"eSense\":true,\"rawEeg\":true},\"applicationName\":\"Rec\"}");
            string file = Path.Combine(home, "RalvoVia, Inc.", "ThinkGear Connector", "Sessions", "1", "Rec", "1.json");
            // The file appears as soon as the start is handled.
            Assert.True(Until(() => File.Exists(file)));
            // A later eSense line makes sure rows arrive while the file is open.
            Assert.NotNull(c.WaitFor("\"eSense\""));
            c.Send("{\"stopRecording\":true}");
            Assert.EndsWith("\"filePath\":\"" + file + "\"}", c.WaitFor("recordingStopped"));
            string session = File.ReadAllText(file);
            Assert.Contains(",\"eSense\":{\"attention\":50,\"meditation\":60}}", session);
            Assert.Contains(",\"rawEeg\":5", session);
        }

        [Fact]
        public void MentalEffortReachesTheJsonClientThatEnabledItAtItsRateAndFamiliarityIsNotStarted()
        {
            // Both static switches are cleared first. Only the client's enableMentalEffort should
            // then bring mental effort values, and familiarity stays off.
            Connector.mentaleffortEnabled = false;
            Connector.familiarityEnabled = false;
            Start("COM26");
            // Rows are parsed once the headset is identified (768 packets). Poor signal is then
            // given once, before the raw buffer holds a second of samples, and stays good.
            Play("COM26", "Attention 1");
            Client c = Connect("{\"format\":\"Json\",\"enableRawOutput\":true,\"enableMentalEffort\":true,\"setMentalEffortAndFamiliarityOutputRate\":20}");
            Assert.NotNull(c.WaitFor("\"attention\":1,", 15000));
            // Seeded, so the wave is the same on each run.
            Random noise = new Random(7);
            List<string> wave = new List<string>();
            // 512 Raw values, 32 per line, mixing sines at 10, 21 and 6 cycles per 512 samples
            // plus noise from -15 to 15. The player repeats this block.
            for (int t = 0; t < 512; t += 32)
                wave.Add(string.Join(" ", Enumerable.Range(t, 32).Select(i => "Raw " + (int)(60 * Math.Sin(i * 2 * Math.PI * 10 / 512)
                    + 30 * Math.Sin(i * 2 * Math.PI * 21 / 512) + 40 * Math.Sin(i * 2 * Math.PI * 6 / 512) + noise.Next(-15, 16)))));
            // Good signal is sent once, ahead of the wave, as the note above requires.
            oneOff = SessionFile.Encode("PoorSignal 0").Bytes;
            Play("COM26", wave.ToArray());
            Assert.NotNull(c.WaitFor("{\"mentalEffort\":", 60000));
            string text = c.Text;
            // the first value needs 60 s of samples and then one output interval of 20 s
            int samples = text.Substring(0, text.IndexOf("{\"mentalEffort\":")).Split("{\"rawEeg\":").Length - 1;
            // 60*512 + 20*512 = 40960 samples at the least.
            Assert.True(samples >= 60 * 512 + 20 * 512, samples + " samples");
            Assert.DoesNotContain("familiarity", text);
        }

        /// <summary>
        /// A raw TCP client whose thread appends every received byte to a buffer. Lines are taken
        /// from the buffer's text from the seen offset on, and seen only moves forward.
        /// </summary>
        private sealed class Client : IDisposable
        {
            private readonly TcpClient tcp = new TcpClient();
            private readonly MemoryStream received = new MemoryStream();
            private int seen;

            public Client(int port)
            {
                tcp.Connect(IPAddress.Loopback, port);
                NetworkStream stream = tcp.GetStream();
                Thread reader = new Thread(delegate ()
                {
                    byte[] b = new byte[65536];
                    int n;
                    try
                    {
                        // Reads until the server closes. Any exception just ends the thread.
                        while ((n = stream.Read(b, 0, b.Length)) > 0)
                            lock (received) received.Write(b, 0, n);
                    }
                    catch (Exception) { }
                });
                reader.IsBackground = true;
                reader.Start();
            }

            public byte[] Bytes
            {
                get { lock (received) return received.ToArray(); }
            }

            public string Text
            {
                // Latin-1 maps each byte to one char, so text offsets match byte offsets and
                // binary keep-alives decode without error.
                get { return Encoding.Latin1.GetString(Bytes); }
            }

            public void Send(string s)
            {
                byte[] b = Encoding.UTF8.GetBytes(s);
                tcp.GetStream().Write(b, 0, b.Length);
            }

            /// <summary>The next whole line (lines end in '\r') holding the text; null when none comes in time.</summary>
            public string WaitFor(string text, int timeout = 10000)
            {
                return Next(line => line.Contains(text), timeout);
            }

            /// <summary>Sends a command and returns the next line that is not a keep-alive.</summary>
            public string Command(string command)
            {
                string text = Text;
                // Skips every line already complete, so the answer must come after this send. A
                // partial line is kept and still read.
                seen = text.LastIndexOf('\r') + 1;
                Send(command);
                return Next(line => !line.StartsWith(JsonKeepAlive), 5000);
            }

            /// <summary>
            /// Returns null when Until times out.
            /// </summary>
            private string Next(Func<string, bool> match, int timeout)
            {
                string found = null;
                Until(delegate ()
                {
                    string text = Text;
                    int end;
                    // Walks complete lines from seen and moves seen past each one, match or not,
                    // so no line is matched twice. It stops at the first match, leaving later
                    // lines for the next call.
                    while (found == null && (end = text.IndexOf('\r', seen)) >= 0)
                    {
                        string line = text.Substring(seen, end - seen);
                        seen = end + 1;
                        if (match(line)) found = line;
                    }
                    return found != null;
                }, timeout);
                return found;
            }

            /// <summary>Hangs up at once with a reset, as a client that quits with data unread does.</summary>
            public void HangUp()
            {
                // Linger on with a zero timeout makes Close send a reset instead of a normal
                // close.
                tcp.LingerState = new LingerOption(true, 0);
                tcp.Close();
            }

            public void Dispose()
            {
                tcp.Close();
            }
        }
    }
}

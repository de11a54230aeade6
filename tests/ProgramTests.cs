/*
 * Runs the built program as a child process and drives it through its standard streams. Each test
 * starts it with its config and data locations inside a fresh temporary folder. It sends commands
 * as lines on standard input and waits for lines on standard output. Output lines queue in lines
 * from a background reader, and Expect drains them in order, so a line passed over is gone for
 * later calls. Saved reads back the preference file, and Dispose stops a program still running and
 * deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ThinkGearConnector.Tests
{
    // The program as a user runs it on the MonoMac stand-in: clicks as lines on its standard input,
    // what the screen shows as lines on its standard output. It always serves on 127.0.0.1:13854, so
    // these tests run one after another (one collection, which other tests on that port can join) and
    // each quits the program.
    [Collection("Port 13854")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so preferences, login items and the COM1 link never leak
        /// between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the output handler on another thread and emptied by Expect, so it must be
        /// thread-safe.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private Process process;

        private void Start()
        {
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            // Uses the host running the tests when DOTNET_HOST_PATH is set, otherwise dotnet on
            // the path.
            ProcessStartInfo info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ThinkGear.dll"));
            info.WorkingDirectory = folder;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Keeps the program's saved defaults inside the folder, where Saved and the login-item
            // test read and seed them.
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
            info.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            process = Process.Start(info);
            // The handler is attached before reading starts, so no line is lost. A null Data marks
            // the end of the stream.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // Returns only after the idle image shows, so later clicks reach a started program.
            Expect("status item image: status-new-idle.png");
        }

        private void Click(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        // Waits for a line that starts with the text, passing over the lines before it.
        private string Expect(string text)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            string line;
            // The wait is recomputed on each take, so 30 s is the total. It is held at zero once
            // passed, because TryTake rejects negative spans other than infinite.
            while (lines.TryTake(out line, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero))
                if (line.StartsWith(text))
                    return line;
            Assert.Fail("the program never showed: " + text);
            return null;
        }

        private void Quit()
        {
            Click("terminate:");
            Expect("application quit");
            Assert.True(process.WaitForExit(10000));
        }

        private string Saved(string key)
        {
            // The file is an XML property list whose dict alternates key elements and value
            // elements.
            var items = XDocument.Load(Path.Combine(folder, "config", "com.ralvovia.ThinkGearConnector.plist")).Root.Element("dict").Elements().ToList();
            int i = items.FindIndex(e => e.Name == "key" && e.Value == key);
            // Returns a string value's text, or otherwise the element name, so booleans read as
            // "true" or "false". A missing key gives null.
            return i < 0 ? null : items[i + 1].Name == "string" ? items[i + 1].Value : items[i + 1].Name.LocalName;
        }

        public void Dispose()
        {
            // Covers tests that fail before quitting. It ends the program's input and kills it if
            // it has not exited within 10 s.
            if (process != null && !process.HasExited) {
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                    process.Kill();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartShowsIdleStatusListensAndNotifies()
        {
            Start();
            Expect("notification: Welcome to RalvoVia - ThinkGear Connector has started.");
            using (TcpClient client = new TcpClient("127.0.0.1", 13854))
                Assert.True(client.Connected);
            Quit();
        }

        [Fact]
        public void StatusMenuCountsClientsConnectingAndLeaving()
        {
            Start();
            TcpClient client = new TcpClient("127.0.0.1", 13854);
            // Expect matches a prefix, so the whole line is compared to pin down the singular
            // wording.
            Assert.Equal("menu item: 1 connected application", Expect("menu item: 1 connected"));
            client.Close();
            Expect("menu item: No connected applications");
            Quit();
        }

        [Fact]
        public void ScanWithoutHeadsetShowsErrorAndRetryClearsIt()
        {
            Start();
            using (TcpClient client = new TcpClient("127.0.0.1", 13854)) {
                // With no headset, the scan started by a connecting client ends in the red image
                // and a Retry item.
                Expect("status item image: hourglass.png");
                Expect("status item image: exclamation-red.png");
                Expect("menu item: Retry (retryConnection:)");
                Click("retryConnection:");
                Expect("status item image: status-new-connected.png");
                Quit();
            }
        }

        [Fact]
        public void HeadsetOnCom1ConnectsAndItsPortIsSavedAsDefault()
        {
            // the headset stand-in's pseudo-terminal, linked as COM1 in the program's folder, plays poor-signal packets
            Directory.CreateDirectory(folder);
            // Writes one packet every 20 ms from the start, so data flows before the program opens
            // the port.
            byte[] packet = Headset.SessionFile.Encode("PoorSignal 0").Bytes;
            using (Headset.PseudoTerminal terminal = new Headset.PseudoTerminal(Path.Combine(folder, "COM1")))
            using (Timer headset = new Timer(_ => terminal.Write(packet), null, 0, 20)) {
                Start();
                using (TcpClient client = new TcpClient("127.0.0.1", 13854)) {
                    Expect("status item image: hourglass.png");
                    Expect("status item image: status-new-connected.png");
                    Quit();
                }
            }
            Assert.Equal("COM1", Saved("defaultPort"));
        }

        [Fact]
        public void PreferencePanesShowAndCheckboxesAreKeptInTheDefaults()
        {
            Start();
            Click("openPreferences:");
            Expect("window content: generalView | [ ] Load on startup (checkboxPressed: 1) | [ ] Enable debugging (checkboxPressed: 2) | [x] Enable notifications (checkboxPressed: 3) | pop-up: /Dev/tty.MindWaveMobile-SPPDev, /dev/tty.MindSet-DevB, /dev/tty.MindWave");
            // Turns debugging on and notifications off. The saved values are read only after the
            // window has closed.
            Click("checkboxPressed: 2");
            Click("checkboxPressed: 3");
            Expect("window control: [ ] Enable notifications");
            Click("aboutSelected:");
            Expect("window content: aboutView | \"ThinkGear Connector\" | \"v1.0 ()\"");
            Click("troubleshootingSelected:");
            Expect("window content: troubleshootingView | \"If the headset");
            Click("performClose:");
            Expect("window closed: Preferences");
            Assert.Equal("true", Saved("enableDebugging"));
            Assert.Equal("false", Saved("enableNotifications"));
            Quit();
        }

        [Fact]
        public void NotificationsTurnedOffShowNoneOnTheNextStart()
        {
            Start();
            Click("openPreferences:");
            Click("checkboxPressed: 3");
            Expect("window control: [ ] Enable notifications");
            Quit();
            // The second start reads the defaults the first one saved in the same folder.
            Start();
            Click("openPreferences:");
            string line;
            // An empty prefix matches every line, so all output up to the preferences window is
            // checked for notifications.
            while (!(line = Expect("")).StartsWith("window content:"))
                Assert.DoesNotContain("notification:", line);
            Quit();
        }

        [Fact]
        public void LoadOnStartupAddsAndRemovesTheLoginItemAndOutlivesARestart()
        {
            Start();
            Click("openPreferences:");
            Expect("window content: generalView | [ ] Load on startup");
            Click("checkboxPressed: 1");
            Expect("window control: [x] Load on startup");
            Quit();
            Start();
            Click("openPreferences:");
            Expect("window content: generalView | [x] Load on startup");
            Click("checkboxPressed: 1");
            Click("performClose:");
            Click("openPreferences:");
            Expect("window content: generalView | [ ] Load on startup");
            Quit();
        }

        [Fact]
        public void LoginItemWhoseFileIsMissingIsNeitherTakenForThisProgramNorRemoved()
        {
            string missing = Path.Combine(folder, "Missing.app");
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            // Seeds the login-item list with one entry whose application does not exist.
            File.WriteAllText(Path.Combine(folder, "config", "loginitems.txt"), missing + "\n");
            Start();
            Click("openPreferences:");
            Expect("window content: generalView | [ ] Load on startup");
            Click("checkboxPressed: 1");
            Click("checkboxPressed: 1");
            Expect("window control: [ ] Load on startup");
            Quit();
            // Checking and unchecking must leave the seeded entry as the only line.
            Assert.Equal(new[] { missing }, File.ReadAllLines(Path.Combine(folder, "config", "loginitems.txt")));
        }

        [Fact]
        public void ReportBugAndSupportOpenTheirAddresses()
        {
            Start();
            Click("reportBug:");
            Expect("open url: http://support.example/discussion/new?discussion[title]=ThinkGear%20Connector%20Bug");
            Click("openSupport:");
            Expect("open url: http://support.example");
            Quit();
        }

        [Fact]
        public void QuitStopsTheServerAndDropsItsClients()
        {
            Start();
            TcpClient client = new TcpClient("127.0.0.1", 13854);
            Expect("menu item: 1 connected application");
            Click("terminate:");
            // The client is dropped before the quit line appears, and it is closed only after the
            // process has exited.
            Expect("menu item: No connected applications");
            Expect("application quit");
            Assert.True(process.WaitForExit(10000));
            client.Close();
        }
    }
}

/*
 * Drives the Connector's signal algorithms end to end. Each test builds a Rig on its own COM
 * number, plays synthetic EKG or EEG samples from Signal through the pseudo-terminal, and checks
 * the rows and events the Connector produces. The EKG tests share the events list and the running
 * sample counter, so successive Touch calls continue one unbroken ECG stream and look only at
 * events raised after they begin. Personalize wraps a test with a fresh user name and the static
 * personalization event, then unsubscribes and deletes that user's template and parameter files
 * whether or not the test passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RalvoVia.ThinkGear;
using Xunit;
using static ThinkGearConnector.Tests.Signal;

namespace ThinkGearConnector.Tests
{
    /// <summary>
    /// The Connector's algorithm jobs on played signals (see ConnectorTests).
    /// </summary>
    [Collection("Serial port")]
    public class ConnectorAlgorithmsTests
    {
        /// <summary>
        /// Per-user template and parameter files are read and written below this folder.
        /// Personalize deletes a test user's file from its templates and parameters subfolders.
        /// </summary>
        private static readonly string EkgFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RalvoVia", "EKG");

        /// <summary>
        /// Personalization events are added by the Connector's handler while Touch reads them, so
        /// every access to this list holds its lock.
        /// </summary>
        private readonly List<EKGPersonalizationEventArgs> events = new List<EKGPersonalizationEventArgs>();
        /// <summary>
        /// Next sample number of the ECG played by Touch and the Send test. Carrying it across
        /// calls keeps beats evenly spaced from one touch to the next.
        /// </summary>
        private long sample;

        /// <summary>
        /// Beats fall where n % 256 is 100, that is on samples 100, 356, 612 and so on. That is one
        /// beat every 256 samples: at 512 samples a second, two a second, or 120 a minute.
        /// </summary>
        private static bool Beat120(long n)
        {
            return n % 256 == 100;
        }

        /// <summary>
        /// Connects a Rig on the given COM number and plays one packet whose code identifies an EKG
        /// model. It waits for the identification row before handing the rig back.
        /// </summary>
        private Rig EkgSensor(int com)
        {
            Rig rig = new Rig(com);
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            rig.Play("EGODebug3 0 0 0xF0");     // a BMD100: EKG
            rig.Await(Code.MSG_MODEL_IDENTIFIED);
            return rig;
        }

        /// <summary>
        /// Holds a finger on the sensor (firmware contact 200, beats) until the EKG personalization
        /// reports something other than a touch request, then lets go (0).
        /// </summary>
        private string Touch(Rig rig)
        {
            int seen;
            // Events already in the list belong to earlier touches; report skips them.
            lock (events) seen = events.Count;
            Func<EKGPersonalizationEventArgs> report = () =>
            {
                // Touch-request events are passed over, so the loop keeps feeding beats until a
                // step, trained or identified status arrives.
                lock (events) return events.Skip(seen).FirstOrDefault(e => e.statusMessage != Connector.MSG_EKG_TRAIN_TOUCH);
            };
            rig.Play("PoorSignal 200");
            // Plays one second (512 samples) per pass, advancing the shared sample so the next
            // touch carries on where this one stopped.
            for (long start = sample; report() == null; sample += 512)
            {
                // Gives up after 60 seconds of signal, which is 60 * 512 = 30720 samples.
                Assert.True(sample - start < 60 * 512, "no EKG personalization event");
                rig.Play(Ecg(sample, 512, Beat120));
            }
            // Contact is released and 40 more samples are played, and Settle waits for the rows to
            // stop changing before the report is read again.
            rig.Play("PoorSignal 0");
            rig.Play(Ecg(sample, 40, Beat120));
            sample += 40;
            rig.Settle();
            return Describe(report());
        }

        private static string Describe(EKGPersonalizationEventArgs e)
        {
            // For example, 270:1 for the first training step, or 268:<user> for an identification.
            return e.statusMessage + (e.dataMessage == null ? "" : ":" + e.dataMessage);
        }

        private void Personalize(Action<string> test)
        {
            // A unique name keeps each run's template and parameter files apart from any other's.
            string user = "ekg-test-" + Guid.NewGuid().ToString("N");
            EventHandler<EKGPersonalizationEventArgs> onEvent = (s, e) => { lock (events) events.Add(e); };
            // The event is static, so the handler is removed in finally. Otherwise it would keep
            // filling events during later tests.
            Connector.EKGPersonalizationEvent += onEvent;
            try
            {
                test(user);
            }
            finally
            {
                Connector.EKGPersonalizationEvent -= onEvent;
                File.Delete(Path.Combine(EkgFolder, "templates", user + ".json"));
                File.Delete(Path.Combine(EkgFolder, "parameters", user + ".json"));
            }
        }

        // EKGloadParams(name) reads EKG/parameters/<name>.json: with templateNum 1 a template is one beat,
        // which identifies its user only if it reloads with that beat (EkgTemplate.loadJson). With the
        // default parameters, three touches make a template of three.
        [Fact]
        public void EkgPersonalizationTrainsAUserWithLoadedOrDefaultParametersIdentifiesAndDeletesThem()
        {
            Personalize(user =>
            {
                using Rig rig = EkgSensor(36);
                string template = Path.Combine(EkgFolder, "templates", user + ".json");
                // With templateNum 1, a single touch finishes training. The Single check on
                // templateArray below confirms a one-beat template.
                File.WriteAllText(Path.Combine(EkgFolder, "parameters", user + ".json"), "{\"templateNum\":1,\"templatesForDist\":1}");
                // 1 means the parameters file for this user was read.
                Assert.Equal(1, rig.Connector.EKGloadParams(user));
                rig.Connector.EKGstartLongTraining(user);
                Assert.Equal("269", Touch(rig));
                Assert.Single((JArray)JObject.Parse(File.ReadAllText(template))["templateArray"]);
                rig.Connector.EKGstartDetection();
                // Detection recognises the user just trained: status 268 with the user's name as
                // data.
                Assert.Equal("268:" + user, Touch(rig));
                // Deleting the user removes the template file, which the next line checks.
                Assert.True(rig.Connector.EKGdeleteUser(user));
                Assert.False(File.Exists(template));

                // 0: no parameters file is loaded, so the following training uses the defaults,
                // which take three touches.
                Assert.Equal(0, rig.Connector.EKGloadParams(""));
                rig.Connector.EKGstartLongTraining(user);
                // The first two touches report steps 1 and 2; the third reports trained (269).
                Assert.Equal("270:1 270:2 269", Touch(rig) + " " + Touch(rig) + " " + Touch(rig));
                Assert.Equal(3, ((JArray)JObject.Parse(File.ReadAllText(template))["templateArray"]).Count);
                // ..., then step, touch request, step, touch request, trained
                lock (events) Assert.Equal("269 268:u 270:1 271 270:2 271 269", string.Join(" ", events.Select(Describe)).Replace(user, "u"));
                Assert.True(rig.Connector.EKGdeleteUser(user));
                Assert.False(File.Exists(template));
            });
        }

        // TGHrv finds the beats.
        [Fact]
        public void EcgStreamGivesHeartRateRrIntervalRelaxationHeartAgeAndRespirationRate()
        {
            // Name under which the heart-age state is kept; it is reset in finally so the state
            // does not carry into another run.
            string file = "heart-test-" + Guid.NewGuid().ToString("N");
            using Rig rig = EkgSensor(38);
            try
            {
                // Starts the heart-age estimate for age 40, stored under file.
                rig.Connector.GetHeartAge(40, file);
                Assert.True(rig.Connector.SetRespirationRateEnable(true));
                // 75 beats a minute, their spacing swung by 8% by breathing 15 times a minute
                HashSet<long> beats = new HashSet<long>();
                // Beat spacing is 410 samples, about 0.8 s, scaled by 1 ± 0.08 through a sine of
                // period 4 s (0.25 Hz, 15 breaths a minute). 512 / 410 ≈ 1.25 beats a second ≈ 75
                // a minute, from sample 100 up to 150 seconds.
                for (double t = 100; t < 150 * 512; t += 410 * (1 + 0.08 * Math.Sin(2 * Math.PI * 0.25 * t / 512)))
                    beats.Add((long)t);

                // Contact from here on (later PoorSignal rows would go through the software estimate).
                rig.Play("PoorSignal 200");
                Code[] wanted = { Code.RelaxationLevel, Code.HeartAge, Code.RespiratoryRate };
                // Plays one second per pass until each of the three codes has at least one row,
                // failing at 150 seconds.
                for (int second = 0; wanted.Any(c => rig.Of(c).Count == 0); second++)
                {
                    Assert.True(second < 150, "no " + string.Join(", ", wanted.Where(c => rig.Of(c).Count == 0)));
                    // Beat times were truncated to whole samples, so Contains marks exactly one
                    // sample per beat.
                    rig.Play(Ecg(second * 512, 512, beats.Contains));
                }

                Assert.NotEmpty(rig.Of(Code.HeartRate));
                // The RR interval is a big-endian 16-bit millisecond value. Spacing 410 ± 8%
                // samples is 377 to 443, or about 737 to 865 ms, inside 725..875.
                Assert.All(rig.Of(Code.RrInterval), r => Assert.InRange(r.Data[0] << 8 | r.Data[1], 725, 875));
                // 75 beats a minute with the same ±8% swing stays inside 68..82.
                Assert.All(rig.Of(Code.HeartRate), r => Assert.InRange(r.Data[0], 68, 82));
                Assert.InRange(rig.Of(Code.RelaxationLevel)[0].Data[0], 1, 100);
                Assert.InRange(rig.Of(Code.HeartAge)[0].Data[0], 35, 49);   // 40 - (40 - age from the spread) / 7
                // The respiration payload is a double; the breathing played above is 15 a minute.
                Assert.InRange(BitConverter.ToDouble(rig.Of(Code.RespiratoryRate)[0].Data, 0), 13, 17);

                // Status 1 while an estimate exists under file; after ResetHeartAge returns 1, the
                // status reads -1.
                Assert.Equal(1, rig.Connector.GetHeartAgeStatus(file));
                Assert.Equal(0, rig.Connector.GetHeartRiskAware(file));
                Assert.Equal(1, rig.Connector.ResetHeartAge(file));
                Assert.Equal(-1, rig.Connector.GetHeartAgeStatus(file));
            }
            finally
            {
                // Also runs when an assertion above fails, so no heart-age state for this name is
                // left behind.
                rig.Connector.ResetHeartAge(file);
            }
        }

        /// <summary>
        /// Send to the port must reach the headset without disturbing the identified model or the
        /// heart-rate rows that follow.
        /// </summary>
        [Fact]
        public void SendKeepsTheIdentifiedEcgHeadsetAndItsHeartRateRows()
        {
            using Rig rig = EkgSensor(37);
            rig.Play("PoorSignal 200");
            // Plays one second per pass until a first HeartRate row appears, failing after 30
            // seconds.
            for (int second = 0; rig.Of(Code.HeartRate).Count == 0; second++)
            {
                Assert.True(second < 30, "no HeartRate row");
                rig.Play(Ecg(sample, 512, Beat120));
                sample += 512;
            }

            rig.Connector.Send(rig.Port, new byte[] { 0x15 });
            // The byte written by Send is read back from the pseudo-terminal within 2 s.
            Assert.Equal(new byte[] { 0x15 }, rig.Headset.Read(2000));
            int count = rig.Of(Code.HeartRate).Count;
            // Three more seconds of beats must add a HeartRate row, showing that reading carried
            // on after the write.
            rig.Play(Ecg(sample, 3 * 512, Beat120));
            Wait(() => rig.Of(Code.HeartRate).Count > count, "no HeartRate row after Send");
            // The model flags are static fields on Connector; Send must leave them as
            // identification set them.
            Assert.True(Connector.isIdentified && Connector.isBMD100 && !Connector.isTGAM);
        }

        // BlinkDetector finds the blinks.
        [Fact]
        public void BlinkDetectionGivesABlinkRowForEachBlinkWhileOn()
        {
            using Rig rig = new Rig(39);
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            // Blink detection is only allowed once the model is known, so the headset is
            // identified first.
            rig.IdentifyTgam();
            // noise-like EEG with a 300 ms, 500-count deflection each 1.5 s
            Func<long, short[]> blinking = from =>
            {
                // Each call covers three seconds. A half sine of 154 samples (about 300 ms) and
                // peak 500 is added at 384 and at 1152. The next start, 1920, is past the 1536
                // samples, so each call holds exactly two blinks.
                short[] s = Eeg(from, 3 * 512);
                for (int at = 384; at < s.Length; at += 768)
                    for (int i = 0; i < 154; i++)
                        s[at + i] = (short)(s[at + i] + 500 * Math.Sin(Math.PI * i / 154));
                return s;
            };

            // Returns true once detection is on.
            Assert.True(rig.Connector.SetBlinkDetectionEnabled(true));
            rig.Play("PoorSignal 0");
            rig.Play(blinking(0));
            // Half a second of plain EEG after the blinks lets the second deflection end before
            // Settle.
            rig.Play(Eeg(3 * 512, 256));
            rig.Settle();
            Assert.Equal(2, rig.Of(Code.Blink).Count);

            // Switching off returns false, and the two blinks played afterwards must add no Blink
            // row.
            Assert.False(rig.Connector.SetBlinkDetectionEnabled(false));
            rig.Play(blinking(4 * 512));
            rig.Settle();
            Assert.Equal(2, rig.Of(Code.Blink).Count);
        }

        // eSenseChannel estimates poor signal and computes eSense from the raw.
        [Fact]
        public void TwoChannelBmdStreamGivesSoftwareAttentionAndMeditation()
        {
            using Rig rig = new Rig(40);
            rig.Connect(() => rig.Connector.Connect(rig.Port));
            // A packet of this type identifies a two-channel model.
            rig.Play("RawMSWithoutTimeStampNew 0 0 0 0");
            rig.Await(Code.MSG_MODEL_IDENTIFIED);

            // Twelve seconds of two-channel EEG; channel 2 is the same signal shifted by 100
            // samples.
            for (int second = 0; second < 12; second++)
            {
                short[] ch1 = Eeg(second * 512, 512), ch2 = Eeg(second * 512 + 100, 512);
                List<string> lines = new List<string> { "PoorSignal 200" };   // firmware: contact
                // 40 samples to a packet: 512 = 12 * 40 + 32, so 13 packets a second, the last
                // holding 32. Each sample is sent as the high and low bytes of channel 1, then
                // channel 2.
                for (int i = 0; i < 512; i += 40)
                    lines.Add(string.Join(" ", Enumerable.Range(i, Math.Min(40, 512 - i)).Select(k =>
                        "RawMSWithoutTimeStampNew " + (ch1[k] >> 8 & 255) + " " + (ch1[k] & 255) + " " + (ch2[k] >> 8 & 255) + " " + (ch2[k] & 255))));
                rig.Play(lines.ToArray());
            }
            rig.Settle();

            // The first PoorSignal row is the firmware's 200. The rest come from the software
            // estimate and must lie in 0..127.
            Assert.All(rig.Of(Code.PoorSignal).Skip(1), r => Assert.InRange(r.Data[0], 0, 127));
            Assert.InRange(rig.Await(Code.Attention).Data[0], 1, 100);
            Assert.InRange(rig.Await(Code.Meditation).Data[0], 1, 100);
        }
    }
}

/*
 * Drives BrainDb through its text interface, with a fresh temporary folder for each test. JSON
 * commands go in through handleCommand and come back as replies ending in a carriage return, while
 * recordData feeds headset rows into the open session. Each test checks both the reply strings and
 * the files left at Sessions/<user>/<app>/<session>.json, so the tests fix the layout on disk as
 * well as the protocol. A recording must be started before rows or events are stored. Several
 * commands refused by the current state answer with only the carriage return.
 */
using System;
using System.Globalization;
using System.IO;
using RalvoVia;
using RalvoVia.ThinkGear;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class BrainDbTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own unique folder under
        /// the temp path.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "braindb-" + Guid.NewGuid().ToString("N"));
        private readonly BrainDb db;

        public BrainDbTests()
        {
            db = new BrainDb(folder);
        }

        /// <summary>
        /// The delete is recursive, so the session folders and Users.json written during the test
        /// go too. The check covers a folder that was never created.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds the path layout the tests expect. For example, user 1, app Game and session 1
        /// give folder/Sessions/1/Game/1.json.
        /// </summary>
        private string SessionFile(int user, string app, int session)
        {
            return Path.Combine(folder, "Sessions", user.ToString(), app, session + ".json");
        }

        [Fact]
        public void StartRecordingThenStopWritesTheSessionFile()
        {
            // A started recording answers with only the terminator. The flags object picks which
            // row kinds get written.
            Assert.Equal("\r", db.handleCommand("{\"startRecording\":{\"rawEeg\":true,\"poorSignalLevel\":true},\"applicationName\":\"Game\"}"));
            // Three rows in one string, split by carriage returns. blinkStrength is not enabled,
            // so no line is written for it.
            db.recordData("{\"rawEeg\":12}\r{\"poorSignalLevel\":26,\"eSense\":{\"attention\":1}}\r{\"blinkStrength\":40}");
            string reply = db.handleCommand("{\"stopRecording\":true}");

            // With no setUser call the session belongs to user 1, and the first session of an
            // application is numbered 1.
            string file = SessionFile(1, "Game", 1);
            Assert.Equal("{\"status\":\"recordingStopped\",\"sessionId\":1,\"filePath\":\"" + file + "\"}\r", reply);
            string[] lines = File.ReadAllLines(file);
            // One line per enabled row. Something precedes the field in each line (a timeStamp, as
            // the culture test shows), so only the line ends are compared.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(",\"rawEeg\":12}", lines[0]);
            Assert.EndsWith(",\"poorSignalLevel\":26}", lines[1]);
        }

        [Fact]
        public void RecordedRowsKeepMentalEffortAndFamiliarity()
        {
            db.handleCommand("{\"startRecording\":{\"mentalEffort\":true,\"familiarity\":true},\"applicationName\":\"Game\"}");
            // Binary rows carry a double as its bytes, and the line shows it in plain decimal
            // form, sign included.
            db.recordData(new[] {
                new DataRow { Type = Code.MENTAL_EFFORT, Data = BitConverter.GetBytes(2.5) },
                new DataRow { Type = Code.FAMILIARITY, Data = BitConverter.GetBytes(-1.5) } });
            db.handleCommand("{\"stopRecording\":true}");

            string[] lines = File.ReadAllLines(SessionFile(1, "Game", 1));
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(",\"mentalEffort\":2.5}", lines[0]);
            Assert.EndsWith(",\"familiarity\":-1.5}", lines[1]);
        }

        [Fact]
        public void CancelRecordingDeletesTheFileAndFreesItsNumber()
        {
            db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
            // Cancel deletes the file at once, so the next start reuses session number 1 instead
            // of moving on to 2.
            Assert.Equal("{\"status\":\"canceled\"}\r", db.handleCommand("{\"cancelRecording\":true}"));
            Assert.False(File.Exists(SessionFile(1, "Game", 1)));

            db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
            Assert.Contains("\"sessionId\":1,", db.handleCommand("{\"stopRecording\":true}"));
        }

        [Fact]
        public void EventWhileRecordingIsWrittenAndRepliedWithItsId()
        {
            db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
            string reply = db.handleCommand("{\"eventType\":\"hit\"}");
            db.handleCommand("{\"stopRecording\":true}");

            // An event gets a timeStamp and a running eventId, and the reply is exactly the line
            // written to the file.
            Assert.Matches("^\\{\"timeStamp\":[0-9.]+,\"eventId\":1,\"event\":\\{\"eventType\":\"hit\"\\}\\}\r$", reply);
            Assert.Equal(reply.TrimEnd('\r'), File.ReadAllLines(SessionFile(1, "Game", 1))[0]);
            // After the stop there is no open session, so an event gets only the terminator.
            Assert.Equal("\r", db.handleCommand("{\"eventType\":\"after\"}"));
        }

        [Fact]
        public void SessionQueriesListIdsDataAndApplications()
        {
            // Before any session exists, the list is null rather than an empty array.
            Assert.Equal("{\"appNames\":null}\r", db.handleCommand("{\"getAppNames\":true}"));
            // Two sessions with one event each, so session 2 holds event e1.
            for (int i = 0; i < 2; i++)
            {
                db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
                db.handleCommand("{\"eventType\":\"e" + i + "\"}");
                db.handleCommand("{\"stopRecording\":true}");
            }

            Assert.Equal("{\"appNames\":[\"Game\"]}\r", db.handleCommand("{\"getAppNames\":true}"));
            string ids = db.handleCommand("{\"getSessionIds\":\"Game\"}");
            // The order of the two ids is not fixed, hence [12] in both places. The session
            // timeStamp is quoted here, unlike the bare numbers in the session lines.
            Assert.Matches("^\\{\"availableSessionIds\":\\[\\{\"sessionId\":[12],\"timeStamp\":\"[0-9.]+\"\\},\\{\"sessionId\":[12],\"timeStamp\":\"[0-9.]+\"\\}\\]\\}\r$", ids);
            string data = db.handleCommand("{\"getSessionId\":2}");
            Assert.StartsWith("{\"sessionId\":2,\"data\":[{\"timeStamp\":", data);
            // The data is one array made of the file's lines.
            Assert.EndsWith("\"event\":{\"eventType\":\"e1\"}}]}\r", data);
        }

        [Fact]
        public void SessionQueriesTakeAnEmptySessionAndLeaveTheFilesFree()
        {
            db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
            db.handleCommand("{\"eventType\":\"hit\"}");
            db.handleCommand("{\"stopRecording\":true}");
            db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
            // Session 2 is started and stopped with nothing in it, so its file has no lines.
            db.handleCommand("{\"stopRecording\":true}");

            string ids = db.handleCommand("{\"getSessionIds\":\"Game\"}");
            Assert.Contains("{\"sessionId\":1,\"timeStamp\":\"", ids);
            // An empty session is still listed, with a null timeStamp.
            Assert.Contains("{\"sessionId\":2,\"timeStamp\":null}", ids);
            // Opening session 1 with no sharing succeeds only if the listing left no handle open
            // on the file.
            new FileStream(SessionFile(1, "Game", 1), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            Assert.Equal("{\"sessionId\":2,\"data\":[]}\r", db.handleCommand("{\"getSessionId\":2}"));
        }

        [Fact]
        public void RecordedLinesStayJsonUnderACommaCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE prints doubles with a comma. The finally block puts the old culture back so
            // later tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string ids;
            try
            {
                db.handleCommand("{\"startRecording\":{\"mentalEffort\":true},\"applicationName\":\"Game\"}");
                db.handleCommand("{\"eventType\":\"hit\"}");
                db.recordData("{\"mentalEffort\":2.5}");
                db.handleCommand("{\"stopRecording\":true}");
                ids = db.handleCommand("{\"getSessionIds\":\"Game\"}");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            string[] lines = File.ReadAllLines(SessionFile(1, "Game", 1));
            Assert.Matches("^\\{\"timeStamp\":[0-9.]+,\"eventId\":1,", lines[0]);
            // The patterns allow only digits and dots, so a comma decimal anywhere fails the test.
            Assert.Matches("^\\{\"timeStamp\":[0-9.]+,\"mentalEffort\":2.5\\}$", lines[1]);
            Assert.Matches("^\\{\"availableSessionIds\":\\[\\{\"sessionId\":1,\"timeStamp\":\"[0-9.]+\"\\}\\]\\}\r$", ids);
        }

        [Fact]
        public void UsersAreAddedReplacedListedAndDeleted()
        {
            // User 1 already exists as Default, so a setUser without userId gets the next id, 2. A
            // setUser with an existing id renames that user.
            Assert.Equal("{\"setUserSuccess\":{\"userId\":2,\"userName\":\"Ann\"}}\r", db.handleCommand("{\"setUser\":{\"userName\":\"Ann\"}}"));
            Assert.Equal("{\"setUserSuccess\":{\"userId\":1,\"userName\":\"Bob\"}}\r", db.handleCommand("{\"setUser\":{\"userId\":1,\"userName\":\"Bob\"}}"));
            // In the expected order, the renamed user 1 comes after Ann.
            Assert.Equal("{\"users\":[{\"userId\":2,\"userName\":\"Ann\"},{\"userId\":1,\"userName\":\"Bob\"}]}\r", db.handleCommand("{\"getUsers\":true}"));

            // The reply carries a null userName, and the user's Sessions folder is removed.
            Assert.Equal("{\"deleteUserSuccess\":{\"userId\":2,\"userName\":null}}\r", db.handleCommand("{\"deleteUser\":{\"userId\":2}}"));
            Assert.False(Directory.Exists(Path.Combine(folder, "Sessions", "2")));
            // The list is kept in Users.json, so a new BrainDb on the folder reads it back.
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Bob\"}]}\r", new BrainDb(folder).handleCommand("{\"getUsers\":true}"));
        }

        [Fact]
        public void CommandsTheStateRefusesChangeNothing()
        {
            Assert.Equal("\r", db.handleCommand("{\"stopRecording\":true}"));
            Assert.Equal("\r", db.handleCommand("{\"cancelRecording\":true}"));
            // An application name with a path part throws instead of answering.
            Assert.Throws<ArgumentException>(() => db.handleCommand("{\"startRecording\":{},\"applicationName\":\"../2\"}"));

            db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Game\"}");
            // While recording, a second start is refused with a status. The user changes after it
            // get only the terminator.
            Assert.Equal("{\"status\":\"recording already\"}\r", db.handleCommand("{\"startRecording\":{},\"applicationName\":\"Other\"}"));
            Assert.Equal("\r", db.handleCommand("{\"setUser\":{\"userName\":\"Ann\"}}"));
            Assert.Equal("\r", db.handleCommand("{\"deleteUser\":{\"userId\":1}}"));
            Assert.Contains("\"sessionId\":1,", db.handleCommand("{\"stopRecording\":true}"));
            // The refused setUser and deleteUser left the list as it was.
            Assert.Equal("{\"users\":[{\"userId\":1,\"userName\":\"Default\"}]}\r", db.handleCommand("{\"getUsers\":true}"));
        }
    }
}

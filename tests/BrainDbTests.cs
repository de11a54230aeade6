using System;
using System.IO;
using RalvoVia;
using Xunit;

namespace ThinkGearConnector.Tests
{
    public class BrainDbTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "braindb-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void StartRecordingThenStopWritesTheSessionFile()
        {
            BrainDb db = new BrainDb(folder);
            Assert.Equal("\r", db.handleCommand("{\"startRecording\":{\"rawEeg\":true},\"applicationName\":\"Game\"}"));
            db.recordData("{\"rawEeg\":12}");
            string reply = db.handleCommand("{\"stopRecording\":true}");
            Assert.StartsWith("{\"status\":\"recordingStopped\",\"sessionId\":1,", reply);
            string file = Path.Combine(folder, "Sessions", "1", "Game", "1.json");
            Assert.Contains(",\"rawEeg\":12}", File.ReadAllText(file));
        }
    }
}

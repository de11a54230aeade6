/*
 * Records one headset session at a time into numbered JSON-lines files and answers JSON commands
 * about sessions and users. Sessions live under
 * Sessions/<userId>/<applicationName>/<sessionId>.json, and the current user's id decides which
 * folder every session command reads and writes. startRecording opens a file, recordData appends
 * filtered packets only while the state is recording, event commands append marked events to the
 * same file, and stopRecording or cancelRecording closes it. The user list is loaded from
 * Sessions/Users.json once at construction and rewritten in full after every user change. Every
 * reply from handleCommand is JSON text followed by a carriage return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using Jayrock.Json;
using RalvoVia.ThinkGear;
using ThinkGear.Formatters;
using Jayrock.Json.Conversion;
using System.Linq;

namespace RalvoVia
{
    /// <summary>
    /// Flags taken from the value of the startRecording key; recordData consults them to decide
    /// which packet fields go into the session file, and any flag missing from the command stays
    /// false.
    /// </summary>
    public class RecordConfig
    {
        public bool rawEeg;
        public bool poorSignalLevel;
        public bool eSense;
        public bool eegPower;
        public bool blinkStrength;
        public bool familiarity;
        public bool mentalEffort;
    }

    /// <summary>
    /// Settings of the latest recording. applicationName comes from the whole command object and
    /// config from its startRecording value. The instance stays set after a recording ends, so
    /// later session queries reuse its applicationName.
    /// </summary>
    public class RecordCommand
    {
        public RecordConfig config;
        public string applicationName;

        public override string ToString()
        {
            return "rawEEg: " + config.rawEeg +
                "\npoorSignalLevel: " + config.poorSignalLevel +
                "\neSense: " + config.eSense +
                "\neegPower: " + config.eegPower +
                "\nblinkStrength: " + config.blinkStrength +
                "\nfamiliarity: " + config.familiarity +
                "\nmentalEffort: " + config.mentalEffort +
                "\napplicationName: " + applicationName;
        }
    
    }

    /// <summary>
    /// One entry of the getSessionIds reply: the number parsed from a session file's name and the
    /// timeStamp text found on that file's first line.
    /// </summary>
    public class SessionIdInfo
    {
        public int sessionId;
        public string timeStamp;
    }

    /// <summary>
    /// Entry of Users.json and of the user commands; userId names the user's session folder, and an
    /// id of 0 in setUser asks for a newly assigned id.
    /// </summary>
    public class User
    {
        public int userId;
        public string userName;
    }

    /// <summary>
    /// Holds the single open session and the user list. handleCommand changes state and the current
    /// folder, and recordData writes through sw only while the state is recording.
    /// </summary>
    public class BrainDb
    {
        /// <summary>
        /// Writer of the open session file; it is valid only between startRecording and the stop or
        /// cancel that closes it.
        /// </summary>
        StreamWriter sw;
        StreamReader usersFile;
        /// <summary>
        /// Folder of the current user (basePath/&lt;userId&gt;); every application folder is
        /// resolved under it.
        /// </summary>
        string path;
        string basePath;
        /// <summary>
        /// Number of the open or most recent session; the file name is sessionId followed by
        /// ".json".
        /// </summary>
        int sessionId;
        /// <summary>
        /// Reset to 0 at each start, so the first marked event of a session gets id 1.
        /// </summary>
        int eventId;
        /// <summary>
        /// Turns DataRow arrays into newline-separated JSON text that recordData(string) parses
        /// line by line.
        /// </summary>
        IPacketGenerator packetFormatter;
        RecordCommand command;
        /// <summary>
        /// In-memory copy of Users.json; setUser and deleteUser edit it and then rewrite the whole
        /// file.
        /// </summary>
        List<User> userList;
        User currentUser;
        enum State { idle , recording };
        State state;

        /// <summary>
        /// Starts with user 1 named "Default".
        /// </summary>
        public BrainDb(string dbPath) : this(dbPath, 1, "Default")
        {
        }

        /// <summary>
        /// Creates the user's folder if absent. Only when Users.json is missing is it seeded with
        /// this user alone; an existing file is read as it is, so the given user is not added to
        /// it.
        /// </summary>
        public BrainDb(string dbPath, int userId, string userName)
        {
            userList = new List<User>();
            currentUser = new User();
            currentUser.userName = userName;
            currentUser.userId = userId;
            basePath = Path.Combine(dbPath, "Sessions");
            path = Path.Combine(basePath, currentUser.userId.ToString());
            state = State.idle;
            packetFormatter = new JsonPacketFormatter();
            // Raw output is switched on so that raw EEG rows can reach the rawEeg branch of
            // recordData.
            packetFormatter.EnableRawOutput = true;
            // Mental effort and familiarity rows too, for their branches of recordData.
            packetFormatter.EnableMentalEffort = true;
            packetFormatter.EnableFamiliarity = true;

            User[] usersJson;

            if (!Directory.Exists(path))
            {
                // CreateDirectory also makes a missing Sessions folder, which the Users.json write
                // below relies on.
                Directory.CreateDirectory(path);
            }
            if (!File.Exists(Path.Combine(basePath,"Users.json")))
            {
                usersJson = new User[1];
                usersJson[0] = currentUser;
                StreamWriter writer = new StreamWriter(Path.Combine(basePath, "Users.json"));
                writer.WriteLine(JsonConvert.ExportToString(usersJson));
                writer.Close();
            } 
            usersFile = new StreamReader(Path.Combine(basePath, "Users.json"));
            // The file must hold a JSON array of users, as written here and by the user commands.
            usersJson = (User[])(JsonConvert.Import(typeof(User[]),usersFile.ReadToEnd()));
            userList.AddRange(usersJson);
            usersFile.Close();
        }

        ~BrainDb()
        { 

        }

        /// <summary>
        /// Checks keys in the fixed order below, so a command carrying several known keys runs only
        /// the earliest. Commands refused by the current state (stop or cancel while idle, an event
        /// while idle, a user change while recording), as well as unknown commands and unknown
        /// session files, answer just a carriage return.
        /// </summary>
        public string handleCommand(JsonObject j)
        {
            string s="";
            if (j.Contains("startRecording"))
            {
                if (state == State.recording)
                {
                    // Only one session can be open, so a second start is refused and the open file
                    // is left as it is.
                    return "{\"status\":\"recording already\"}\r";
                }
                eventId = 0;
                // Example: {"startRecording":{"rawEeg":true},"applicationName":"Game"} yields
                // config.rawEeg true and applicationName "Game"; that name is read from the outer
                // object, not from the startRecording value.
                RecordConfig config = (RecordConfig)JsonConvert.Import(typeof(RecordConfig), j["startRecording"].ToString());
                RecordCommand newCommand = (RecordCommand)JsonConvert.Import(typeof(RecordCommand),j.ToString());
                newCommand.config = config;
                // combineWithin throws ArgumentException when the name leaves the user's folder;
                // command has not been replaced yet at that point, and the state stays idle.
                DirectoryInfo dir=new DirectoryInfo(combineWithin(path,newCommand.applicationName));
                command = newCommand;
                if(!dir.Exists)
                {
                    dir.Create();
                    // A brand-new application folder starts its numbering at 1.
                    sessionId = 1;
                }
                else
                {
                    // The next number is the highest numeric file name plus one: files 1.json,
                    // 2.json and 10.json give session 11, because names are compared as integers
                    // and not as text. Every .json name must parse as an integer, otherwise
                    // Convert.ToInt32 throws FormatException.
                    FileInfo [] files = dir.GetFiles("*.json");
                    FileInfo max=null;
                    foreach(var file in files)
                    {
                        if(max==null)
                            max=file;
                        if (Convert.ToInt32(Path.GetFileNameWithoutExtension(max.Name)) < Convert.ToInt32(Path.GetFileNameWithoutExtension(file.Name)))
                        {
                            max=file;
                        }
                    }
                    // A folder with no .json files falls back to "0", giving session 1.
                    String filename=max == null?"0":max.Name;
                    sessionId = Convert.ToInt32(Path.GetFileNameWithoutExtension(filename)) + 1;
                }
                // false overwrites any file of the same name instead of appending to it.
                sw = new StreamWriter(Path.Combine(dir.FullName, sessionId + ".json"), false);
                state = State.recording;
            }
            else
            {
                if (j.Contains("stopRecording"))
                {
                    if (state == State.recording)
                    {
                        state = State.idle;
                        sw.Close();
                        // path cannot change during a recording, because setUser is refused then,
                        // so this rebuilds the same file path that was opened.
                        String filePath = Path.Combine(path,command.applicationName);
                        filePath = Path.Combine(filePath, sessionId + ".json");
                        // Backslashes are doubled so the path is valid inside the JSON string;
                        // C:\data\1.json becomes C:\\data\\1.json.
                        filePath = filePath.Replace("\\", "\\\\");
                        s = "{\"status\":\"recordingStopped\",\"sessionId\":"+sessionId+",\"filePath\":\""+filePath+"\"}";
                    }
                }
                else
                {
                    if (j.Contains("cancelRecording"))
                    {
                        if (state == State.recording)
                        {
                            state = State.idle;
                            sw.Close();
                            // The file just closed is deleted, so a cancelled session leaves no
                            // number behind and the next start can reuse it.
                            FileInfo f = new FileInfo(Path.Combine(Path.Combine(path, command.applicationName), sessionId + ".json"));
                            f.Delete();
                            s = "{\"status\":\"canceled\"}";
                        }
                    }
                    else
                    {
                        // Any object with an eventType key counts as a marked event, and it is
                        // written only while recording.
                        if (j.Contains("eventType"))
                        {
                            if (state == State.recording)
                            {
                                // Seconds since the Unix epoch with a fractional part, on the same
                                // clock as recordData, so events and packets share one timeline;
                                // 1.5 s after midnight UTC on 1970-01-01 gives 1.5.
                                TimeSpan span = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
                                double timeStamp = span.TotalMilliseconds / 1000;
                                eventId++;
                                // The whole command object is wrapped as the event, and the reply
                                // is the line just written.
                                s = "{\"timeStamp\":" + timeStamp.ToString(CultureInfo.InvariantCulture) + ",\"eventId\":" + eventId + ",\"event\":" + j.ToString() + "}";
                                sw.WriteLine(s);
                            }
                        }
                        else
                        {
                            if (j.Contains("getSessionIds"))
                            {
                                // The getSessionIds value is used only when no application name is
                                // known yet; after any recording or earlier query, the stored
                                // applicationName wins.
                                if (command == null || command.applicationName==null)
                                {
                                    command = new RecordCommand();
                                    command.applicationName = j["getSessionIds"].ToString();
                                }
                                DirectoryInfo dir = new DirectoryInfo(combineWithin(path, command.applicationName));
                                if (!dir.Exists)
                                    s = "{\"availableSessionIds\":null}";
                                else
                                {
                                    // Every file in the folder is listed, and each name must parse
                                    // as an integer.
                                    FileInfo[] files = dir.GetFiles();
                                    SessionIdInfo[] availableSessionIdsInfo = new SessionIdInfo[files.Length];
                                    s = "{\"availableSessionIds\":";
                                    for (int i = 0; i < files.Length; i++)
                                    {
                                        availableSessionIdsInfo[i] = new SessionIdInfo();
                                        availableSessionIdsInfo[i].sessionId = Convert.ToInt32(Path.GetFileNameWithoutExtension(files[i].Name));
                                        StreamReader reader = new StreamReader(files[i].FullName);
                                        JsonObject jsonObject;
                                        // Only the first line is read; it must be a JSON object
                                        // holding a timeStamp, as every line written by recordData
                                        // or by an event is. A session with no line yet, such as
                                        // one stopped before any data, keeps a null timeStamp.
                                        string firstLine = reader.ReadLine();
                                        reader.Close();
                                        if (firstLine == null) continue;
                                        jsonObject = (JsonObject)JsonConvert.Import(firstLine);

                                        availableSessionIdsInfo[i].timeStamp = Convert.ToString(jsonObject["timeStamp"], CultureInfo.InvariantCulture);
                                    }
                                    // An empty folder answers null rather than an empty array.
                                    if (files.Length == 0)
                                        s += "null}";
                                    else
                                        s += JsonConvert.ExportToString(availableSessionIdsInfo) + "}";
                                }
                            }
                            else
                            {
                                if (j.Contains("getSessionId"))
                                {
                                     // Same fallback as getSessionIds, except that the name comes
                                     // from an applicationName key.
                                     if (command == null || command.applicationName==null)
                                    {
                                        command = new RecordCommand();
                                        command.applicationName = j["applicationName"]?.ToString();
                                    }
                                    String sessionPath = combineWithin(path,command.applicationName);
                                    // The requested id becomes the file name, and combineWithin
                                    // keeps it inside the application folder.
                                    sessionPath = combineWithin(sessionPath,j["getSessionId"]+".json");

                                    FileInfo fileInfo = new FileInfo(sessionPath);
                                    if (fileInfo.Exists)
                                    {
                                        s = "{\"sessionId\":" + j["getSessionId"] + ",\"data\":[";
                                        String[] lines = File.ReadAllLines(sessionPath);
                                        // A last line that fails to parse is dropped, so a partly
                                        // written final line does not break the returned array;
                                        // the earlier lines are copied in unchecked. An empty file
                                        // gives an empty data array.
                                        if (lines.Length > 0) try
                                        {
                                            JsonObject jsonObject;
                                            jsonObject = (JsonObject)JsonConvert.Import(typeof(JsonObject), lines[lines.Length - 1]);

                                        }
                                        catch (JsonException)
                                        {
                                            String[] completeLines = new string[lines.Length - 1];
                                            Array.Copy(lines, completeLines, lines.Length - 1);
                                            lines = completeLines;
                                        }
                                        // Lines are already JSON objects, so joining them with
                                        // commas forms the data array.
                                        for (int i = 0; i < lines.Length; i++)
                                        {
                                            s += lines[i];
                                            if (i < lines.Length - 1) s += ",";
                                        }
                                        s += "]}";
                                    }
                                }
                                else
                                {
                                    if (j.Contains("getAppNames"))
                                    {
                                        // Lists only the current user's application folders, and
                                        // answers null when there are none.
                                        DirectoryInfo dir = new DirectoryInfo(path);
                                        if (dir.Exists)
                                        {
                                            DirectoryInfo[] dirs = dir.GetDirectories();
                                            List<string> appNameList=new List<string>();
                                            if (dirs.Length > 0)
                                            {
                                                foreach(var innerDir in dirs)
                                                {
                                                    appNameList.Add(innerDir.Name);
                                                }
                                                string[] appNames = appNameList.ToArray();
                                                s = "{\"appNames\":" + JsonConvert.ExportToString(appNames) + "}";
                                            }
                                            else s = "{\"appNames\":null}";
                                        }
                                        else s = "{\"appNames\":null}";
                                    }
                                    else
                                    {
                                        if (j.Contains("setUser"))
                                        {
                                            // A user change would move path beneath an open
                                            // session, so it is refused while recording.
                                            if (state != State.recording)
                                            {
                                                User u = (User)(JsonConvert.Import(typeof(User), j["setUser"].ToString()));

                                                // An id of 0, which is also what a missing userId
                                                // imports as, gets the highest existing id plus one;
                                                // ids 1 and 3 give 4.
                                                if (u.userId == 0)
                                                {
                                                    int maxId = 0;
                                                    foreach (User user in userList)
                                                    {
                                                        if (user.userId > maxId) maxId = user.userId;
                                                    }
                                                    u.userId = maxId + 1;
                                                }

                                                // A user with a known id replaces the earlier entry
                                                // and moves to the end of the list.
                                                int index = -1;
                                                for (int i = 0; i < userList.Count; i++)
                                                {
                                                    if (u.userId == userList.ElementAt(i).userId) index = i;
                                                }
                                                if (index == -1)
                                                {
                                                    userList.Add(u);
                                                }
                                                else
                                                {
                                                    userList.RemoveAt(index);
                                                    userList.Add(u);
                                                }
                                                StreamWriter writer = new StreamWriter(Path.Combine(basePath, "Users.json"), false);
                                                writer.WriteLine(JsonConvert.ExportToString(userList.ToArray()));
                                                writer.Close();
                                                currentUser = u;
                                                // Later session commands now use the new user's
                                                // folder, which is created if absent.
                                                path = Path.Combine(basePath, currentUser.userId.ToString());

                                                if (!Directory.Exists(path))
                                                {
                                                    Directory.CreateDirectory(path);
                                                }


                                                // The reply carries the user as stored, including
                                                // any id assigned above.
                                                s = "{\"setUserSuccess\":" + JsonConvert.ExportToString(currentUser) + "}";
                                                
                                            }
                                        }
                                        else
                                        {
                                            if (j.Contains("getUsers"))
                                            {
                                                // Allowed in any state, it reports the in-memory
                                                // list.
                                                s = "{\"users\":" + JsonConvert.ExportToString(userList.ToArray()) + "}";
                                            }
                                            else
                                            {
                                                if (j.Contains("deleteUser"))
                                                {
                                                    if (state != State.recording)
                                                    {
                                                        // Only userId selects the entry; the name sent is
                                                        // echoed in the reply but is not compared.
                                                        User u = (User)(JsonConvert.Import(typeof(User), j["deleteUser"].ToString()));
                                                        int index = -1;
                                                        for (int i = 0; i < userList.Count; i++)
                                                        {
                                                            if (u.userId == userList.ElementAt(i).userId) index = i;
                                                        }
                                                        if (index > -1)
                                                        {
                                                            userList.RemoveAt(index);
                                                            StreamWriter writer = new StreamWriter(Path.Combine(basePath, "Users.json"), false);
                                                            writer.WriteLine(JsonConvert.ExportToString(userList.ToArray()));
                                                            writer.Close();
                                                            
                                                            // Deletes the user's whole folder, with every
                                                            // application and session in it.
                                                            DirectoryInfo dir=new DirectoryInfo(Path.Combine(basePath, u.userId.ToString()));
                                                           if(dir.Exists)
                                                           {
                                                               dir.Delete(true);
                                                           }
                                                            s = "{\"deleteUserSuccess\":" + JsonConvert.ExportToString(u) + "}";
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return s + "\r";
        }

        /// <summary>
        /// Joins name to baseDir and throws ArgumentException unless the full result lies strictly
        /// below baseDir. The root is given a trailing separator so that base Sessions\1 does not
        /// accept Sessions\10. A name like ..\2 resolves to a sibling folder and is rejected, a
        /// rooted name replaces baseDir inside Path.Combine and fails the check, and a name of "."
        /// resolves to baseDir itself, lacks the separator and is rejected. Case is ignored in the
        /// comparison.
        /// </summary>
        private static string combineWithin(string baseDir, string name)
        {
            string combined = Path.Combine(baseDir, name);
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(combined).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Name must refer to an entry inside its folder.", "name");
            return combined;
        }

        /// <summary>
        /// Parses the text into a JsonObject and then dispatches it; text that is not a JSON object
        /// fails the cast.
        /// </summary>
        public String handleCommand(String s)
        {
            return (this.handleCommand((JsonObject)(JsonConvert.Import(typeof(JsonObject), s))));
        }
    
        /// <summary>
        /// Appends filtered packets to the open session file and ignores input while idle. The text
        /// is split into lines that must each be a JSON object, and all packets from one call share
        /// the timestamp taken at the call. Each packet is written by the first branch whose key is
        /// present and whose flag allows it, giving at most one line per packet.
        /// </summary>
        public void recordData(string s)
        {
            switch (state)
            {
                case State.recording:
                    string[] separators={"\n","\r"};
                    // RemoveEmptyEntries drops the blanks left between \r and \n, so CRLF input
                    // yields no empty lines to parse.
                    string[] datas = s.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                    TimeSpan span = (DateTime.UtcNow - new DateTime (1970,1,1,0,0,0));
                    string timeStamp= (span.TotalMilliseconds/1000).ToString(CultureInfo.InvariantCulture);
                    foreach (var data in datas)
                    {
                        JsonObject jsonObject = (JsonObject)(JsonConvert.Import(typeof(JsonObject), data));
                        // Raw samples are written one line each, carrying only the timestamp and
                        // the value.
                        if (jsonObject.Contains("rawEeg") && command.config.rawEeg == true)
                        {
                            string packetJson = "{\"timeStamp\":" + timeStamp + 
                                ",\"rawEeg\":" + Convert.ToString(jsonObject["rawEeg"], CultureInfo.InvariantCulture) + "}";

                            sw.WriteLine(packetJson );
                        }
                        else
                        {
                            // A packet holding poorSignalLevel is written when any of these three
                            // flags is on, and only the enabled fields are added; with eSense and
                            // poorSignalLevel on, the line is
                            // {"timeStamp":t,"eSense":{...},"poorSignalLevel":n}.
                            if (jsonObject.Contains("poorSignalLevel") && (command.config.eSense == true || command.config.eegPower == true || command.config.poorSignalLevel == true))
                            {
                                string packetJson = "{\"timeStamp\":" + timeStamp;
                                if (command.config.eSense == true)
                                {
                                    packetJson += ",\"eSense\":" + jsonObject["eSense"].ToString();
                                }
                                if (command.config.eegPower == true)
                                {
                                    packetJson += ",\"eegPower\":" + jsonObject["eegPower"].ToString();
                                }
                                if (command.config.poorSignalLevel == true)
                                {
                                    packetJson += ",\"poorSignalLevel\":" + jsonObject["poorSignalLevel"];
                                }
                                 packetJson += "}";
                                sw.WriteLine(packetJson );
                            }
                            else
                            {
                                // Blink packets are written only when blinkStrength is enabled,
                                // and a blink packet that also holds poorSignalLevel is handled by
                                // the branch above instead.
                                if (jsonObject.Contains("blinkStrength") && command.config.blinkStrength == true)
                                {
                                    string packetJson = "{\"timeStamp\":" + timeStamp;
                                    packetJson += ",\"blinkStrength\":" + jsonObject["blinkStrength"];
                                    packetJson += "}";
                                    sw.WriteLine(packetJson);
                                }
                                else
                                {
                                    // A familiarity packet becomes a one-field line when its flag
                                    // is on, once none of the earlier branches has taken it.
                                    if (jsonObject.Contains("familiarity") && command.config.familiarity == true)
                                    {
                                        string packetJson = "{\"timeStamp\":" + timeStamp;
                                        packetJson += ",\"familiarity\":" + Convert.ToString(jsonObject["familiarity"], CultureInfo.InvariantCulture);
                                        packetJson += "}";
                                        sw.WriteLine(packetJson);
                                    }
                                    else
                                    {
                                        if (jsonObject.Contains("mentalEffort") && command.config.mentalEffort == true)
                                        {
                                            string packetJson = "{\"timeStamp\":" + timeStamp;
                                            packetJson += ",\"mentalEffort\":" + Convert.ToString(jsonObject["mentalEffort"], CultureInfo.InvariantCulture);
                                            packetJson += "}";
                                            sw.WriteLine(packetJson);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case State.idle:
                    break;
            }

        }

        /// <summary>
        /// Formats the rows with packetFormatter and sends the text through the same filtering;
        /// nothing is written unless a recording is open.
        /// </summary>
        public void recordData(DataRow[] rows)
        {
            this.recordData( packetFormatter.PacketizeString(rows));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThinkGear.Formatters;

namespace NeuroSky
{
    /// <summary>
    /// Keeps one recording session open at a time for the current user; session files sit under
    /// Sessions/&lt;userId&gt;/&lt;applicationName&gt;/&lt;sessionId&gt;.json, one JSON object per
    /// line.
    /// </summary>
    public class BrainDb
    {
        /// <summary>
        /// An enumeration which represents the state of the brain db
        /// </summary>
        private enum State
        {
            /// <summary>
            /// State where no recording is being done
            /// </summary>
            idle,
            /// <summary>
            /// State where recording is being done
            /// </summary>
            recording
        };

        /// <summary>
        /// A StreamWriter reference to the current session file being written
        /// </summary>
        private StreamWriter sw;
        /// <summary>
        /// A StreamReader reference to the users file being read or written
        /// </summary>
        private StreamReader usersFile;
        /// <summary>
        /// A string of the session directory of the current user
        /// </summary>
        private string path;
        /// <summary>
        /// A string which is concatenating the host path with the mock subject folder structure
        /// </summary>
        private string basePath;
        /// <summary>
        /// An integer which represents the current session
        /// </summary>
        private int sessionId;
        /// <summary>
        /// An integer representing the current event while recording is being done.
        /// </summary>
        private int eventId;
        /// <summary>
        /// A reference to the IPacketGenerator instance which is a JSON type of IPacketGenerator
        /// </summary>
        private JsonPacketFormatter packetFormatter;
        /// <summary>
        /// A reference to an instance of the Recording object
        /// </summary>
        private RecordCommand command;
        /// <summary>
        /// A list of the different possible mock subjects to take data from
        /// </summary>
        private List<User> userList;
        /// <summary>
        /// A reference to the current subject for which data is being recorded
        /// </summary>
        private User currentUser;
        /// <summary>
        /// State variable to keep track of the current brain db state
        /// </summary>
        private State state;

        /// <summary>
        /// Constructs a new default instance of the BrainDb class with the dbPath variable specifying the folder
        /// which host the neurorun-applications folder containing this NeuRun C# DLL.
        /// </summary>
        /// <param name="dbPath">The folder which contains the neurorun-applications folder containing this NeuRun C# DLL</param>
        public BrainDb(string dbPath) : this(dbPath, 1, "Default") { }
        /// <summary>
        /// Constructs a new default instance of the BrainDb class with the dbPath, userId, and userName specified.
        /// </summary>
        /// <param name="dbPath">The folder which contains the neurorun-applications folder containing this DLL</param>
        /// <param name="userId">The id of the mock subject</param>
        /// <param name="userName">The name of the mock subject</param>
        public BrainDb(string dbPath, int userId, string userName)
        {
            // The user list is filled from Users.json at the end of the constructor, so an
            // existing file takes precedence over the userId and userName given here, which only
            // seed a new file.
            userList = new List<User>();
            this.currentUser = new User();
            this.currentUser.userName = userName;
            this.currentUser.userId = userId;
            // Every path the commands build hangs off basePath, and commands that read or write
            // files are checked against the current user's folder.
            this.basePath = Path.Combine(dbPath, "Sessions");
            this.path = Path.Combine(this.basePath, this.currentUser.userId.ToString());
            this.state = State.idle;
            this.packetFormatter = new JsonPacketFormatter();
            // Raw output must be on for rawEeg rows to reach recordData through the formatter at
            // all.
            this.packetFormatter.EnableRawOutput = true;

            if (!Directory.Exists(this.path))
            {
                Directory.CreateDirectory(this.path);
            }

            // Users.json is created only when missing, holding just the starting user; an existing
            // file is never merged with it.
            if (!File.Exists(Path.Combine(this.basePath, "Users.json")))
            {
                User[] u = {
                               this.currentUser
                           };
                StreamWriter sw = new StreamWriter(Path.Combine(this.basePath, "Users.json"));
                sw.WriteLine(Jayrock.Json.Conversion.JsonConvert.ExportToString(u));
                sw.Close();
            }

            usersFile = new StreamReader(Path.Combine(this.basePath, "Users.json"));
            // A Users.json that is empty or not a JSON array makes this import fail and the
            // constructor throw.
            User[] users = (User[])Jayrock.Json.Conversion.JsonConvert.Import(typeof(User[]), usersFile.ReadToEnd());
            userList.AddRange(users);
            usersFile.Close();
        }

        /// <summary>
        /// The destructor of the BrainDb C# class
        /// </summary>
        ~BrainDb()
        {
        }

        /// <summary>
        /// A method to handle a data command requested by a brainwave web application via NeurJS
        /// </summary>
        /// <param name="j">A JsonObject representing a data requesting communication from a brainwave web application</param>
        /// <returns>A response for the brainwave web application</returns>
        public String handleCommand(Jayrock.Json.JsonObject j)
        {
            String response = String.Empty;

            // Only the first matching key is acted on, in this order; a command holding both
            // startRecording and stopRecording only starts.
            if (j.Contains("startRecording"))
            {
                if (this.state == State.recording)
                {
                    return "{\"status\":\"recording already\"}\r";
                }

                // The config and the command are imported separately because the config arrives
                // under the startRecording key, not under a config key.
                RecordConfig config = (RecordConfig)Jayrock.Json.Conversion.JsonConvert.Import(typeof(RecordConfig), j["startRecording"].ToString());
                RecordCommand newCommand = (RecordCommand)Jayrock.Json.Conversion.JsonConvert.Import(typeof(RecordCommand), j.ToString());
                newCommand.config = config;
                DirectoryInfo appDir = new DirectoryInfo(Path.Combine(path, newCommand.applicationName));

                // Rejects application names such as "..\\x" or rooted paths that would put the
                // session outside the user's folder; the reply is then just "\r".
                if (!IsWithinFolder(this.path, appDir.FullName))
                {
                    return response + "\r";
                }

                // State is changed only after the path check, so a rejected start leaves any
                // earlier command in place.
                this.eventId = 0;
                command = newCommand;

                if (!appDir.Exists)
                {
                    appDir.Create();
                    this.sessionId = 1;
                }
                else
                {
                    FileInfo[] files = appDir.GetFiles("*.json");
                    FileInfo latestSessionFile = null;

                    for (int i = 0; i < files.Length; i++)
                    {
                        if (latestSessionFile == null)
                        {
                            latestSessionFile = files[i];
                        }
                        // Every .json file name must parse as an integer or Convert.ToInt32
                        // throws; the comparison is numeric, so "10" ranks above "9".
                        if (Convert.ToInt32(Path.GetFileNameWithoutExtension(latestSessionFile.Name)) < Convert.ToInt32(Path.GetFileNameWithoutExtension(files[i].Name)))
                        {
                            latestSessionFile = files[i];
                        }
                    }

                    // The next id is one above the highest, e.g. files 1, 2 and 5 give 6; gaps
                    // left by cancelled or deleted sessions are not reused.
                    this.sessionId = Convert.ToInt32(Path.GetFileNameWithoutExtension((latestSessionFile == null) ? "0" : latestSessionFile.Name)) + 1;
                }

                // The writer truncates any existing file of that name, and it stays open until
                // stop or cancel.
                this.sw = new StreamWriter(Path.Combine(appDir.FullName, this.sessionId + ".json"), false);

                this.state = State.recording;
            }
            else if (j.Contains("stopRecording"))
            {
                if (this.state == State.recording)
                {
                    this.state = State.idle;
                    this.sw.Close();
                    string jsonFilePath = Path.Combine(this.path, command.applicationName);
                    jsonFilePath = Path.Combine(jsonFilePath, this.sessionId + ".json");
                    // Backslashes are doubled by hand because the reply is built as a JSON string
                    // literal without an encoder.
                    jsonFilePath = jsonFilePath.Replace("\\", "\\\\");
                    response = "{\"status\":\"recordingStopped\",\"sessionId\":" + this.sessionId + ",\"filePath\":\"" + jsonFilePath + "\"}";
                }
            } else if (j.Contains("cancelRecording"))
            {
                if (this.state == State.recording)
                {
                    this.state = State.idle;
                    this.sw.Close();
                    // The path is rebuilt from this.path, so it stays correct only because setUser
                    // cannot run while recording.
                    FileInfo fileToBeDeleted = new FileInfo(Path.Combine(Path.Combine(this.path, command.applicationName), this.sessionId + ".json"));
                    fileToBeDeleted.Delete();
                    response = "{\"status\":\"canceled\"}";
                }
            }
            else if (j.Contains("eventType"))
            {
                if (this.state == State.recording)
                {
                    // Seconds since the Unix epoch in UTC with a fractional part, e.g. 1.5 for
                    // 1500 ms after it; the same format as recordData rows.
                    TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0));
                    string timeStamp = (t.TotalMilliseconds / 1000).ToString(CultureInfo.InvariantCulture);
                    this.eventId++;
                    // The event line is both written to the session and returned as the reply.
                    response = "{\"timeStamp\":" + timeStamp + ",\"eventId\":" + this.eventId + ",\"event\":" + j.ToString() + "}";
                    this.sw.WriteLine(response);
                }
            }
            else if (j.Contains("getSessionIds"))
            {
                // The application asked for is the one named in the request.
                DirectoryInfo appDir = new DirectoryInfo(Path.Combine(this.path, j["getSessionIds"].ToString()));
                if (!IsWithinFolder(this.path, appDir.FullName) || !appDir.Exists)
                {
                    response = "{\"availableSessionIds\":null}";
                }
                else
                {
                    // Unlike startRecording this takes every file, not just *.json, so any other
                    // file in the folder must also have an integer name.
                    FileInfo[] files = appDir.GetFiles();
                    int[] sessionIds = new int[(files.Length)];
                    SessionIdInfo[] sessionIdInfos = new SessionIdInfo[(files.Length)];
                    response = "{\"availableSessionIds\":";

                    for (int i = 0; i < files.Length; i++)
                    {
                        sessionIdInfos[i] = new SessionIdInfo();
                        sessionIdInfos[i].sessionId = Convert.ToInt32(Path.GetFileNameWithoutExtension(files[i].Name));
                        // The session being recorded is open for writing, so the reader shares it.
                        StreamReader sesReader = new StreamReader(new FileStream(files[i].FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                        // Only the first line is read; its timeStamp marks when the session
                        // started. A session just started has no line yet, and so no timeStamp.
                        string firstLine = sesReader.ReadLine();
                        sesReader.Close();
                        if (firstLine != null)
                        {
                            Jayrock.Json.JsonObject sesJson = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(firstLine);
                            sessionIdInfos[i].timeStamp = (sesJson["timeStamp"]).ToString();
                        }
                    }

                    // sessionIds is never filled but has the same length as files, so this yields
                    // null exactly when the folder is empty.
                    if (sessionIds.Length == 0)
                    {
                        response += "null}";
                    }
                    else
                    {
                        response += Jayrock.Json.Conversion.JsonConvert.ExportToString(sessionIdInfos) + "}";
                    }
                }
            }
            else if (j.Contains("getSessionId"))
            {
                string fileToRead = Path.Combine(this.path, j["applicationName"].ToString());
                fileToRead = Path.Combine(fileToRead, j["getSessionId"] + ".json");
                FileInfo fileToReadInfo = new FileInfo(fileToRead);

                // The check covers both the application name and the requested id, since either
                // can hold path segments.
                if (IsWithinFolder(this.path, fileToReadInfo.FullName) && fileToReadInfo.Exists)
                {
                    response = "{\"sessionId\":" + j["getSessionId"] + ",\"data\":[";
                    // The session being recorded is open for writing, so the reader shares it.
                    List<string> lines = new List<string>();
                    using (StreamReader sesReader = new StreamReader(new FileStream(fileToRead, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        for (string line = sesReader.ReadLine(); line != null; line = sesReader.ReadLine())
                            lines.Add(line);
                    }
                    string[] fileLines = lines.ToArray();

                    // The last line is dropped if it is not valid JSON, so a session that is still
                    // being written can be returned as a valid array.
                    try
                    {
                        // An empty file, a session just started, has no last line to check.
                        if (fileLines.Length > 0)
                        {
                            Jayrock.Json.JsonObject lastData = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(typeof(Jayrock.Json.JsonObject), fileLines[fileLines.Length - 1]);
                        }
                    }
                    catch (Jayrock.Json.JsonException)
                    {
                        // On a file of one line this leaves an empty array.
                        string[] newFile = new string[(fileLines.Length - 1)];
                        Array.Copy(fileLines, newFile, fileLines.Length - 1);
                        fileLines = newFile;
                    }

                    for (int i = 0; i < fileLines.Length; i++)
                    {
                        // Stored lines are spliced in as they are, so the reply is valid JSON only
                        // when every kept line is.
                        response += fileLines[i];
                        if (i < fileLines.Length - 1)
                        {
                            response += ",";
                        }
                    }

                    response += "]}";
                }
            }
            else if (j.Contains("getAppNames"))
            {
                DirectoryInfo appDir = new DirectoryInfo(this.path);
                if (appDir.Exists)
                {
                    DirectoryInfo[] appNames = appDir.GetDirectories();
                    List<string> names = new List<string>();
                    if (appNames.Length > 0)
                    {
                        foreach (DirectoryInfo appName in appNames)
                        {
                            names.Add(appName.Name);
                        }
                        response = "{\"appNames\":" + Jayrock.Json.Conversion.JsonConvert.ExportToString(names.ToArray()) + "}";
                    }
                    else
                    {
                        response = "{\"appNames\":null}";
                    }

                }
                else
                {
                    response = "{\"appNames\":null}";
                }
            }
            else if (j.Contains("setUser"))
            {
                if (state != State.recording)
                {
                    User userTest = (User)Jayrock.Json.Conversion.JsonConvert.Import(typeof(User), j["setUser"].ToString());
                    int newIndex = -1;

                    // A userId of 0 asks for a new id one above the highest known, e.g. ids 1 and
                    // 4 give 5; 1 when the list is empty.
                    if (userTest.userId == 0)
                    {
                        int highestUserIndex = 0;
                        foreach (User u in this.userList)
                        {
                            if (u.userId > highestUserIndex)
                            {
                                highestUserIndex = u.userId;
                            }
                        }
                        userTest.userId = highestUserIndex + 1;
                    }

                    // If ids repeat, the last match is replaced; the new entry always goes to the
                    // end of the list.
                    for (int i = 0; i < this.userList.Count; i++)
                    {
                        if (userTest.userId == this.userList.ElementAt(i).userId)
                        {
                            newIndex = i;
                        }
                    }

                    if (newIndex == -1)
                    {
                        this.userList.Add(userTest);
                    }
                    else
                    {
                        this.userList.RemoveAt(newIndex);
                        this.userList.Add(userTest);
                    }

                    // Users.json is rewritten in full from memory on every change.
                    StreamWriter uf = new StreamWriter(Path.Combine(this.basePath, "Users.json"), false);
                    uf.WriteLine(Jayrock.Json.Conversion.JsonConvert.ExportToString(this.userList.ToArray()));
                    uf.Close();

                    currentUser = userTest;

                    // Switching users moves every later command to that user's folder; the kept
                    // command and session id are not reset.
                    this.path = Path.Combine(this.basePath, currentUser.userId.ToString());

                    if (!Directory.Exists(this.path))
                    {
                        Directory.CreateDirectory(this.path);
                    }

                    response = "{\"setUserSuccess\":" + Jayrock.Json.Conversion.JsonConvert.ExportToString(currentUser) + "}";
                }
            }
            else if (j.Contains("getUsers"))
            {
                response = "{\"users\":" + Jayrock.Json.Conversion.JsonConvert.ExportToString(this.userList.ToArray()) + "}";
            }
            else if (j.Contains("deleteUser"))
            {
                // Deleting is refused while recording, so the open session folder cannot be
                // removed underneath the writer.
                if (state != State.recording)
                {
                    User userTest = (User)Jayrock.Json.Conversion.JsonConvert.Import(typeof(User), j["deleteUser"].ToString());
                    int toRemove = -1;

                    for (int i = 0; i < this.userList.Count; i++)
                    {
                        if (userTest.userId == this.userList.ElementAt(i).userId)
                        {
                            toRemove = i;
                        }
                    }

                    if (toRemove > -1)
                    {
                        this.userList.RemoveAt(toRemove);

                        StreamWriter uf = new StreamWriter(Path.Combine(this.basePath, "Users.json"), false);
                        uf.WriteLine(Jayrock.Json.Conversion.JsonConvert.ExportToString(this.userList.ToArray()));
                        uf.Close();

                        // All of the user's sessions are removed with the user; the current user
                        // can be deleted and this.path then points at the removed folder.
                        DirectoryInfo toDelete = new DirectoryInfo(Path.Combine(this.basePath, userTest.userId.ToString()));
                        if (toDelete.Exists)
                        {
                            toDelete.Delete(true);
                        }

                        response = "{\"deleteUserSuccess\":" + Jayrock.Json.Conversion.JsonConvert.ExportToString(userTest) + "}";
                    }
                }
            }

            // Every reply ends with a carriage return, and unknown or refused commands return just
            // "\r".
            return response + "\r";
        }

        /// <summary>
        /// A method to handle a data command requested by a brainwave web application via NeurJS as a parameter of type string
        /// </summary>
        /// <param name="s">A String representing a data requesting communication from a brainwave web application</param>
        /// <returns>A response for the brainwave web application</returns>
        public String handleCommand(String s)
        {
            return this.handleCommand((Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(typeof(Jayrock.Json.JsonObject), s));
        }

        /// <summary>
        /// Checks whether a path lies below the given folder.
        /// </summary>
        /// <param name="folder">The containing folder</param>
        /// <param name="candidate">The path to check</param>
        /// <returns>True if the path is located below the folder</returns>
        private static bool IsWithinFolder(string folder, string candidate)
        {
            // The separator is added so "Sessions/1" does not count "Sessions/10" as inside it;
            // the folder itself is not counted as within.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(candidate);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A method to push a brainwave session data token into the current recording session
        /// </summary>
        /// <param name="s">A string representing a data token to be recorded</param>
        public void recordData(String s)
        {
            switch (state)
            {
                case State.idle:
                    break;
                case State.recording:
                    string[] separator = new string[2];
                    separator[0] = "\n";
                    separator[1] = "\r";
                    // One call can carry several packets separated by line breaks; all of them get
                    // the same timestamp.
                    string[] packetTokens = s.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                    TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0));
                    string timeStamp = (t.TotalMilliseconds / 1000).ToString(CultureInfo.InvariantCulture);

                    foreach (string rowString in packetTokens)
                    {
                        // Each packet must be a JSON object; a malformed token throws and the rest
                        // of the call is lost.
                        Jayrock.Json.JsonObject j = (Jayrock.Json.JsonObject)Jayrock.Json.Conversion.JsonConvert.Import(typeof(Jayrock.Json.JsonObject), rowString);

                        if (j.Contains("rawEeg") && command.config.rawEeg)
                        {
                            s = "{\"timeStamp\":" + timeStamp + ",\"rawEeg\":" + (j["rawEeg"]) + "}";
                            this.sw.WriteLine(s);
                        }
                        else if (j.Contains("poorSignalLevel") && (command.config.eSense || command.config.eegPower || command.config.poorSignalLevel))
                        {
                            s = "{\"timeStamp\":" + timeStamp;
                            if (command.config.eSense)
                            {
                                s += ",\"eSense\":" + (j["eSense"]).ToString();
                            }
                            if (command.config.eegPower)
                            {
                                s += ",\"eegPower\":" + (j["eegPower"]).ToString();
                            }
                            if (command.config.poorSignalLevel)
                            {
                                s += ",\"poorSignalLevel\":" + (j["poorSignalLevel"]);
                            }
                            s += "}";
                            this.sw.WriteLine(s);
                        }
                        else if (j.Contains("blinkStrength") && command.config.blinkStrength)
                        {
                            s = "{\"timeStamp\":" + timeStamp;
                            s += ",\"blinkStrength\":" + (j["blinkStrength"]);
                            s += "}";
                            this.sw.WriteLine(s);
                        }
                    }
                    break;
            }
        }

        //Thinkgear Communication Driver: DataRow[]
        /// <summary>
        /// A method to push a brainwave session data token into the current recording session
        /// </summary>
        /// <param name="rows">An array of DataRow objects from a ThinkGearDevice object representing a brainwave data token to be recorded</param>
        public void recordData(ThinkGear.DataRow[] rows)
        {
            this.recordData(packetFormatter.PacketizeString(rows));
        }
    }
}

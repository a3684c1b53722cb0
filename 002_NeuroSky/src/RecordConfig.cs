using System.Linq;
using System.IO.Pipes;
using ThinkGear.Formatters;

namespace NeuroSky
{
    /// <summary>
    /// A class which represents the recording configuration sent by a brainwave application.
    /// It is only for the purpose of deserialization.
    /// </summary>
    public class RecordConfig
    {
        /// <summary>
        /// A JSON object key for raw data in the data table
        /// </summary>
        public bool rawEeg;

        /// <summary>
        /// A JSON object key for poor signal level in the data table
        /// </summary>
        public bool poorSignalLevel;
        /// <summary>
        /// A JSON object key for eSense data in the data table
        /// </summary>
        public bool eSense;

        /// <summary>
        /// A JSON object key for eeg power data in the data table
        /// </summary>
        public bool eegPower;

        /// <summary>
        /// A JSON object key for blink strength data in the data table.
        /// </summary>
        public bool blinkStrength;

        /// <summary>
        /// Constructs a new default instance of the RecordConfig class.
        /// </summary>
        public RecordConfig()
        {
        }
    }

    /// <summary>
    /// A class which represents the recording json command from a brainwave application.
    /// It is only for the purpose of deserialization.
    /// </summary>
    public class RecordCommand
    {
        /// <summary>
        /// An inner object of type RecordConfig that declares what data should be filtered during recording
        /// </summary>
        public RecordConfig config;
        /// <summary>
        /// The name of the application that will be used as the name of the heirarchy subfolder that will contain the recorded session
        /// </summary>
        public string applicationName;

        /// <summary>
        /// Constructs a new default instance of the RecordCommand class.
        /// </summary>
        public RecordCommand()
        {
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Throws a NullReferenceException when config is null, which happens after the JSON
            // import until handleCommand assigns the separately imported config.
            return "rawEEg: " + this.config.rawEeg.ToString() + "\n" +
                   "poorSignalLevel: " + this.config.poorSignalLevel.ToString() + "\n" +
                   "eSense: " + this.config.eSense.ToString() + "\n" +
                   "eegPower: " + this.config.eegPower.ToString() + "\n" +
                   "blinkStrength: " + this.config.blinkStrength.ToString() + "\n" +
                   "applicationName: " + this.applicationName;
        }
    }

    /// <summary>
    /// A class which represents session id data that will be sent to a brainwave applicaiton
    /// based on its getSessionIds/getSessionId json command payload.
    /// It is only for the purpose of serialization.
    /// </summary>
    public class SessionIdInfo
    {
        /// <summary>
        /// A JSON object key representing the session id
        /// </summary>
        public int sessionId;
        /// <summary>
        /// A JSON object key representing the time stamp of a recording
        /// </summary>
        public string timeStamp;

        /// <summary>
        /// Constructs a new default instance of the SessionIdInfo class.
        /// </summary>
        public SessionIdInfo()
        {
        }
    }

    /// <summary>
    /// A class which represents a recorded mock subject or person.
    /// </summary>
    public class User
    {
        /// <summary>
        /// A JSON object key representing the user id
        /// </summary>
        public int userId;
        /// <summary>
        /// A JSON object key representing the user name
        /// </summary>
        public string userName;

        /// <summary>
        /// Constructs a new default instance of the User class.
        /// </summary>
        public User()
        {
        }
    }
}

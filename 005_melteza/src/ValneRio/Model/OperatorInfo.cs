/*
 * Defines the event kinds and the payload of one event, whose type and Unix time stamp are fixed
 * when the payload is built.
 */
using System;

namespace ValneRio.Model
{
    public enum ExceptionType
    {
        NetException,

        WpfException,

        TaskException,

        FirstChanceException
    }

    public enum CollectType
    {
        Init,

        Login,

        Click,

        Stay,

        Dump,

        Exit,

        Crash,

        Exception,

        Log
    }

    /// <summary>
    /// All fields are strings defaulting to empty. data, ext1 to ext3 and comment carry values that
    /// differ by event type, such as elapsed seconds for Stay or a file suffix and hash for
    /// Exception.
    /// </summary>
    public class OperatorInfo
    {
        public string type { get; set; } = "";

        public string modules { get; set; } = "";

        public string time_stamp { get; set; } = "";

        public string data { get; set; } = "";

        public string ext1 { get; set; } = "";

        public string ext2 { get; set; } = "";

        public string ext3 { get; set; } = "";

        public string comment { get; set; } = "";

        public OperatorInfo(CollectType type)
        {
            // Stores the enum member name; for example, CollectType.Click becomes "Click".
            this.type = type.ToString();
            this.time_stamp = GetTimeStamp();
        }

        public OperatorInfo(string type)
        {
            this.type = type;
            this.time_stamp = GetTimeStamp();
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; Convert.ToInt64 rounds to the nearest second
        /// rather than truncating.
        /// </summary>
        private string GetTimeStamp()
        {
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }
    }
}

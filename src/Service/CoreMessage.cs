/*
 * A property, value and type triple of strings that every queued command and notification in the
 * service carries. Values travel as text, with helpers that convert to and from booleans written
 * as 1 and 0, doubles and ints. A new message starts as GET until setType changes it; the static
 * strings below are the type names that the queue worker compares against.
 */
using System;
using System.Threading;

namespace Service
{
    public class CoreMessage
    {
        private string mProperty;
        private string mValue;
        private string mType;


        public CoreMessage(string property, string value)
        {
            mProperty = property;
            mValue = value;
            mType = GET;
            // Each construction sets the calling thread's culture to en-US. Doubles below are
            // converted with the invariant culture, so they take a dot on any thread.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        }

        public string getProperty()
        {
            return mProperty;
        }

        public string getValue()
        {
            return mValue;
        }

        public bool getValueBoolean()
        {
            // Only the exact text 1 counts as true; "true", "01" and an empty string all give
            // false.
            if (mValue.Equals("1"))
            {
                return true;
            }
            return false;
        }

        public double getValueDouble()
        {
            // Always expects a dot decimal separator; for example, "2.5" gives 2.5, while "2,5"
            // throws a FormatException.
            return double.Parse(mValue, System.Globalization.CultureInfo.InvariantCulture);
        }

        public Int32 getValueInt()
        {

            // Uses the calling thread's culture, which is en-US on any thread that has already
            // constructed a CoreMessage.
            return Int32.Parse(mValue, System.Globalization.CultureInfo.CurrentCulture);
        }

        public void setType(string type)
        {
            mType = type;
        }

        public string getType()
        {
            return mType;
        }

        public static string getStringFromBoolean(bool val)
        {
            if (val)
            {
                return "1";
            }
            return "0";
        }

        public static string getStringFromDouble(Double val)
        {
            // Writes a dot decimal separator, the format getValueDouble reads back.
            return val.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string getStringFromInt(Int32 val)
        {
            return val.ToString();
        }

        public static string SET = "set";
        public static string GET = "get";
        public static string NOTIFY = "notify";
        public static string SET_RAW = "set-raw";
        public static string LOGS = "logs";
        public static string UPGRADE = "upgrade";
        public static string IMPORT_CONFIG = "import-config";
        public static string EXPORT_CONFIG = "export-config";
        public static string START_CAMERA = "start-camera";
    }
}

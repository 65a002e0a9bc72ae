/*
 * Keeps process-wide string settings in one static table. They are filled from key=value arguments
 * or setProperty and read with a default for missing keys.
 */
using System;
using System.Collections;

namespace SELTANIA.Vision.Util
{
    /** Settings of the library, given as key=value program arguments or set by the caller. */
    public class SystemProperties
    {
        private static Hashtable properties = new Hashtable();

        public static void registerAppArgs(string[] args)
        {
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                // Skips arguments with no '=' or an empty key. The value is everything after the
                // first '=', so a=b=c sets a to b=c.
                if (eq > 0)
                    setProperty(arg.Substring(0, eq), arg.Substring(eq + 1));
            }
        }

        public static void setProperty(string key, string value)
        {
            properties[key] = value;
        }

        public static string getProperty(string key, string defaultValue)
        {
            string value = (string)properties[key];
            if (value == null)
                return defaultValue;
            return value;
        }

        public static bool getDebug()
        {
            // Only the exact value 1 turns debug on.
            return getProperty("debug", "0").Equals("1");
        }
    }
}

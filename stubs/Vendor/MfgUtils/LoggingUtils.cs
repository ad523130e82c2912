// Stand-in for the vendor manufacturing utilities' logging (Agilent.Apa.MfgTools.MfgUtils.LoggingUtils and
// the driver's mCommonLib logger): writes a message to the console when its verbosity is within the
// current level. Other parts add their members in their own files (partial).
using System;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class LoggingUtils
    {
        /// <summary>The current level: messages at or below it are written.</summary>
        public static LogVerbosityEnum Verbosity = LogVerbosityEnum.Normal;

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            if (verbosity <= Verbosity) Console.WriteLine(text);
        }
        /// <summary>The third argument is a time or count that goes with the message.</summary>
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text, int value)
            => WriteTextBasedOnVerbosity(verbosity, text + " (" + value + ")");

        public static void logErrorMessage(string source, string message)
            => WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "ERROR in " + source + ": " + message);
    }

    /// <summary>The driver bases' logger (mCommonLib).</summary>
    public class CommonLib
    {
        public void LogInfo(LogVerbosityEnum verbosity, string text) => LoggingUtils.WriteTextBasedOnVerbosity(verbosity, text);
        public void LogInfo(LogVerbosityEnum verbosity, string text, int value) => LoggingUtils.WriteTextBasedOnVerbosity(verbosity, text, value);
    }
}

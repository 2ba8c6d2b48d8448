// Written for the build: amazon.lib.LogLevel, the level a log line is written at (Log.WriteOnce).
namespace amazon.lib
{
    public enum LogLevel { ERROR = 0, WARNING = 1, INFO = 2, VERBOSE = 3 }
}

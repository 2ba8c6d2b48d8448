// Written from its callers (009 and 038 Logging): the host bridges' trace listener. It sends the
// trace output into the program's log (amazon.lib.Log), one log line per trace line.
namespace DorviLin
{
    public class SLogTraceListener : System.Diagnostics.TraceListener
    {
        private readonly System.Text.StringBuilder _line = new System.Text.StringBuilder();

        public override void Write(string message)
        {
            lock (_line) _line.Append(message);
        }

        public override void WriteLine(string message)
        {
            string text;
            lock (_line) { text = _line.Append(message).ToString(); _line.Clear(); }
            amazon.lib.Log.Write(text);
        }
    }
}

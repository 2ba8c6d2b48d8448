/*
 * Receives log text from a remote peer and writes it to both the program log and the in-app log,
 * prefixed with the id given at construction. A message that cannot be parsed is only written to
 * the program log.
 */
using System;
using QuavoBex;
using amazon.lib;

namespace DrabeVex
{
    public class LogP2P
    {
        string id;

        public void rpcActionLogMessage(byte[] data)
        {
            try
            {
                string s = MsgArg.Deserialize(data).asString;
                Log.Write("{0}: {1}", id, s);
                App.AddLog(string.Format("{0}: {1}", id, s));
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
        }
        public LogP2P(string id)
        {
            this.id = id;
        }
    }
}

/*
 * Holds one journal record of a nick, user and action, stamped with local time at construction,
 * and renders it as JSON text through LitJson's mapper.
 */
using System;

namespace amazon.lib
{
    [System.Reflection.Obfuscation(Exclude = true)]
    class LogJournalEntry
    {
        public LogJournalEntry()
        {
            this.date = DateTime.Now;
        }
        public DateTime GetDate()
        {
            return date;
        }
        public override string ToString()
        {
            return LitJson.JsonMapper.ToJson(this);
        }
        public string nick;
        public string user;
        public string action;

        private DateTime date;

        public static string ver = "v0.241";
    }
}

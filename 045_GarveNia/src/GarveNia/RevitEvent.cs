/*
 * Wraps a Revit ExternalEvent so that a delegate handed to Raise runs later, when Revit calls
 * Execute in a valid API context. Raise stores the delegate and raises the event; Execute runs
 * whichever delegate was stored last. Dispose releases the event, after which IsPending reports
 * true and Raise only logs.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using static ralveto.Utils;
using amazon.lib;

namespace GarveNia
{
    public class RevitEvent : IDisposable, IExternalEventHandler
    {
        private readonly string _name;
        private ExternalEvent _externalEvent;
        private Exec _exec;
        public delegate void Exec(UIApplication app);

        public RevitEvent(string name)
        {
            _name = name;
            _externalEvent = ExternalEvent.Create(this);
        }

        /// <summary>
        /// A disposed event counts as pending, so Raise rejects it.
        /// </summary>
        public bool IsPending => _externalEvent == null || _externalEvent.IsPending;

        public void Dispose()
        {
            if (_externalEvent != null)
            {
                _externalEvent.Dispose();
                _externalEvent = null;
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, so the caller gets no sign that the delegate was not
        /// queued. A pending event rejects a new delegate, which keeps one queued at a time.
        /// </summary>
        public void Raise(Exec exec)
        {
            try
            {
                Log.Write(@"Raise event " + _name);
                if (_externalEvent == null)
                    throw new Exception(@"RevitEvent '" + _name + @"' is disposed.");
                if (IsPending)
                    throw new Exception(@"RevitEvent '" + _name + @"' is pending.");
                _exec = exec;
                _externalEvent.Raise();
            }
            catch (Exception ex)
            {
                Log.Write($"Exception while raising external event {_name}: {ex}");
            }
        }

        public void Execute(UIApplication app)
        {
            if (_exec != null)
            {
                using (new LogStopwatch(@"Execute event " + _name))
                    _exec(app);
            }
        }

        /// <summary>
        /// Revit calls this to get the name of the handler.
        /// </summary>
        public string GetName() => _name;
    }
}

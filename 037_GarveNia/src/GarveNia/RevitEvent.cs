/*
 * Runs a delegate in Revit's API context through an ExternalEvent. Raise stores the delegate and
 * asks Revit to call back; Revit later calls Execute, which runs it. Raise logs rather than throws
 * when the event is disposed or still pending, so the caller never sees a refused call.
 */
using System;
using amazon.lib;
using Autodesk.Revit.UI;
using static ralveto.Utils;

namespace GarveNia
{
  public class RevitEvent : IDisposable, IExternalEventHandler
  {
    public delegate void Exec(UIApplication app);

    readonly string _name;

    ExternalEvent _externalEvent;

    Exec _exec;

    public RevitEvent(string name)
    {
      _name = name;
      _externalEvent = ExternalEvent.Create(this);
    }

    /// <summary>
    /// A disposed event reports itself as pending, so Raise refuses it.
    /// </summary>
    public bool IsPending => _externalEvent == null || _externalEvent.IsPending;

    public void Dispose()
    {
      if (_externalEvent is not null)
      {
        _externalEvent.Dispose();
        _externalEvent = null;
      }
    }

    public void Raise(Exec exec)
    {
      try
      {
        Log.Write("Raise event " + _name);

        if (_externalEvent is null)
        {
          throw new Exception("RevitEvent '" + _name + "' is disposed.");
        }
        if (IsPending)
        {
          throw new Exception("RevitEvent '" + _name + "' is pending.");
        }

        _exec = exec;
        _externalEvent.Raise();
      }
      catch (Exception e)
      {
        Log.Write($"Exception while raising external event {_name}: {e}");
      }
    }

    public void Execute(UIApplication app)
    {
      if (_exec is not null)
      {
        using (new LogStopwatch("Execute event " + _name))
        {
          _exec(app);
        }
      }
    }

    public string GetName()
    {
      return _name;
    }
  }
}

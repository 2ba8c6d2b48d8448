/*
 * Carries an operation's cancellation token, progress reporter and a stack of ints whose first
 * entry is a negative instance id and whose later entries are operation values; a nested operation
 * gets its own copy of the parent's stack with one value appended, so changing it leaves the
 * parent's array alone.
 */
using amazon.lib;
using System;
using System.Threading;

namespace prototype
{
  public struct AppOpContext2
  {
    private static object monitor = new object();
    private static int _nextId = -1;

    /// <summary>
    /// Hands out -1, -2, -3 and so on; if decrementing wraps past int.MinValue to a non-negative
    /// value, the counter restarts at -1, so ids stay negative.
    /// </summary>
    private static int nextId { get {
        lock (monitor)
        {
          var res = _nextId--;
          if (_nextId >= 0) _nextId = -1;
          return res;
        }
      } }
    public CancellationToken CancellationToken;
    public AppOpProgressReporter ProgressReporter;
    public int[] AppOpStack;

    public void SetStep(AppOpEnum2 appOpEnum)
    {
      AppOpStack[AppOpStack.Length - 1] = (int)appOpEnum;
    }

    public AppOpContext2(AppOpEnum2 appOpEnum)
    {
      CancellationToken = CancellationToken.None;
      ProgressReporter = default(AppOpProgressReporter);
      AppOpStack = new int[] { nextId, (int)appOpEnum };
    }


    public AppOpContext2(AppOpContext2 other)
    {
      CancellationToken = other.CancellationToken;
      ProgressReporter = other.ProgressReporter;
      AppOpStack = new int[other.AppOpStack.Length];
      Array.Copy(other.AppOpStack, AppOpStack, AppOpStack.Length);
    }

    public AppOpContext2(AppOpContext2 other, AppOpEnum2 appOpEnum)
    {
      CancellationToken = other.CancellationToken;
      ProgressReporter = other.ProgressReporter;
      AppOpStack = new int[other.AppOpStack.Length + 1];
      Array.Copy(other.AppOpStack, AppOpStack, other.AppOpStack.Length);
      AppOpStack[AppOpStack.Length - 1] = (int)appOpEnum;
    }
  }
}

/*
 * Event arguments reporting an SNTP query result: optional data, error details that start
 * non-null, and a success flag, all settable only inside the assembly.
 */
using System;

namespace amazon.lib.SNTP;

public class QueryServerCompletedEventArgs : EventArgs {
  internal QueryServerCompletedEventArgs() => this.ErrorData = new ErrorData();

  public SNTPData? Data { get; internal set; }

  public ErrorData ErrorData { get; internal set; }

  public bool Succeeded { get; internal set; }
}

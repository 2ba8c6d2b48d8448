/*
 * Runs shell commands through cmd.exe and reads the current process's Windows command line, either
 * raw or split into arguments. Each form is fetched through Win32 calls on first access and cached
 * in a static field for later reads.
 */
using System.Diagnostics;
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class SystemHelpers {
  static String _commandLine;
  static String[] _commandLineArguments;

  [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetCommandLine();
  [DllImport("shell32.dll", SetLastError = true)] static extern IntPtr CommandLineToArgvW(IntPtr lpCmdLine, out int pNumArgs);
  [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr hMem);

  public static Int32 ExecuteCommand(String command) {
    // The /C switch makes cmd.exe run the command and then exit, so WaitForExit returns once the
    // command finishes.
    ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/C " + command);
    startInfo.CreateNoWindow = false;
    startInfo.UseShellExecute = true;

    try {
      using (Process exeProcess = Process.Start(startInfo)) {
        exeProcess.WaitForExit();

        return exeProcess.ExitCode;
      }
    } catch (Exception e) {
      Debug.LogException(e);
      // A failure to start or wait is logged and returns -1.
      return -1;
    }
  }

  static String[] SplitArgs(IntPtr unsplitArgumentLine) {
    int numberOfArgs = 0;
    IntPtr ptrToSplitArgs = IntPtr.Zero;

    try {
      ptrToSplitArgs = CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);
      // A zero pointer means the split failed, and callers get an empty array rather than null.
      if (ptrToSplitArgs == IntPtr.Zero) {
        return new string[0];
      }

      var splitArgs = new string[numberOfArgs];
      for (int i = 0; i < numberOfArgs; i++) {
        // The result is an array of numberOfArgs pointers, so entry i sits i pointer-widths from
        // its start.
        splitArgs[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrToSplitArgs, i * IntPtr.Size));
      }

      return splitArgs;
    } catch (Exception) {
      return new string[0];
    } finally {
      LocalFree(ptrToSplitArgs);
    }
  }

  public static String CommandLine {
    get {
      if (_commandLine != null) {
        return _commandLine;
      }

      try {
        _commandLine = Marshal.PtrToStringUni(GetCommandLine());
      } catch (Exception e) {
        Debug.LogException(e);
        // An empty string is non-null, so after a failure later reads return it without retrying.
        _commandLine = String.Empty;
      }
      return _commandLine;
    }
    }

  public static String[] CommandLineArgs {
    get {
      if (_commandLineArguments != null) {
        return _commandLineArguments;
      }

      _commandLineArguments = SplitArgs(GetCommandLine());
      return _commandLineArguments;
    }
    }
}

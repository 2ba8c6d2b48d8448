/*
 * Registers native ICU and carray extensions on SQLite connections, and exposes native
 * transliteration functions from the same sqliteicu library through a singleton implementing
 * IIcuTransliterator. Init passes the raw connection handle to both native init functions on every
 * call, but hands the transliterator to Search only on the first call. Each transform copies the
 * managed string into unmanaged UTF-16 memory, lets the native function rewrite it in place within
 * a given capacity, reads it back up to the first null character and frees the buffer. Each
 * transform kind has its own lock, so calls of one kind run one at a time while different kinds
 * may overlap.
 */
using System;
using System.Runtime.InteropServices;

using SQLite;

using static ralveto.Project.Props5;

public static class SQLiteIcu
{
    /// <summary>
    /// Set before InitIcuTransliterator runs, so every later Init call skips the Search
    /// registration.
    /// </summary>
    private static bool icuTransliteratorInited = false;
    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3IcuInit(IntPtr db);
    [DllImport("sqliteicu", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3CarrayInit(IntPtr db);

    public static void Init(SQLiteConnection connection)
    {
        // DangerousGetHandle yields the raw sqlite3 pointer the native init functions expect;
        // their int return values are not read.
        sqlite3IcuInit(connection.Handle.DangerousGetHandle());
        sqlite3CarrayInit(connection.Handle.DangerousGetHandle());
        if (!icuTransliteratorInited)
        {
            icuTransliteratorInited = true;
            Search.InitIcuTransliterator(IcuTransliterator.Instance);
        }
    }

    /// <summary>
    /// Wraps Init as a delegate so it can be passed wherever an Action over a SQLiteConnection is
    /// taken.
    /// </summary>
    public static Action<SQLiteConnection> ActionInit = (sqlc) =>
    {
        Init(sqlc);
    };

}


public sealed class IcuTransliterator : IIcuTransliterator
{
    // simple singleton
    private IcuTransliterator() { }
    /// <summary>
    /// Creates the instance on the first read and returns that same object on later reads; it
    /// shares the public instance field as its storage.
    /// </summary>
    public static IcuTransliterator Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new IcuTransliterator();
            }
            return instance;
        }
    }
    public static IcuTransliterator instance;

    /// <summary>
    /// Runs an in-place transform, growing the buffer until the output fits with room to spare.
    /// </summary>
    private static string TransformGrowing(string from, Action<IntPtr, int> transform)
    {
        // Capacity counts UTF-16 units including the terminator, so "abc" starts at 4.
        var capacity = from.Length + 1;
        while (true)
        {
            // Padding with null characters to capacity - 1 makes the allocation hold capacity
            // units in total. The padding never reaches the result, because PtrToStringUni stops
            // at the first null.
            var gch = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(from.PadRight(capacity - 1, '\0'));
            transform(gch, capacity);
            var result = System.Runtime.InteropServices.Marshal.PtrToStringUni(gch);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(gch);
            // A result shorter than capacity - 1 ended before the buffer filled. A result exactly
            // capacity - 1 long may have been cut, so capacity doubles and the transform reruns on
            // the original input. Example: "abc" at capacity 4 returning 3 characters retries at
            // 8, and a 5-character result there is returned since 5 < 7.
            if (result.Length < capacity - 1)
                return result;
            capacity *= 2;
        }
    }

    public const string sqliteicu = "sqliteicu";
    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorC", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorC(System.IntPtr str, int capacity);
    /// <summary>
    /// Serializes calls to C only; the other transforms use their own lock objects.
    /// </summary>
    private object C_access = new object();
    /// <summary> Fold the case. Fold also produces all mappings that NFKC would. </summary>
    public string C(string from)
    {
        lock (C_access)
        {
            var gch = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(from);
            // Capacity is from.Length + 1, exactly the buffer StringToHGlobalUni allocated, and
            // there is no retry as in TransformGrowing.
            sqlite3IcuTransliteratorC(gch, from.Length + 1);
            var Result = System.Runtime.InteropServices.Marshal.PtrToStringUni(gch);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(gch);
            return Result;
        }

    }

    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorD", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorD(System.IntPtr str, int capacity);
    private object D_access = new object();
    /// <summary> Decompose, or split characters into their equivalent compatibility forms. </summary>
    public string D(string from)
    {
        lock (D_access)
        {
            // Uses the growing buffer because decomposition can make the text longer than the
            // input.
            return TransformGrowing(from, sqlite3IcuTransliteratorD);
        }
    }

    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorW", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorW(System.IntPtr str, int capacity);
    private object W_access = new object();
    /// <summary> Remove all diacritical marks so that only the base letters remain. </summary>
    public string W(string from)
    {
        lock (W_access)
        {
            var gch = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(from);
            // Like C, the native call gets only the input length plus the terminator as capacity.
            sqlite3IcuTransliteratorW(gch, from.Length + 1);
            var Result = System.Runtime.InteropServices.Marshal.PtrToStringUni(gch);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(gch);
            return Result;
        }
    }

    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorCD", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorCD(System.IntPtr str, int capacity);
    private object CD_access = new object();
    /// <summary> Apply both "C" and "D". </summary>
    public string CD(string from)
    {
        lock (CD_access)
        {
            // Uses the growing buffer since the D step can lengthen the text.
            return TransformGrowing(from, sqlite3IcuTransliteratorCD);
        }
    }

    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorCDW", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorCDW(System.IntPtr str, int capacity);
    private object CDW_access = new object();
    /// <summary> Apply both "C","D" and "W". </summary>
    public string CDW(string from)
    {
        lock (CDW_access)
        {
            // Uses the growing buffer since the D step can lengthen the text.
            return TransformGrowing(from, sqlite3IcuTransliteratorCDW);
        }
    }

    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorCW", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorCW(System.IntPtr str, int capacity);
    private object CW_access = new object();
    /// <summary> Apply both "C" and "W" </summary>
    public string CW(string from)
    {
        lock (CW_access)
        {
            var gch = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(from);
            // Fixed capacity of input length plus terminator, as in C and W.
            sqlite3IcuTransliteratorCW(gch, from.Length + 1);
            var Result = System.Runtime.InteropServices.Marshal.PtrToStringUni(gch);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(gch);
            return Result;
        }

    }

    [DllImport(sqliteicu, EntryPoint = "sqlite3IcuTransliteratorDW", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3IcuTransliteratorDW(IntPtr str, int capacity);
    private object DW_access = new object();
    /// sqlite3IcuTransliteratorDW: Decompose and remove diacritical marks (combine 'W' and 'D')
    public string DW(string from)
    {
        lock (DW_access)
        {
            // Uses the growing buffer since the D step can lengthen the text.
            return TransformGrowing(from, sqlite3IcuTransliteratorDW);
        }
    }
}

using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DebugHelp
{
    /// <summary>
    /// dbghelp.dll, which writes a process's memory to a minidump file (Windows only).
    /// </summary>
    static class MiniDumpNativeMethods
    {
        [DllImport("dbghelp.dll", SetLastError = true)]
        public static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile, MINIDUMP_TYPE dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
    }

    [Flags]
    enum MINIDUMP_TYPE : uint
    {
        WithFullMemory = 0x00000002
    }
}

/*
 * Declares two native imports: Kernel32's MoveFileEx, whose flag bits select replace, copy-allowed
 * or reboot-delayed moves, and OVbScript.dll's ExecuteVBScript, which takes a script path and
 * returns success.
 */
using System.Runtime.InteropServices;

namespace Lorriro.ClientUpdate.Internal
{
    internal class NativeMethods
    {
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string existingFileName, string newFilename, uint flags);

        [DllImport("OVbScript.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "ExecuteVBScript")]
        public static extern bool ExecuteVBScript(string vbsFileName);
    }
}

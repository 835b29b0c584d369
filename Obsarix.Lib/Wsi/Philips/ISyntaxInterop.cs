/*
 * Binds the native read_region export through P/Invoke, passing a filename, a pixel rectangle, a
 * level and a caller-owned destination pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Obsarix.Lib.Wsi.Philips
{
    public static class ISyntaxInterop
    {
        public const string ISyntaxDllPath = @"x64\iSyntax.dll";

        /// <summary>
        /// Cdecl must match how the native export is declared.
        /// </summary>
        [DllImport(ISyntaxDllPath, EntryPoint = "read_region", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadRegion(
           StringBuilder filename,
           int x, int y, int width, int height,
           int level,
           IntPtr dest);
    }
}

/*
 * Binds the native OpenJPEG decoder library (openjp2) for four builds: Windows x64, Windows x86,
 * Linux and macOS x64. Each native function has four extern declarations with the same entry
 * point, one per library file, plus an internal wrapper that checks the operating system, and on
 * Windows the process bitness, on every call. Callers use only the wrappers. The enums, delegates
 * and structs mirror native types field by field, so the library can read and write them in place
 * through pointers. A decode goes through a fixed sequence of calls on a stream handle and a codec
 * handle: create, configure, read the header, decode, then destroy each native object.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Obsarix.Lib.Imaging.OpenJpeg
{
    public static class Interop
    {
        /// <summary>
        /// Relative Windows paths with backslashes. The native DLLs must sit in these subfolders
        /// for the Windows branches to load; moving or renaming a file means changing the constant
        /// to match.
        /// </summary>
        private const string WindowsX64Library = "OpenJpegNative\\Windows\\x64\\openjp2.dll";
        private const string WindowsX86Library = "OpenJpegNative\\Windows\\x86\\openjp2.dll";
        /// <summary>
        /// A bare shared-object name with no folder, so the system loader's search paths locate it.
        /// This build therefore relies on a library installed on the machine, not a file shipped
        /// with the application.
        /// </summary>
        private const string LinuxX64Library = "libopenjp2.so.7";
        /// <summary>
        /// The macOS path includes a versioned file name. Replacing the bundled dylib with another
        /// file name needs this constant changed, or every macOS call fails to bind.
        /// </summary>
        private const string OsxX64Library = "OpenJpegNative/OSX/x64/libopenjp2.2.4.0.dylib";
        /// <summary>
        /// Applies to every import in this class. Only 32-bit Windows tells stdcall and cdecl
        /// apart; on the 64-bit targets there is a single native convention, so the setting has no
        /// effect there.
        /// </summary>
        private const CallingConvention NativeCallingConvention = CallingConvention.StdCall;

        /// <summary>
        /// Backed by int so Image.ColorSpace has the native field's size. The numbers are the
        /// values the native library writes, so they must not be renumbered. A value outside this
        /// list still lands in the field as a plain int.
        /// </summary>
        internal enum ColorSpace : int
        {
            Unknown = -1,
            Unspecified = 0,
            Srgb = 1,
            Gray = 2,
            Sycc = 3,
            Eycc = 4,
            Cmyk = 5
        }

        /// <summary>
        /// These delegates are handed to native code as raw function pointers. The pointer is valid
        /// only while the managed delegate is reachable, so the caller must keep a reference to
        /// each one until the stream or codec that holds it has been destroyed. The read callback
        /// returns the number of bytes it wrote into buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long StreamReadCallback(IntPtr buffer, int byteCount, IntPtr userData);
        /// <summary>
        /// Receives a 64-bit byte count to advance and returns the count actually skipped as a
        /// 64-bit value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long StreamSkipCallback(long byteCount, IntPtr userData);
        /// <summary>
        /// The native side passes a C string, and the marshaller turns it into a StringBuilder
        /// before the managed handler runs. clientData is whatever pointer was given to the
        /// matching Set*Handler call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void MessageCallback([MarshalAs(UnmanagedType.LPStr)] StringBuilder message, IntPtr clientData);
        /// <summary>
        /// Receives an absolute 64-bit offset. The int result is a native boolean: nonzero means
        /// the seek succeeded.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int StreamSeekCallback(long offset, IntPtr userData);
        /// <summary>
        /// Mirrors the read callback for output: it consumes byteCount bytes from buffer and
        /// returns an int count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int StreamWriteCallback(IntPtr buffer, int byteCount, IntPtr userData);
        /// <summary>
        /// Passed by value to CreateDecompress to choose the parser. The numbers must match the
        /// native enum, because they cross the boundary as plain ints.
        /// </summary>
        internal enum CodecFormat : int
        {
            Unknown = -1,
            J2k = 0,
            Jpt = 1,
            Jp2 = 2,
            Jpp = 3,
            Jpx = 4
        }

        /// <summary>
        /// The runtime binds an extern declaration only the first time it is called. So declaring
        /// all four variants is harmless: only the library for the branch actually taken has to
        /// exist on the machine.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_create", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateLinux64(nuint bufferSize, int isInput);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_create", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateOsx64(nuint bufferSize, int isInput);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_create", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateWin64(nuint bufferSize, int isInput);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_create", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateWin32(nuint bufferSize, int isInput);
        /// <summary>
        /// Each wrapper picks the native build from the operating system and, on Windows only, from
        /// process bitness. Linux gets the system's libopenjp2 of the process's own architecture;
        /// any other platform gets the macOS x64 build.
        /// </summary>
        internal static IntPtr StreamCreate(nuint bufferSize, int isInput)
        {
            // Windows is tested first, and bitness is checked only inside this branch, so the x86
            // build is chosen only for a 32-bit process on Windows.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return StreamCreateWin64(bufferSize, isInput);
                }
                return StreamCreateWin32(bufferSize, isInput);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux takes this branch whatever the process architecture.
                return StreamCreateLinux64(bufferSize, isInput);
            }
            // Any platform that is neither Windows nor Linux falls through to the macOS x64
            // library, with no further check.
            return StreamCreateOsx64(bufferSize, isInput);
        }


        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_create_file_stream", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateFileStreamLinux64([MarshalAs(UnmanagedType.LPStr)] string fileName, long bufferSize, int isInput);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_create_file_stream", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateFileStreamOsx64([MarshalAs(UnmanagedType.LPStr)] string fileName, long bufferSize, int isInput);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_create_file_stream", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateFileStreamWin64([MarshalAs(UnmanagedType.LPStr)] string fileName, long bufferSize, int isInput);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_create_file_stream", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr StreamCreateFileStreamWin32([MarshalAs(UnmanagedType.LPStr)] string fileName, nuint bufferSize, int isInput);
        /// <summary>
        /// Takes a managed bool and sends it across as 1 or 0, because the native parameter is an
        /// integer boolean. The file name is marshalled as an ANSI C string.
        /// </summary>
        internal static IntPtr StreamCreateFileStream(string fileName, long bufferSize, bool isInput)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return StreamCreateFileStreamWin64(fileName, bufferSize, isInput ? 1 : 0);
                }
                // The 32-bit Windows import declares the buffer size as a pointer-sized unsigned
                // value, so the long is cast here. The other three imports take it unchanged as a
                // 64-bit long.
                return StreamCreateFileStreamWin32(fileName, (nuint)bufferSize, isInput ? 1 : 0);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return StreamCreateFileStreamLinux64(fileName, bufferSize, isInput ? 1 : 0);
            }
            return StreamCreateFileStreamOsx64(fileName, bufferSize, isInput ? 1 : 0);
        }


        /// <summary>
        /// The factor makes the codec decode at reduced resolution, each step halving both
        /// dimensions. For example, factor 2 on a 1024 by 768 image gives 256 by 192. The int
        /// result is a native boolean: nonzero means the factor was accepted.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_set_decoded_resolution_factor", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern int SetDecodedResolutionFactorLinux64(IntPtr codec, uint factor);
        [DllImport(OsxX64Library, EntryPoint = "opj_set_decoded_resolution_factor", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern int SetDecodedResolutionFactorOsx64(IntPtr codec, uint factor);
        [DllImport(WindowsX64Library, EntryPoint = "opj_set_decoded_resolution_factor", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern int SetDecodedResolutionFactorWin64(IntPtr codec, uint factor);
        [DllImport(WindowsX86Library, EntryPoint = "opj_set_decoded_resolution_factor", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern int SetDecodedResolutionFactorWin32(IntPtr codec, uint factor);
        /// <summary>
        /// Call this on a codec that has already been set up, before Decode, so the reduced size
        /// applies to the decoded samples.
        /// </summary>
        internal static int SetDecodedResolutionFactor(IntPtr codec, uint factor)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return SetDecodedResolutionFactorWin64(codec, factor);
                }
                return SetDecodedResolutionFactorWin32(codec, factor);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return SetDecodedResolutionFactorLinux64(codec, factor);
            }
            return SetDecodedResolutionFactorOsx64(codec, factor);
        }


        /// <summary>
        /// Installs the managed read callback on a stream created with StreamCreate. The stream
        /// keeps only the raw function pointer, not the delegate.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_set_read_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetReadFunctionLinux64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)]StreamReadCallback callback);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_set_read_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetReadFunctionOsx64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)]StreamReadCallback callback);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_set_read_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetReadFunctionWin64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)]StreamReadCallback callback);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_set_read_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetReadFunctionWin32(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)]StreamReadCallback callback);
        /// <summary>
        /// The MarshalAs attribute on this managed wrapper does nothing. The marshalling of the
        /// callback comes from the same attribute on the four extern declarations.
        /// </summary>
        internal static void StreamSetReadFunction(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamReadCallback callback)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    StreamSetReadFunctionWin64(stream, callback);
                    return;
                }
                StreamSetReadFunctionWin32(stream, callback);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                StreamSetReadFunctionLinux64(stream, callback);
                return;
            }
            StreamSetReadFunctionOsx64(stream, callback);
        }


        /// <summary>
        /// Lets the native reader jump forward without reading. The callback's result tells the
        /// library how far the position actually moved.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_set_skip_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSkipFunctionLinux64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSkipCallback callback);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_set_skip_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSkipFunctionOsx64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSkipCallback callback);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_set_skip_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSkipFunctionWin64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSkipCallback callback);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_set_skip_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSkipFunctionWin32(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSkipCallback callback);
        /// <summary>
        /// Same dispatch as the other wrappers. The callback passed here must stay reachable as
        /// long as the stream exists.
        /// </summary>
        internal static void StreamSetSkipFunction(IntPtr stream, StreamSkipCallback callback)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    StreamSetSkipFunctionWin64(stream, callback);
                    return;
                }
                StreamSetSkipFunctionWin32(stream, callback);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                StreamSetSkipFunctionLinux64(stream, callback);
                return;
            }
            StreamSetSkipFunctionOsx64(stream, callback);
        }


        /// <summary>
        /// Installs the absolute-seek callback. The native reader uses it to reposition within the
        /// stream's user data.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_set_seek_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSeekFunctionLinux64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSeekCallback callback);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_set_seek_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSeekFunctionOsx64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSeekCallback callback);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_set_seek_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSeekFunctionWin64(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSeekCallback callback);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_set_seek_function", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetSeekFunctionWin32(IntPtr stream, [MarshalAs(UnmanagedType.FunctionPtr)] StreamSeekCallback callback);
        /// <summary>
        /// The callback's int result is treated as a boolean on the native side, so it should
        /// return nonzero only when the position really changed.
        /// </summary>
        internal static void StreamSetSeekFunction(IntPtr stream, StreamSeekCallback callback)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    StreamSetSeekFunctionWin64(stream, callback);
                    return;
                }
                StreamSetSeekFunctionWin32(stream, callback);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                StreamSetSeekFunctionLinux64(stream, callback);
                return;
            }
            StreamSetSeekFunctionOsx64(stream, callback);
        }


        /// <summary>
        /// Routes the codec's warning text to the managed callback, passing clientData back
        /// unchanged on each message.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_set_warning_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetWarningHandlerLinux64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(OsxX64Library, EntryPoint = "opj_set_warning_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetWarningHandlerOsx64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(WindowsX64Library, EntryPoint = "opj_set_warning_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetWarningHandlerWin64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(WindowsX86Library, EntryPoint = "opj_set_warning_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetWarningHandlerWin32(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        /// <summary>
        /// Handlers belong to a codec, so install them after CreateDecompress and before
        /// SetupDecoder and ReadHeader; messages from those calls then reach the callback.
        /// </summary>
        internal static void SetWarningHandler(IntPtr codec, MessageCallback callback, IntPtr clientData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    SetWarningHandlerWin64(codec, callback, clientData);
                    return;
                }
                SetWarningHandlerWin32(codec, callback, clientData);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                SetWarningHandlerLinux64(codec, callback, clientData);
                return;
            }
            SetWarningHandlerOsx64(codec, callback, clientData);
        }


        /// <summary>
        /// Routes error messages. When a native call returns zero, this handler is where the
        /// explanation, if any, arrives.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_set_error_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetErrorHandlerLinux64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(OsxX64Library, EntryPoint = "opj_set_error_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetErrorHandlerOsx64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(WindowsX64Library, EntryPoint = "opj_set_error_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetErrorHandlerWin64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(WindowsX86Library, EntryPoint = "opj_set_error_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetErrorHandlerWin32(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        /// <summary>
        /// Same lifetime rule as the warning handler: the delegate must outlive the codec.
        /// </summary>
        internal static void SetErrorHandler(IntPtr codec, MessageCallback callback, IntPtr clientData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    SetErrorHandlerWin64(codec, callback, clientData);
                    return;
                }
                SetErrorHandlerWin32(codec, callback, clientData);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                SetErrorHandlerLinux64(codec, callback, clientData);
                return;
            }
            SetErrorHandlerOsx64(codec, callback, clientData);
        }


        /// <summary>
        /// Routes informational messages. These can be frequent, so the callback should stay cheap.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_set_info_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetInfoHandlerLinux64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(OsxX64Library, EntryPoint = "opj_set_info_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetInfoHandlerOsx64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(WindowsX64Library, EntryPoint = "opj_set_info_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetInfoHandlerWin64(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        [DllImport(WindowsX86Library, EntryPoint = "opj_set_info_handler", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void SetInfoHandlerWin32(IntPtr codec, [MarshalAs(UnmanagedType.FunctionPtr)] MessageCallback callback, IntPtr clientData);
        /// <summary>
        /// Installed per codec like the warning and error handlers.
        /// </summary>
        internal static void SetInfoHandler(IntPtr codec, MessageCallback callback, IntPtr clientData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    SetInfoHandlerWin64(codec, callback, clientData);
                    return;
                }
                SetInfoHandlerWin32(codec, callback, clientData);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                SetInfoHandlerLinux64(codec, callback, clientData);
                return;
            }
            SetInfoHandlerOsx64(codec, callback, clientData);
        }


        /// <summary>
        /// Fills a caller-owned DecompressParameters with the library's defaults. The struct is
        /// written in place through the pointer.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_set_default_decoder_parameters", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void SetDefaultDecoderParametersLinux64(DecompressParameters* parameters);
        [DllImport(OsxX64Library, EntryPoint = "opj_set_default_decoder_parameters", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void SetDefaultDecoderParametersOsx64(DecompressParameters* parameters);
        [DllImport(WindowsX64Library, EntryPoint = "opj_set_default_decoder_parameters", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void SetDefaultDecoderParametersWin64(DecompressParameters* parameters);
        [DllImport(WindowsX86Library, EntryPoint = "opj_set_default_decoder_parameters", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void SetDefaultDecoderParametersWin32(DecompressParameters* parameters);
        /// <summary>
        /// Call this before setting individual fields and before SetupDecoder. Otherwise fields
        /// left untouched hold whatever was in the struct's memory, not defaults.
        /// </summary>
        internal static unsafe void SetDefaultDecoderParameters(DecompressParameters* parameters)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    SetDefaultDecoderParametersWin64(parameters);
                    return;
                }
                SetDefaultDecoderParametersWin32(parameters);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                SetDefaultDecoderParametersLinux64(parameters);
                return;
            }
            SetDefaultDecoderParametersOsx64(parameters);
        }


        /// <summary>
        /// Tells the native stream the total byte length of the user data, as an unsigned 64-bit
        /// value. The library can use it to bound skips and seeks.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_set_user_data_length", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataLengthLinux64(IntPtr stream, ulong length);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_set_user_data_length", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataLengthOsx64(IntPtr stream, ulong length);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_set_user_data_length", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataLengthWin64(IntPtr stream, ulong length);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_set_user_data_length", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataLengthWin32(IntPtr stream, ulong length);
        /// <summary>
        /// Same dispatch as the other wrappers. Set the length before ReadHeader so the reader
        /// knows how large the data is.
        /// </summary>
        internal static void StreamSetUserDataLength(IntPtr stream, ulong length)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    StreamSetUserDataLengthWin64(stream, length);
                    return;
                }
                StreamSetUserDataLengthWin32(stream, length);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                StreamSetUserDataLengthLinux64(stream, length);
                return;
            }
            StreamSetUserDataLengthOsx64(stream, length);
        }


        /// <summary>
        /// userData is an opaque pointer the native stream hands back as the last argument of every
        /// read, skip and seek callback. freeFunction is a native function pointer called with that
        /// user data when the stream is destroyed; IntPtr.Zero registers none.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_set_user_data", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataLinux64(IntPtr stream, IntPtr userData, IntPtr freeFunction);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_set_user_data", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataOsx64(IntPtr stream, IntPtr userData, IntPtr freeFunction);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_set_user_data", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataWin64(IntPtr stream, IntPtr userData, IntPtr freeFunction);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_set_user_data", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamSetUserDataWin32(IntPtr stream, IntPtr userData, IntPtr freeFunction);
        /// <summary>
        /// Any managed object reached through userData must stay alive and in place for as long as
        /// the stream can call back. A GCHandle is the usual way to get such a pointer.
        /// </summary>
        internal static void StreamSetUserData(IntPtr stream, IntPtr userData, IntPtr freeFunction)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    StreamSetUserDataWin64(stream, userData, freeFunction);
                    return;
                }
                StreamSetUserDataWin32(stream, userData, freeFunction);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                StreamSetUserDataLinux64(stream, userData, freeFunction);
                return;
            }
            StreamSetUserDataOsx64(stream, userData, freeFunction);
        }


        /// <summary>
        /// Returns an opaque codec handle, or IntPtr.Zero if the library cannot create one for that
        /// format. The handle must be released with DestroyCodec.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_create_decompress", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr CreateDecompressLinux64(CodecFormat format);
        [DllImport(OsxX64Library, EntryPoint = "opj_create_decompress", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr CreateDecompressOsx64(CodecFormat format);
        [DllImport(WindowsX64Library, EntryPoint = "opj_create_decompress", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr CreateDecompressWin64(CodecFormat format);
        [DllImport(WindowsX86Library, EntryPoint = "opj_create_decompress", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern IntPtr CreateDecompressWin32(CodecFormat format);
        /// <summary>
        /// The format must match the bytes in the stream: a JP2 file opened as J2k, or the reverse,
        /// fails in ReadHeader, not here.
        /// </summary>
        internal static IntPtr CreateDecompress(CodecFormat format)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return CreateDecompressWin64(format);
                }
                return CreateDecompressWin32(format);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return CreateDecompressLinux64(format);
            }
            return CreateDecompressOsx64(format);
        }


        /// <summary>
        /// Applies a filled DecompressParameters to the codec. The int result is a native boolean:
        /// zero means the parameters were rejected.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_setup_decoder", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetupDecoderLinux64(IntPtr codec, DecompressParameters* parameters);
        [DllImport(OsxX64Library, EntryPoint = "opj_setup_decoder", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetupDecoderOsx64(IntPtr codec, DecompressParameters* parameters);
        [DllImport(WindowsX64Library, EntryPoint = "opj_setup_decoder", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetupDecoderWin64(IntPtr codec, DecompressParameters* parameters);
        [DllImport(WindowsX86Library, EntryPoint = "opj_setup_decoder", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetupDecoderWin32(IntPtr codec, DecompressParameters* parameters);
        /// <summary>
        /// Order required by the library: CreateDecompress, handlers, SetDefaultDecoderParameters,
        /// then SetupDecoder, and only after that ReadHeader.
        /// </summary>
        internal static unsafe int SetupDecoder(IntPtr codec, DecompressParameters* parameters)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return SetupDecoderWin64(codec, parameters);
                }
                return SetupDecoderWin32(codec, parameters);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return SetupDecoderLinux64(codec, parameters);
            }
            return SetupDecoderOsx64(codec, parameters);
        }


        /// <summary>
        /// The third argument is a pointer to the caller's Image pointer. On success the native
        /// side allocates an Image and stores its address there.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_read_header", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int ReadHeaderLinux64(IntPtr stream, IntPtr codec, [In, Out] Image** image);
        [DllImport(OsxX64Library, EntryPoint = "opj_read_header", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int ReadHeaderOsx64(IntPtr stream, IntPtr codec, [In, Out] Image** image);
        [DllImport(WindowsX64Library, EntryPoint = "opj_read_header", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int ReadHeaderWin64(IntPtr stream, IntPtr codec, [In, Out] Image** image);
        [DllImport(WindowsX86Library, EntryPoint = "opj_read_header", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int ReadHeaderWin32(IntPtr stream, IntPtr codec, [In, Out] Image** image);
        /// <summary>
        /// The Image written here is owned by native code and must eventually be released with
        /// ImageDestroy, including when a later step fails. At this point it holds geometry and
        /// component metadata but no decoded samples.
        /// </summary>
        internal static unsafe int ReadHeader(IntPtr stream, IntPtr codec, [In, Out] Image** image)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return ReadHeaderWin64(stream, codec, image);
                }
                return ReadHeaderWin32(stream, codec, image);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return ReadHeaderLinux64(stream, codec, image);
            }
            return ReadHeaderOsx64(stream, codec, image);
        }

        /// <summary>
        /// Decodes into the Image returned by ReadHeader, filling each component's Data buffer. The
        /// int result is a native boolean.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_decode", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int DecodeLinux64(IntPtr codec, IntPtr stream, Image* image);
        [DllImport(OsxX64Library, EntryPoint = "opj_decode", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int DecodeOsx64(IntPtr codec, IntPtr stream, Image* image);
        [DllImport(WindowsX64Library, EntryPoint = "opj_decode", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int DecodeWin64(IntPtr codec, IntPtr stream, Image* image);
        [DllImport(WindowsX86Library, EntryPoint = "opj_decode", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int DecodeWin32(IntPtr codec, IntPtr stream, Image* image);
        /// <summary>
        /// Needs the same codec and stream that produced the header. Any decode area or resolution
        /// factor must already be set when this runs.
        /// </summary>
        internal static unsafe int Decode(IntPtr codec, IntPtr stream, Image* image)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return DecodeWin64(codec, stream, image);
                }
                return DecodeWin32(codec, stream, image);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return DecodeLinux64(codec, stream, image);
            }
            return DecodeOsx64(codec, stream, image);
        }

        /// <summary>
        /// Frees the Image together with its component array and sample buffers.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_image_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void ImageDestroyLinux64(Image* image);
        [DllImport(OsxX64Library, EntryPoint = "opj_image_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void ImageDestroyOsx64(Image* image);
        [DllImport(WindowsX64Library, EntryPoint = "opj_image_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void ImageDestroyWin64(Image* image);
        [DllImport(WindowsX86Library, EntryPoint = "opj_image_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void ImageDestroyWin32(Image* image);
        /// <summary>
        /// After this returns, every pointer taken from the Image, its Components or any
        /// component's Data is dangling.
        /// </summary>
        internal static unsafe void ImageDestroy(Image* image)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    ImageDestroyWin64(image);
                    return;
                }
                ImageDestroyWin32(image);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                ImageDestroyLinux64(image);
                return;
            }
            ImageDestroyOsx64(image);
        }


        /// <summary>
        /// Releases the codec handle from CreateDecompress. The handler delegates may become
        /// unreachable only after this call.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_destroy_codec", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void DestroyCodecLinux64(IntPtr codec);
        [DllImport(OsxX64Library, EntryPoint = "opj_destroy_codec", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void DestroyCodecOsx64(IntPtr codec);
        [DllImport(WindowsX64Library, EntryPoint = "opj_destroy_codec", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void DestroyCodecWin64(IntPtr codec);
        [DllImport(WindowsX86Library, EntryPoint = "opj_destroy_codec", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void DestroyCodecWin32(IntPtr codec);
        /// <summary>
        /// Destroying the codec does not release the stream or the image; each has its own destroy
        /// call.
        /// </summary>
        internal static void DestroyCodec(IntPtr codec)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    DestroyCodecWin64(codec);
                    return;
                }
                DestroyCodecWin32(codec);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                DestroyCodecLinux64(codec);
                return;
            }
            DestroyCodecOsx64(codec);
        }


        /// <summary>
        /// Releases the stream handle. If StreamSetUserData registered a free function, it runs
        /// during this call.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_stream_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamDestroyLinux64(IntPtr stream);
        [DllImport(OsxX64Library, EntryPoint = "opj_stream_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamDestroyOsx64(IntPtr stream);
        [DllImport(WindowsX64Library, EntryPoint = "opj_stream_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamDestroyWin64(IntPtr stream);
        [DllImport(WindowsX86Library, EntryPoint = "opj_stream_destroy", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static extern void StreamDestroyWin32(IntPtr stream);
        /// <summary>
        /// Callback delegates and any pinned user data must remain valid until this call returns.
        /// </summary>
        internal static void StreamDestroy(IntPtr stream)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    StreamDestroyWin64(stream);
                    return;
                }
                StreamDestroyWin32(stream);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                StreamDestroyLinux64(stream);
                return;
            }
            StreamDestroyOsx64(stream);
        }


        /// <summary>
        /// Returns a pointer to a native-allocated description of the codestream's tiling and
        /// coding parameters. The library owns the memory until it is passed to
        /// DestroyCodestreamInfo.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_get_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern CodestreamInfo* GetCodestreamInfoLinux64(IntPtr codec);
        [DllImport(OsxX64Library, EntryPoint = "opj_get_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern CodestreamInfo* GetCodestreamInfoOsx64(IntPtr codec);
        [DllImport(WindowsX64Library, EntryPoint = "opj_get_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern CodestreamInfo* GetCodestreamInfoWin64(IntPtr codec);
        [DllImport(WindowsX86Library, EntryPoint = "opj_get_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern CodestreamInfo* GetCodestreamInfoWin32(IntPtr codec);
        /// <summary>
        /// Call this after ReadHeader, once the codec has parsed the main header.
        /// </summary>
        internal static unsafe CodestreamInfo* GetCodestreamInfo(IntPtr codec)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return GetCodestreamInfoWin64(codec);
                }
                return GetCodestreamInfoWin32(codec);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetCodestreamInfoLinux64(codec);
            }
            return GetCodestreamInfoOsx64(codec);
        }
        /// <summary>
        /// Declared with a ref pointer because the native function takes the address of the
        /// caller's pointer, not the pointer itself.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_destroy_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void DestroyCodestreamInfoLinux64([In, Out] ref CodestreamInfo* info);
        [DllImport(OsxX64Library, EntryPoint = "opj_destroy_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void DestroyCodestreamInfoOsx64([In, Out] ref CodestreamInfo* info);
        [DllImport(WindowsX64Library, EntryPoint = "opj_destroy_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void DestroyCodestreamInfoWin64([In, Out] ref CodestreamInfo* info);
        [DllImport(WindowsX86Library, EntryPoint = "opj_destroy_cstr_info", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern void DestroyCodestreamInfoWin32([In, Out] ref CodestreamInfo* info);
        /// <summary>
        /// The caller's variable is passed through by reference, so whatever the native side writes
        /// to it is visible to the caller after the call.
        /// </summary>
        internal static unsafe void DestroyCodestreamInfo([In, Out] ref CodestreamInfo* info)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    DestroyCodestreamInfoWin64(ref info);
                    return;
                }
                DestroyCodestreamInfoWin32(ref info);
                return;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                DestroyCodestreamInfoLinux64(ref info);
                return;
            }
            DestroyCodestreamInfoOsx64(ref info);
        }


        /// <summary>
        /// Limits decoding to a rectangle in image reference-grid coordinates. The int result is a
        /// native boolean.
        /// </summary>
        [DllImport(LinuxX64Library, EntryPoint = "opj_set_decode_area", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetDecodeAreaLinux64(IntPtr codec, Image* image, int startX, int startY, int endX, int endY);
        [DllImport(OsxX64Library, EntryPoint = "opj_set_decode_area", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetDecodeAreaOsx64(IntPtr codec, Image* image, int startX, int startY, int endX, int endY);
        [DllImport(WindowsX64Library, EntryPoint = "opj_set_decode_area", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetDecodeAreaWin64(IntPtr codec, Image* image, int startX, int startY, int endX, int endY);
        [DllImport(WindowsX86Library, EntryPoint = "opj_set_decode_area", CallingConvention = NativeCallingConvention, CharSet = CharSet.Ansi)]
        internal static unsafe extern int SetDecodeAreaWin32(IntPtr codec, Image* image, int startX, int startY, int endX, int endY);
        /// <summary>
        /// Call this after ReadHeader and before Decode, passing the Image from ReadHeader. The
        /// rectangle is given as start and end corners, not width and height: 0, 0, 512, 512
        /// selects the top-left 512 by 512 block.
        /// </summary>
        internal static unsafe int
            SetDecodeArea(IntPtr codec, Image* image, int startX, int startY, int endX, int endY)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitProcess)
                {
                    return SetDecodeAreaWin64(codec, image, startX, startY, endX, endY);
                }
                return SetDecodeAreaWin32(codec, image, startX, startY, endX, endY);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return SetDecodeAreaLinux64(codec, image, startX, startY, endX, endY);
            }
            return SetDecodeAreaOsx64(codec, image, startX, startY, endX, endY);
        }
        /// <summary>
        /// Mirrors one tile's coding parameters. Fields use the struct's default sequential layout,
        /// so their order and types must match the native struct, or every field after a mismatch
        /// is read from the wrong offset.
        /// </summary>
        internal struct TileInfo
        {
            public int TileNumber;
            public uint CodingStyle;
            public int ProgressionOrder;
            public uint LayerCount;
            public uint MultiComponentTransform;
            /// <summary>
            /// Points into native memory holding one TileComponentInfo per image component, so its
            /// entry count is CodestreamInfo.ComponentCount.
            /// </summary>
            public unsafe TileComponentInfo* ComponentInfo;
        }
        /// <summary>
        /// Marked unsafe because it holds fixed-size inline arrays, which keep the struct blittable
        /// with the native layout.
        /// </summary>
        internal unsafe struct TileComponentInfo
        {
            public uint ComponentNumber;
            public uint CodingStyle;
            public uint ResolutionCount;
            public uint CodeBlockWidth;
            public uint CodeBlockHeight;
            public uint CodeBlockStyle;
            public uint TransformId;
            public uint QuantizationStyle;
            /// <summary>
            /// Inline arrays stored within the struct. Their lengths must equal the native array
            /// lengths exactly, because they set the offset of every field that follows.
            /// </summary>
            public fixed uint StepSizeMantissas[97];
            public fixed uint StepSizeExponents[97];
            public uint GuardBits;
            public int RoiShift;
            /// <summary>
            /// Same rule as the step-size arrays: a length that differs from the native one shifts
            /// GuardBits' successors and every later field.
            /// </summary>
            public fixed uint PrecinctWidths[33];
            public fixed uint PrecinctHeights[33];
        }

        /// <summary>
        /// Describes one component (channel) of a decoded image. Field order and widths follow the
        /// native component struct.
        /// </summary>
        internal struct ImageComponent
        {
            /// <summary>
            /// Dx and Dy are the component's subsampling steps on the reference grid. Width and
            /// Height are its own sample dimensions, which can be smaller than the image's.
            /// </summary>
            public uint Dx;
            public uint Dy;
            public uint Width;
            public uint Height;
            public uint X0;
            public uint Y0;
            /// <summary>
            /// Precision is the bit depth of each sample. Signed is nonzero for signed samples, so
            /// the value range is centred on zero instead of starting at zero.
            /// </summary>
            public uint Precision;
            public uint BitsPerPixel;
            public uint Signed;
            public uint ResolutionsDecoded;
            public uint Factor;
            /// <summary>
            /// Points to Width times Height samples in row-major order, each widened to int
            /// whatever the precision. The memory belongs to the Image and is freed by
            /// ImageDestroy.
            /// </summary>
            public unsafe int* Data;
            /// <summary>
            /// Nonzero when this component is an alpha channel, not a colour channel.
            /// </summary>
            public ushort Alpha;
        }

        /// <summary>
        /// Layout of the structure returned by GetCodestreamInfo; must match native field order.
        /// </summary>
        internal struct CodestreamInfo
        {
            /// <summary>
            /// Tile grid geometry: the origin of the first tile, the size of each tile, and how
            /// many tiles there are across and down.
            /// </summary>
            public uint TileOriginX;
            public uint TileOriginY;
            public uint TileWidth;
            public uint TileHeight;
            public uint TilesAcross;
            public uint TilesDown;
            public uint ComponentCount;
            /// <summary>
            /// Embedded by value, not by pointer, so TileInfo's exact size determines where
            /// TileInfos sits in this struct.
            /// </summary>
            public TileInfo DefaultTile;
            /// <summary>
            /// Kept as a raw pointer; reading tile entries from it requires casting to TileInfo*
            /// and stepping by the struct's size.
            /// </summary>
            public IntPtr TileInfos;
        }
        /// <summary>
        /// Native image header returned through ReadHeader. It is only ever accessed by pointer, so
        /// its field order must match native memory exactly.
        /// </summary>
        internal struct Image
        {
            /// <summary>
            /// Image bounds on the reference grid, with X1 and Y1 exclusive: X0 = 0 and X1 = 1024
            /// gives a width of 1024.
            /// </summary>
            public uint X0;
            public uint Y0;
            public uint X1;
            public uint Y1;
            public uint ComponentCount;
            /// <summary>
            /// An int-sized enum, so it occupies exactly the native field's four bytes.
            /// </summary>
            public ColorSpace ColorSpace;
            /// <summary>
            /// Array of ComponentCount entries, allocated by the library alongside the image.
            /// </summary>
            public unsafe ImageComponent* Components;
            /// <summary>
            /// Embedded ICC colour profile bytes and their length, as the decoder found them in the
            /// file.
            /// </summary>
            public IntPtr IccProfileBuffer;
            public uint IccProfileLength;
        }
        /// <summary>
        /// Laid out to match the native decoder parameter struct. The large inline path buffers
        /// make it a few kilobytes, so it is usually allocated on the stack and filled by
        /// SetDefaultDecoderParameters before use.
        /// </summary>
        internal unsafe struct DecompressParameters
        {
            /// <summary>
            /// ReduceFactor works like SetDecodedResolutionFactor: each step halves the decoded
            /// size. LayerCount limits how many quality layers are decoded.
            /// </summary>
            public uint ReduceFactor;
            public uint LayerCount;
            /// <summary>
            /// Fixed-length byte buffers stored within the struct. Their lengths are part of the
            /// native layout, so changing them shifts every later field.
            /// </summary>
            public fixed byte InputFile[4096];
            public fixed byte OutputFile[4096];
            public int DecodeFormat;
            public int OutputFormat;
            /// <summary>
            /// The area fields run X0, X1, Y0, Y1. This differs from SetDecodeArea's argument order
            /// (startX, startY, endX, endY), so copy between them by name, not by position.
            /// </summary>
            public uint AreaX0;
            public uint AreaX1;
            public uint AreaY0;
            public uint AreaY1;
            public int Verbose;
            /// <summary>
            /// TileIndex and TilesToDecode together select a single tile instead of the whole image
            /// when tile-based decoding is requested.
            /// </summary>
            public uint TileIndex;
            public uint TilesToDecode;
            public int ErrorCorrection;
            public int ExpectedComponents;
            public int MaxTiles;
            /// <summary>
            /// Last field of the native struct; bit flags that alter decoder behaviour, which
            /// SetDefaultDecoderParameters initialises.
            /// </summary>
            public uint Flags;
        }
    }
}

/*
 * Declares the zlib1.dll entry points and loads that library before any of them runs. The static
 * constructors of ZLibUtil and ZLibBasic call NativeLibraryManager.LoadZLib. LoadZLib writes the
 * DLL embedded as a manifest resource into a new temporary directory, loads it with LoadLibrary,
 * and registers cleanup for domain unload and process exit. A lock and a flag make the load happen
 * once. Cleanup frees the module, then deletes the extracted file, its directory and the temporary
 * file whose name seeded the directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalriLio.Compression.ZLib
{
	/// <summary>
	/// Utility class implementing calls to the zlib compression library.
	/// </summary>
	public class ZLibUtil
	{
		/// <summary>
		/// A static constructor runs before the first call to any extern method below. An exception
		/// thrown here surfaces as a TypeInitializationException and leaves the type unusable.
		/// </summary>
		static ZLibUtil()
		{
			NativeLibraryManager.LoadZLib();
		}

		#region ZLib Library import declarations
		[DllImport("zlib1.dll")]
		public static extern int compress( byte[] dest, ref CULong destLen, byte[] source, CULong sourceLen);

		/// <summary>
		/// destLen goes in as the capacity of dest and comes back as the number of bytes written;
		/// level is the integer value of CompressionLevel.
		/// </summary>
		[DllImport("zlib1.dll")]
		public static extern int compress2( byte[] dest, ref CULong destLen, byte[] source, CULong sourceLen, int level);

		[DllImport("zlib1.dll")]
		public static extern int uncompress( byte[] dest, ref CULong destLen, byte[] source, CULong sourceLen);
		#endregion
	}

	/// <summary>
	/// Constant values used by the ZLib wrappers.
	/// </summary>
	public class Constants
	{
		/// <summary>
		/// Matches zlib's Z_NULL, which is zero; the private constructor keeps the class from being
		/// instantiated.
		/// </summary>
		public const int ZNull = 0;

		private Constants()
		{
		}
	}

	/// <summary>
	/// Basic stream-level calls to the zlib compression library.
	/// </summary>
	public class ZLibBasic
	{
		/// <summary>
		/// Gives the same load guarantee as ZLibUtil; LoadZLib returns at once if the other type
		/// has already loaded the library.
		/// </summary>
		static ZLibBasic()
		{
			NativeLibraryManager.LoadZLib();
		}

		/// <summary>
		/// These underscore entry points take the version string and the size of z_stream, so the
		/// library can check the caller's structure layout.
		/// </summary>
		[DllImport("zlib1.dll")]
		public static extern short deflateInit_(ref z_stream strm, short level, [MarshalAs(UnmanagedType.LPStr)] string version, int stream_size);

		[DllImport("zlib1.dll")]
		public static extern short deflate(ref z_stream stream, short flush);

		[DllImport("zlib1.dll")]
		public static extern short deflateEnd(ref z_stream stream);

		[DllImport("zlib1.dll")]
		public static extern short inflateInit_(ref z_stream strm, [MarshalAs(UnmanagedType.LPStr)] string version, int stream_size);

		[DllImport("zlib1.dll")]
		public static extern short inflate(ref z_stream stream, short flush);

		[DllImport("zlib1.dll")]
		public static extern short inflateEnd(ref z_stream stream);
	}

    #region Exceptions

    [ Serializable ]
    public class ZLibException : ApplicationException
    {
        public ZLibException() {}
        public ZLibException( string message ) : base( message ) {}
        public ZLibException( string message, Exception cause ) : base( message, cause ) {}
    }

    /// <summary>
    /// Exception thrown when the ZLib deflation (compression) library reports a problem.
    /// </summary>
    public class CompressorException : Exception
    {
        public CompressorException() {}
        public CompressorException( string message ) : base( message ) {}
        public CompressorException( string message, Exception cause ) : base( message, cause ) {}
    }

    #endregion

    #region Messy extraction of unmanaged libraries from resource streams

    /// <summary>
    /// Class to wrap calls to the LoadLibrary / FreeLibrary functions in kernel32.dll
    /// </summary>
    internal sealed class NativeLibraryManager
    {
        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string filename);

        [DllImport("kernel32.dll", CharSet=CharSet.Auto)]
        private static extern bool FreeLibrary(IntPtr hModule);

        private static readonly ResourceManager _rm = new ResourceManager(typeof(NativeLibraryManager));

        /// <summary>
        /// These stay null until LoadZLib assigns them, and _cleanup skips whichever are still
        /// null.
        /// </summary>
        private static string _tempFileName;
        private static string _tempDir;
        private static string _tempDirFile;

        /// <summary>
        /// Kept so the event-handler overload of _cleanup can unsubscribe exactly the delegate that
        /// was added.
        /// </summary>
        private static EventHandler _handler;
        private static bool _initialized = false;
        private static IntPtr _hModule;

        /// <summary>
        /// Remove any resources we actually allocated.
        /// </summary>
        private static void _cleanup()
        {
            // The module is freed first because Windows will not delete a DLL file while it is
            // loaded. The file in turn must go before Directory.Delete, which removes only an
            // empty directory. Each step swallows its own errors so the later steps still run.
            if (_hModule != IntPtr.Zero)
            {
                try
                {
                    FreeLibrary(_hModule);
                    _hModule = IntPtr.Zero;
                }
                catch
                {
                }
            }
            if (_tempDirFile != null)
            {
                try
                {
                    if (File.Exists(_tempDirFile))
                    {
                        File.Delete(_tempDirFile);
                    }
                }
                catch {}
            }
            if (_tempDir != null)
            {
                try
                {
                    if (Directory.Exists(_tempDir))
                    {
                        Directory.Delete(_tempDir);
                    }
                }
                catch {}
            }
            if (_tempFileName != null)
            {
                try
                {
                    if (File.Exists(_tempFileName))
                    {
                        File.Delete(_tempFileName);
                    }
                }
                catch {}
            }
        }

        /// <summary>
        /// Locks on the type object so concurrent static constructors cannot both extract the
        /// library. The check of _initialized inside the lock makes later calls return at once. On
        /// failure it cleans up and throws ZLibException without setting _initialized.
        /// </summary>
        internal static void LoadZLib()
        {
            Monitor.Enter(typeof(NativeLibraryManager));
            try
            {
                if (_initialized) return;

                _tempFileName = Path.GetTempFileName();
                // Appending the tick count to the temporary file's name gives a directory path
                // that the temporary file itself does not occupy. Inside it, the DLL keeps the
                // file name zlib1.dll used by the DllImport declarations.
                _tempDir = _tempFileName + Environment.TickCount;
                _tempDirFile = Path.Combine(_tempDir, "zlib1.dll");
                try
                {
                    Directory.CreateDirectory(_tempDir);
                }
                catch (System.Security.SecurityException ex)
                {
                    _cleanup();
                    throw new ZLibException(String.Format(_rm.GetString("ERR_ACCESSDENIEDEXTRACT"), _tempDirFile, ex.Message), ex);
                }
                catch (IOException ex)
                {
                    _cleanup();
                    throw new ZLibException(String.Format(_rm.GetString("ERR_EXTRACTIOERROR"), _tempDirFile, ex.Message), ex);
                }

                // extract the right dll from the manifest of this assembly
                Stream dllStream = null;
                FileStream zlibDll = null;

                int b;
                try
                {
                    dllStream = Assembly.GetAssembly(typeof(NativeLibraryManager))
                        .GetManifestResourceStream("ZalriLio.Compression.ZLib.zlib1.dll");
                    zlibDll = new FileStream(_tempDirFile, FileMode.Create);

                    while ((b = dllStream.ReadByte()) != -1)
                    {
                        zlibDll.WriteByte((byte) b);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    _cleanup();
                    throw new ZLibException(String.Format(_rm.GetString("ERR_ACCESSDENIEDEXTRACT"), _tempDirFile, ex.Message), ex);
                }
                catch (System.Security.SecurityException ex)
                {
                    _cleanup();
                    throw new ZLibException(String.Format(_rm.GetString("ERR_ACCESSDENIEDEXTRACT"), _tempDirFile, ex.Message), ex);
                }
                catch (IOException ex)
                {
                    _cleanup();
                    throw new ZLibException(String.Format(_rm.GetString("ERR_EXTRACTIOERROR"), _tempDirFile, ex.Message), ex);
                }
                finally
                {
                    // Both streams are closed whether or not the copy failed, so the extracted
                    // file is complete on disk before LoadLibrary opens it.
                    if (zlibDll != null)
                    {
                        try
                        {
                            zlibDll.Close();
                        }
                        catch (IOException){}
                    }
                    if (dllStream != null)
                    {
                        try
                        {
                            dllStream.Close();
                        }
                        catch (IOException){}
                    }
                }

                // load the unmanaged library and store a reference to it.
                _hModule = LoadLibrary(_tempDirFile);
                // A zero handle means LoadLibrary failed, and the extracted files are removed
                // before the error is reported.
                if (_hModule == IntPtr.Zero)
                {
                    _cleanup();
                    throw new ZLibException(String.Format(_rm.GetString("ERR_LOADFAILED"), _tempDirFile));
                }

                // Binds to the two-argument _cleanup overload. The same delegate goes on both
                // events, so whichever fires first removes it from both.
                _handler = new System.EventHandler(_cleanup);
                // unload the library and remove any temporary files
                AppDomain.CurrentDomain.DomainUnload += _handler;
                AppDomain.CurrentDomain.ProcessExit += _handler;
                _initialized = true;
            }
            finally
            {
                Monitor.Exit(typeof(NativeLibraryManager));
            }
        }

        /// <summary>
        /// Called when the app domain/process using the unmanaged library is shutting down.
        /// </summary>
        /// <param name="sender">The object which raised this event, passed to all app domain handlers. Not used.</param>
        /// <param name="e">The event arguments to this event, passed as an aargument to all app domain handlers. Not used.</param>
        // ReSharper disable UnusedParameter.Local
        internal static void _cleanup(object sender, EventArgs e)
        // ReSharper restore UnusedParameter.Local
        {
            // make sure we don't double unload this
            AppDomain.CurrentDomain.ProcessExit -= _handler;
            AppDomain.CurrentDomain.DomainUnload -= _handler;

            _cleanup();
        }
    }
    #endregion
}

namespace ZalriLio.Util
{
	public class FileUtils
	{
		private FileUtils()
		{
		}
		
		/// <summary>
		/// Reads a whole file with a single Read call and rejects files over Int32.MaxValue bytes
		/// with an IOException. If Read returns fewer bytes than the file length, the array is
		/// trimmed to what was read. An empty file gives an empty array.
		/// </summary>
		public static byte[] ReadFile(string fileName)
		{
			using (FileStream fs = File.OpenRead(fileName))
			{
			long fileLength = fs.Length;

			if (fileLength > Int32.MaxValue)
			{
				throw new IOException();
			}

			byte[] bytes = new byte[(int)fileLength];

			int bytesRead = fs.Read(bytes, 0, (int)fileLength);

			if (bytesRead < fileLength)
			{
				byte[] newBytes = new byte[bytesRead];

				Array.Copy(bytes, 0, newBytes, 0, bytesRead);

				bytes = newBytes;
			}

			return bytes;
			}
		}
	}
}

using System.Runtime.InteropServices;

namespace MediaInfoLib
{
    /// <summary>
    /// Members take implicit values from 0 in declared order, so reordering changes what each
    /// stored number means.
    /// </summary>
    public enum StreamKind
    {
        General,
        Video,
        Audio,
        Text,
        Chapters,
        Image
    }

    public enum InfoKind
    {
        Name,
        Text,
        Measure,
        Options,
        NameText,
        MeasureText,
        Info,
        HowTo
    }

    public enum InfoOptions
    {
        ShowInInform,
        Support,
        ShowInSupported,
        TypeOfValue
    }

    public enum InfoFileOptions
    {
        /// <summary>
        /// Explicit power-of-two values allow these options to be combined as flags.
        /// </summary>
        FileOption_Nothing = 0x00,
        FileOption_NoRecursive = 0x01,
        FileOption_CloseAll = 0x02,
        FileOption_Max = 0x04
    }
}

namespace MediaInfoLib
{
    /// <summary>
    /// Binds the native MediaInfo library through its "A" entry points, which take and return
    /// UTF-8 once CharSet is set; the plain ones take wchar_t, which is 4 bytes on Linux.
    /// App.config maps MediaInfo.dll to libmediainfo.so.0 under Mono.
    /// </summary>
    public sealed class MediaInfo : IDisposable
    {
        private const string Lib = "MediaInfo.dll";

        [DllImport(Lib)] private static extern IntPtr MediaInfoA_New();
        [DllImport(Lib)] private static extern void MediaInfoA_Delete(IntPtr handle);
        [DllImport(Lib)] private static extern UIntPtr MediaInfoA_Open(IntPtr handle, byte[] fileName);
        [DllImport(Lib)] private static extern void MediaInfoA_Close(IntPtr handle);
        [DllImport(Lib)] private static extern IntPtr MediaInfoA_Get(IntPtr handle, IntPtr streamKind, IntPtr streamNumber,
            byte[] parameter, IntPtr kindOfInfo, IntPtr kindOfSearch);
        [DllImport(Lib)] private static extern IntPtr MediaInfoA_Option(IntPtr handle, byte[] option, byte[] value);

        private IntPtr _handle;

        /// <summary>
        /// Why the native library could not be loaded; null once it has loaded.
        /// </summary>
        public static string? LoadError { get; private set; }

        public bool IsLoaded => _handle != IntPtr.Zero;

        public MediaInfo()
        {
            try
            {
                _handle = MediaInfoA_New();
                // Without this the library reads and writes strings in the process locale.
                MediaInfoA_Option(_handle, Utf8("CharSet"), Utf8("UTF-8"));
                LoadError = null;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                _handle = IntPtr.Zero;
                LoadError = ex.Message;
            }
        }

        /// <summary>
        /// Returns non-zero when the file was opened and parsed.
        /// </summary>
        public int Open(string fileName) => (int)MediaInfoA_Open(_handle, Utf8(fileName)).ToUInt32();

        public void Close() => MediaInfoA_Close(_handle);

        /// <summary>
        /// Returns the text value of a parameter, looked up by name; "" when it is absent.
        /// </summary>
        public string Get(StreamKind streamKind, int streamNumber, string parameter)
        {
            var ptr = MediaInfoA_Get(_handle, (IntPtr)streamKind, (IntPtr)streamNumber, Utf8(parameter),
                (IntPtr)InfoKind.Text, (IntPtr)InfoKind.Name);
            if (ptr == IntPtr.Zero) return "";
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            var bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public void Dispose()
        {
            if (!IsLoaded) return;
            MediaInfoA_Delete(_handle);
            _handle = IntPtr.Zero;
        }

        private static byte[] Utf8(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
    }
}

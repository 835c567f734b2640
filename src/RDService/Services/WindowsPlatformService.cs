/*
 * Windows implementation of the platform services. It provides the OS name and version, a machine
 * id from the serial number of the current directory's volume, the assembly GUID, the app, data
 * and temp folders, setting the system clock, and a named mutex any account can open. Volume
 * lookup and clock setting go through Kernel32 P/Invoke, and their failures are rethrown as
 * Win32Exception carrying the last Win32 error code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace QuasaVo.RDService.Services
{
    internal class WindowsPlatformService : IPlatformService
    {
        #region P/Invoke GetVolumeInformation stuff

        /// <summary>
        /// Bit flags GetVolumeInformation writes out. GetId receives them but does not use them.
        /// </summary>
        [Flags]
        private enum FileSystemFeature : uint
        {
            CasePreservedNames = 0x00000002,
            CaseSensitiveSearch = 0x00000001,
            DaxVolume = 0x20000000,
            FileCompression = 0x00000010,
            NamedStreams = 0x00040000,
            PersistentACLS = 0x00000008,
            ReadOnlyVolume = 0x00080000,
            SequentialWriteOnce = 0x00100000,
            SupportsEncryption = 0x00020000,
            SupportsExtendedAttributes = 0x00800000,
            SupportsHardLinks = 0x00400000,
            SupportsObjectIDs = 0x00010000,
            SupportsOpenByFileId = 0x01000000,
            SupportsReparsePoints = 0x00000080,
            SupportsSparseFiles = 0x00000040,
            SupportsTransactions = 0x00200000,
            SupportsUsnJournal = 0x02000000,
            UnicodeOnDisk = 0x00000004,
            VolumeIsCompressed = 0x00008000,
            VolumeQuotas = 0x00000020,
        }

        /// <summary>
        /// CharSet.Auto binds the Unicode entry point on NT-based Windows. SetLastError lets GetId
        /// read the error code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out FileSystemFeature fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int nFileSystemNameSize);

        #endregion

        #region P/Invoke SetSystemTime stuff

        /// <summary>
        /// Laid out like the Win32 SYSTEMTIME: eight 16-bit fields in this order, packed to 2
        /// bytes, 16 bytes in total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Milliseconds;

            /// <summary>
            /// The lower and upper bounds of the Win32 SYSTEMTIME range. The DateTime conversion
            /// maps them to DateTime.MinValue and DateTime.MaxValue.
            /// </summary>
            public static readonly SystemTime MinValue = new SystemTime(1601, 1, 1, 0, 0, 0, 0);
            public static readonly SystemTime MaxValue = new SystemTime(30827, 12, 31, 23, 59, 59, 999);

            /// <summary>
            /// Converts to UTC first, because SetSystemTime expects UTC. ToUniversalTime treats a
            /// DateTime of unspecified kind as local. DayOfWeek is stored as an integer from Sunday
            /// = 0.
            /// </summary>
            public SystemTime(DateTime dt)
            {
                dt = dt.ToUniversalTime();
                Year = Convert.ToUInt16(dt.Year);
                Month = Convert.ToUInt16(dt.Month);
                DayOfWeek = Convert.ToUInt16(dt.DayOfWeek);
                Day = Convert.ToUInt16(dt.Day);
                Hour = Convert.ToUInt16(dt.Hour);
                Minute = Convert.ToUInt16(dt.Minute);
                Second = Convert.ToUInt16(dt.Second);
                Milliseconds = Convert.ToUInt16(dt.Millisecond);
            }

            /// <summary>
            /// Leaves DayOfWeek at 0. Equality ignores that field, so this form still compares
            /// equal to one built from a DateTime.
            /// </summary>
            public SystemTime(ushort year, ushort month, ushort day, ushort hour = 0, ushort minute = 0, ushort second = 0, ushort millisecond = 0)
            {
                Year = year;
                Month = month;
                Day = day;
                Hour = hour;
                Minute = minute;
                Second = second;
                Milliseconds = millisecond;
                DayOfWeek = 0;
            }

            /// <summary>
            /// Year 0, as in a default struct, and MinValue both give DateTime.MinValue; MaxValue
            /// gives DateTime.MaxValue. Any other value builds a Local-kind DateTime from the
            /// fields.
            /// </summary>
            public static implicit operator DateTime(SystemTime st)
            {
                if ((st.Year == 0) || (st == MinValue))
                {
                    return DateTime.MinValue;
                }
                if (st == MaxValue)
                {
                    return DateTime.MaxValue;
                }
                return new DateTime(st.Year, st.Month, st.Day, st.Hour, st.Minute, st.Second, st.Milliseconds, DateTimeKind.Local);
            }

            #region Operators

            /// <summary>
            /// Compares every field except DayOfWeek.
            /// </summary>
            public static bool operator ==(SystemTime s1, SystemTime s2)
            {
                return
                    s1.Year == s2.Year &&
                    s1.Month == s2.Month &&
                    s1.Day == s2.Day &&
                    s1.Hour == s2.Hour &&
                    s1.Minute == s2.Minute &&
                    s1.Second == s2.Second &&
                    s1.Milliseconds == s2.Milliseconds;
            }

            public static bool operator !=(SystemTime s1, SystemTime s2)
            {
                return !(s1 == s2);
            }

            public override bool Equals(object obj)
            {
                if (obj is SystemTime)
                {
                    return (SystemTime) obj == this;
                }
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            #endregion
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetSystemTime(ref SystemTime st);

        #endregion

        #region IPlatformService implementation

        /// <summary>
        /// Decides by Environment.OSVersion.Platform. Every Windows family value, Xbox included,
        /// gives Windows; any value not listed throws NotSupportedException.
        /// </summary>
        public string GetName()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                case PlatformID.Xbox:
                    return "Windows";
                case PlatformID.Unix:
                    return "Linux";
                case PlatformID.MacOSX:
                    return "MacOSX";
            }
            throw new NotSupportedException("Not supported platform");
        }

        public Version GetVersion()
        {
            return Environment.OSVersion.Version;
        }

        /// <summary>
        /// A null root path asks for the volume of the current directory. The unsigned serial is
        /// formatted in decimal, so 0x1A2B3C4D becomes "439041101".
        /// </summary>
        public string GetId()
        {
            uint volumeSerialNumber;
            uint maximumComponentLength;
            FileSystemFeature fileSystemFeatures;

            if (!GetVolumeInformation(null, null, 0, out volumeSerialNumber, out maximumComponentLength, out fileSystemFeatures, null, 0))
            {
                throw new global::System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return volumeSerialNumber.ToString();
        }

        public string GetAppId()
        {
            // Indexing [0] throws IndexOutOfRangeException when the assembly has no GuidAttribute.
            var attribute = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0];

            return attribute.Value;
        }

        public string GetAppFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public string GetDataFolder()
        {
            // Builds the per-user roaming application data folder followed by QuasaVo\Uidai; the
            // folder is not created here.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuasaVo", "Uidai");
        }

        public string GetTempFolder()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// Throws Win32Exception when SetSystemTime fails, for example when the process lacks the
        /// privilege to change the system clock.
        /// </summary>
        public void SetTime(DateTime dateTime)
        {
            var time = new SystemTime(dateTime);

            if (!SetSystemTime(ref time))
            {
                throw new global::System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Opens or creates the named mutex with full-control access for the World SID, so
        /// processes under other accounts can open it. It then waits up to 5 s to own it. It
        /// returns the owned mutex, and an abandoned mutex counts as owned. A timeout throws
        /// TimeoutException; any other wait error returns null after disposing. createdNew reports
        /// whether this call created the mutex.
        /// </summary>
        public Mutex EnterMutex(string mutexId, out bool createdNew)
        {
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

            var security = new MutexSecurity();
            security.AddAccessRule(rule);

            var mutex = new Mutex(false, mutexId, out createdNew, security);
            var hasHandle = false;
            try
            {
                hasHandle = mutex.WaitOne(5000, false);
                if (!hasHandle)
                {
                    throw new TimeoutException("Timeout waiting for exclusive access");
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the handle is kept.
                hasHandle = true;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception)
            {
                hasHandle = false;
            }
            finally
            {
                // Any path without ownership disposes the handle, so the caller gets either an
                // owned mutex or null.
                if (!hasHandle)
                {
                    mutex.Dispose();
                    mutex = null;
                }
            }
            return mutex;
        }

        /// <summary>
        /// Accepts the null EnterMutex can return. It must run on the thread that acquired the
        /// mutex, because ReleaseMutex throws otherwise.
        /// </summary>
        public void ExitMutex(Mutex mutex)
        {
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        #endregion
    }
}

using System;
using System.Diagnostics;
using System.IO;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// Data and settings shared by the windows, DeviceUpdater and DeviceInterface.
    /// </summary>
    public static class Common
    {
        public static UpdateInfo updateInfo;
        /// <summary>
        /// The folder of the companion tray program, set by Program.Main.
        /// </summary>
        public static string SysTrayPath;
        /// <summary>
        /// Set when a window closes to end the program, so that no further window opens.
        /// </summary>
        public static bool IsExiting;
        /// <summary>
        /// Set when the first window closes, so that a running version check stops its retries.
        /// </summary>
        public static bool fExiting;
        /// <summary>
        /// The length in bytes of the firmware image last written to FW.bin.
        /// </summary>
        public static uint FileLen;
        /// <summary>
        /// Bytes in one packet written to or read from a device's memory.
        /// </summary>
        public const UInt16 PACKLEN = 16;
        /// <summary>
        /// Transfer buffer and internal memory of each device, handed on to the device library.
        /// </summary>
        public const UInt16 DONGLERAMADDR = 0x2000;
        public const UInt16 DONGLEInteralMEMADDR = 0x0000;
        public const UInt16 HEADSETRAMADDR = 0x2000;
        public const UInt16 HEADSETInternalMEMADDR = 0x0001;

        /// <summary>
        /// Ends every running program that was started from an executable in SysTrayPath, so that
        /// the tray program does not hold the devices during the update.
        /// </summary>
        public static void KnockOutSysTray()
        {
            if (!Directory.Exists(SysTrayPath))
                return;
            foreach (string exe in Directory.GetFiles(SysTrayPath, "*.exe"))
            {
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                {
                    try
                    {
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                            process.Kill();
                    }
                    catch (Exception)
                    {
                        // A program that has ended meanwhile, or that may not be read, is left.
                    }
                }
            }
        }

        /// <summary>
        /// A USB vendor and product ID as the device library writes them: hex text, compared
        /// without regard to case.
        /// </summary>
        public class VidPid
        {
            private readonly string vid;
            private readonly string pid;

            public VidPid(string vid, string pid)
            {
                this.vid = vid;
                this.pid = pid;
            }

            public string GetVID()
            {
                return vid;
            }

            public string GetPID()
            {
                return pid;
            }

            public static bool operator ==(VidPid a, VidPid b)
            {
                if (ReferenceEquals(a, b))
                    return true;
                if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                    return false;
                return string.Equals(a.vid, b.vid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(a.pid, b.pid, StringComparison.OrdinalIgnoreCase);
            }

            public static bool operator !=(VidPid a, VidPid b)
            {
                return !(a == b);
            }

            public override bool Equals(object obj)
            {
                return this == obj as VidPid;
            }

            public override int GetHashCode()
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(vid ?? "") ^ StringComparer.OrdinalIgnoreCase.GetHashCode(pid ?? "");
            }
        }
    }
}

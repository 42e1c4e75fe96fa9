/*
 * Exposes the exports of the native HeadsetDll.dll to managed code through P/Invoke declarations
 * and instance methods that mostly forward straight to them. Device handles from OpenDev are
 * stored in one of two fields, one for a headset and one for a dongle. Callers then pass those
 * handles back into the programming, verification, pairing, power and memory calls. ProcessFWData
 * is the one method with its own logic: it asks the DLL how many firmware lines it holds, fetches
 * each line, turns its first two hex characters into a byte and writes the bytes to FW.bin.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.IO;



namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// The extern declarations are static and shared, but the two handle fields belong to each
    /// instance, so a handle opened through one DeviceInterface is not visible from another.
    /// </summary>
    class DeviceInterface
    {
        /// <summary>
        /// Set only by OpenAVDEV when headset is true; it holds whatever OpenDev returned, with no
        /// validation.
        /// </summary>
        public int avheadsethandle;
        /// <summary>
        /// Set only by OpenAVDEV when headset is false, in the same way as the headset handle.
        /// </summary>
        public int avdonglehandle;


        #region DLLIMPORT
        /// <summary>
        /// These string-returning imports give no CallingConvention, so the platform default
        /// applies, unlike the later imports marked Cdecl. For a string return, the marshaler
        /// copies the native text into a managed string and releases the native buffer with
        /// CoTaskMemFree.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDeviceVID")]
        internal static extern string GetDeviceVID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDevicePID")]
        internal static extern string GetDevicePID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetHeadsetBLVID")]
        internal static extern string GetHeadsetBLVID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetHeadsetBLPID")]
        internal static extern string GetHeadsetBLPID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDongleVID")]
        internal static extern string GetDongleVID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDonglePID")]
        internal static extern string GetDonglePID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDongleBLVID")]
        internal static extern string GetDongleBLVID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDongleBLPID")]
        internal static extern string GetDongleBLPID();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDeviceProductName")]
        internal static extern string GetDeviceProductName();

        /// <summary>
        /// The native entry point is GetDevName, while the managed name is GetDeviceName; the
        /// public wrapper further down reuses the name GetDevName.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDevName")]
        internal static extern string GetDeviceName();

        /// <summary>
        /// The extern is named GetOldFirmwareVer so the public wrapper can take the entry point's
        /// own name, GetOldFWVer; the same swap is used for GetNewFWVer.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetOldFWVer")]
        internal static extern string GetOldFirmwareVer();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetNewFWVer")]
        internal static extern string GetNewFirmwareVer();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetDeviceType")]
        internal static extern string GetDeviceType();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, EntryPoint = "GetFWType")]
        internal static extern string GetFWType();

        /// <summary>
        /// The native result is a single byte, so the version seen through GetFirmwareVer lies in 0
        /// to 255 even though that wrapper returns ushort.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetFWVER")]
        internal static extern byte GetFWVER(int handle);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "DllInitialize")]
        internal static extern bool DllInitialize();

        /// <summary>
        /// Takes a 64-bit device id and returns an int handle that the other handle-taking calls
        /// expect.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "OpenDev")]
        internal static extern int OpenDev(ulong deviceid);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ProcessFW")]
        internal static extern bool ProcessFW(bool headset);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ProgramFW")]
        internal static extern Status ProgramFW(int handle, PartType partnumber, uint fwlines);

        /// <summary>
        /// The three byte and offset arguments are passed by reference so the native code can
        /// report a mismatch: the failing offset, the byte expected there and the byte read back.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "VerifyFW")]
        internal static extern Status VerifyFW(int handle, PartType partnumber, ref ulong failoffset, ref byte expecteddata, ref byte recievedata, uint fwlines);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ResetDev")]
        internal static extern bool ResetDev(int handle);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ShutDownDLL")]
        internal static extern bool ShutDownDLL(int handle);

        /// <summary>
        /// The entry point is spelled GETProgress, with a different case from the managed name
        /// GetProgress.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GETProgress")]
        internal static extern byte GetProgress();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetFWLines")]
        internal static extern uint GetFWLines(bool headset);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendPairCmd")]
        internal static extern Status SendPairCmd(int handle);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendCancelPairCmd")]
        internal static extern Status SendCancelPairCmd(int handle);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "POWERNCMD")]
        internal static extern Status POWERNCMD(int handle, bool on);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FreeFWBuff")]
        internal static extern void FreeFWBuff();

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetLinkStatus")]
        internal static extern Status GetLinkStatus(int handle, bool headset, ref byte linkstatus);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CloseDevHandle")]
        internal static extern Status CloseDevHandle(int handle);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "EnterFlashMode")]
        internal static extern Status EnterFlashMode(int handle);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "EraseMem")]
        internal static extern Status EraseMem(int handle, PartType partnumber, ulong len);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MemWrite")]
        internal static extern Status MemWrite(int handle, PartType partnumber, int addr, int len);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "EraseWrongFW")]
        internal static extern Status EraseWrongFW(int handle, bool headset);

        /// <summary>
        /// The byte array is passed as a pointer to its first element. The size argument travels
        /// separately and is not checked against data.Length anywhere in this class.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WRSerialMEM")]
        internal static extern Status WRSerialMEM(int handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, byte[] data);

        /// <summary>
        /// The byte array is blittable and is pinned for the call, so bytes the native side writes
        /// into it are visible in the caller's array afterwards.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "RDSerialMEM")]
        internal static extern Status RDSerialMEM(int handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, byte[] data);

        /// <summary>
        /// The line number is a zero-based index; ProcessFWData asks for indexes 0 to
        /// GetFWLines(headset) minus one.
        /// </summary>
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetFWLine")]
        internal static extern string GetFirmwareLine(bool headset, uint linenum);
        #endregion

        #region functions for the wrapped dll calls


        public void FreeFWData()
        {
            FreeFWBuff();
        }

        /// <summary>
        /// The byte from GetFWVER is widened to ushort, so a native value of 0x12 comes back as 18.
        /// </summary>
        public ushort GetFirmwareVer(int handle)
        {
            return GetFWVER(handle);
        }

        public string GetDevVid()
        {
            return GetDeviceVID();
        }

        public string GetDevPid()
        {
            return GetDevicePID();
        }

        public string GetHsBLVid()
        {
            return GetHeadsetBLVID();
        }

        public string GetHsBLPid()
        {
            return GetHeadsetBLPID();
        }

        public string GetDockVid()
        {
            return GetDongleVID();
        }

        public string GetDockPid()
        {
            return GetDonglePID();
        }

        public string GetDockBLVID()
        {
            return GetDongleBLVID();
        }

        public string GetDockBLPID()
        {
            return GetDongleBLPID();
        }

        public string GetDevProductName()
        {
            return GetDeviceProductName();
        }

        public string GetDevName()
        {
            return GetDeviceName();
        }

        public string GetDevType()
        {
            return GetDeviceType();
        }

        public string GetFirmwareType()
        {
            return GetFWType();
        }

        public string GetOldFWVer()
        {
            return GetOldFirmwareVer();
        }

        public string GetNewFWVer()
        {
            return GetNewFirmwareVer();
        }

        public bool initAVDLL()
        {
            return DllInitialize();
        }

        /// <summary>
        /// The headset flag chooses which field receives the new handle. That field is reset to 0
        /// before OpenDev runs, so if the call throws instead of returning, the field is left at 0
        /// rather than holding an older handle.
        /// </summary>
        public int OpenAVDEV(ulong devid, bool headset)
        {
            if(headset == true)
            {
                avheadsethandle = 0;
                avheadsethandle = OpenDev(devid);
                return avheadsethandle;
            }
            else
            {
                avdonglehandle = 0;
                avdonglehandle = OpenDev(devid);
                return avdonglehandle;
            }
        }

        /// <summary>
        /// Dumps the firmware image held by the DLL to FW.bin in the application folder. Each line
        /// produces one byte, parsed from the line's first two hex characters, so a line such as
        /// "3F..." yields 0x3F. FileMode.Create truncates any existing FW.bin. A line shorter than
        /// two characters or with non-hex text throws: the exception's message is shown in a
        /// message box, FW.bin is closed and false is returned.
        /// </summary>
        public bool ProcessFWData(bool headset)
        {
            // Declared outside the try block so the catch block can close the file if a later step
            // fails.
            FileStream fs = null;
            try
            {
                // The path is ApplicationBase with "FW.bin" appended directly, with no separator
                // added here.
                fs = new FileStream(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Create);
                BinaryWriter w = new BinaryWriter(fs);
                
                // The line count is read once and also stored in Common.FileLen. If it is 0, the
                // loop never runs and FW.bin is left empty but created.
                uint numoflines = GetdDevFWLines(headset);
                Common.FileLen = numoflines;
                string linedata = "";
                byte converteddata = 0;

                for (uint i = 0; i < numoflines; i++)
                {
                    linedata = GetFirmwareLine(headset, i);
                    // Only the first two characters of each line are kept and the rest of the line
                    // is discarded. A null or one-character line throws here and ends up in the
                    // catch block.
                    linedata = linedata.Substring(0, 2);
                    // Parsed as base 16, so "3F" and "3f" both give 63; text such as "G1" throws a
                    // FormatException.
                    converteddata = System.Convert.ToByte(linedata, 16);
                    w.Write(converteddata);
                }
                // Closing the writer flushes its buffered bytes to the file before the stream is
                // closed.
                w.Close();
                fs.Close();
            }
            catch(Exception e)
            {
                // Bytes already written for earlier lines stay in the truncated FW.bin, so after a
                // failure the file holds a partial image.
                if (fs != null)
                    fs.Close();
                // The message box blocks the calling thread until it is dismissed, and only then
                // is false returned.
                System.Windows.Forms.MessageBox.Show(e.Message);
                return false;
            }
           return true;
        }

        public Status ProgramFWData(int handle, PartType partnumber, uint fwlines)
        {
            return ProgramFW(handle, partnumber, fwlines);
        }

        /// <summary>
        /// Forwards the references unchanged, so the caller's variables receive the mismatch
        /// details written by VerifyFW.
        /// </summary>
        public Status VerifyFWData(int handle, PartType partnumber, ref ulong failoffset, ref byte expecteddata, ref byte recievedata, uint fwlines)
        {
            return VerifyFW(handle, partnumber, ref failoffset, ref expecteddata, ref recievedata, fwlines);
        }

        public bool ResetDevice(int handle)
        {
           return ResetDev(handle);
        }

        public byte GetUpdateProgress()
        {
            return GetProgress();
        }

        public uint GetdDevFWLines(bool headset)
        {
           return GetFWLines(headset);
        }

        /// <summary>
        /// Passes a device handle to the native shutdown routine; whether it also closes that
        /// handle depends on the DLL.
        /// </summary>
        public bool CloseDLL(int avhandle)
        {
           return ShutDownDLL(avhandle);
        }

        public Status SendDevPairCmd(int handle)
        {
           return SendPairCmd(handle);
        }


        public Status CancelPair(int handle)
        {
            return SendCancelPairCmd(handle);
        }


        public Status SendPowerCMD(int handle, bool on)
        {
            return POWERNCMD(handle, on);
        }

        /// <summary>
        /// The link status byte is written by the native call through the reference and reaches the
        /// caller's variable.
        /// </summary>
        public Status GetDevMacState(int handle ,bool headset ,ref byte linkstatus)
        {
            return GetLinkStatus(handle,headset,ref linkstatus);
        }
        public Status FlashModeEnter(int handle)
        {
            return EnterFlashMode(handle);
        }

        /// <summary>
        /// The wrapper takes the length before the part type, but EraseMem expects the part type
        /// first, so the arguments are reordered here.
        /// </summary>
        public Status MemErase(int handle, ulong len, PartType parttype)
        {
            return EraseMem(handle, parttype, len);
        }

        /// <summary>
        /// As with MemErase, the part type moves from last place in the wrapper to second place in
        /// the native call.
        /// </summary>
        public Status WriteMem(int handle, int addr, int len, PartType parttype)
        {
            return MemWrite(handle, parttype, addr, len);
        }
        /// <summary>
        /// Only a positive handle reaches CloseDevHandle. A handle of 0, for example a field still
        /// holding the 0 set by OpenAVDEV, returns Status_NOT_SUPPORTED without calling into the
        /// DLL.
        /// </summary>
        public Status CloseHandle(int handle)
        {
            if(handle > 0)
            {
                return CloseDevHandle(handle);
            }
            else
            {
                return Status.Status_NOT_SUPPORTED;
            }
        }

        /// <summary>
        /// Forwards all six arguments to WRSerialMEM unchanged and in the same order.
        /// </summary>
        public Status WriteSerialMEM(int handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, byte[] data)
        {
            return WRSerialMEM(handle, ramaddr, internalmem, eeprmaddr, size, data);
        }

        /// <summary>
        /// Forwards to RDSerialMEM; the caller's data array must already exist, because the native
        /// side fills it in place.
        /// </summary>
        public Status ReadSerialMEM(int handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, byte[] data)
        {
            return RDSerialMEM(handle, ramaddr, internalmem, eeprmaddr, size, data);
        }
        #endregion
    }
}

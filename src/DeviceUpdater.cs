/*
 * Drives firmware updating and pairing of a dongle and a headset through DeviceInterface, reacting
 * to events and states raised by a StateHandler once SubscribeEvents has run. HandleUpdaterEvent
 * turns each event into the next state, and HandleStateEvent does the work of that state. That
 * work is writing FW.bin into device memory packet by packet, reading it back to verify, and
 * running the version check and pairing on worker threads. For the dongle the chain runs process,
 * download and verify, then either straight to pairing or through the same three steps for the
 * headset. Device access goes through handles that opendev opens and CloseHandle closes, except
 * that each download state leaves its handle open for the verify state after it. The static
 * Progress byte carries the percentage that EVENT_UPDATE_PROGRESS reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// Keeps per-run results in instance fields (the status values, the verify outputs, pairresult)
    /// that its methods and worker threads write and that later steps read.
    /// </summary>
    internal class DeviceUpdater
    {
        /// <summary>
        /// Attempts allowed per packet write or read in the download and verify states; the loops
        /// test Tries before decrementing it, so a packet gets at most 5 calls.
        /// </summary>
        private const int MAX_TRIES = 5;
        public static bool IsUpdateConfirmed = false;
        private DeviceInterface device = null;
        private StateHandler stateHandler = null;
        /// <summary>
        /// Headset normal and BL ids, dongle BL and normal ids, built once in the constructor and
        /// compared against device listener events.
        /// </summary>
        private Common.VidPid deviceVidPid, blVidPid, dongleVidPid, dongleblVidPid;
        private float MAX_SIM_COUNT = 1.1f;
        /// <summary>
        /// Static percentage written by the download, verify and pairing code and reported through
        /// EVENT_UPDATE_PROGRESS; the byte casts on the progress formulas truncate, and
        /// verification and pairing reset it to 0 first.
        /// </summary>
        public static byte Progress = 0;
        /// <summary>
        /// Number of whole rounds that both checkpairdevver and Pairing make before they give up.
        /// </summary>
        public int PAIR_RETRY = 3;

        // Retrieves the firmware version through HeadsetDll.dll
        [DllImport("HeadsetDll.dll", EntryPoint = "GetFWVER", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        internal static extern byte GetFWVER(int handle);

        //define a delegate to pass the progress value.
        public delegate void GetProgress(byte progress);

        /// <summary>
        /// Both arguments are passed by reference but only the current objects are stored. The id
        /// pairs are copied from Common.updateInfo here, so later changes there reach opendev,
        /// which reads them on every call, but not these fields or HandleDeviceListenerEvent.
        /// </summary>
        public DeviceUpdater(ref StateHandler stateHandler, ref DeviceInterface devinterface)
        {
            device = devinterface;
            //pairvidpid
            this.deviceVidPid = new Common.VidPid(Common.updateInfo.GetVID(), Common.updateInfo.GetPID());
            //headset update vidpid
            this.blVidPid = new Common.VidPid(Common.updateInfo.GetHeadsetBLVID(), Common.updateInfo.GetHeadsetBLPID());
            //dongel update vidpid
            this.dongleblVidPid = new Common.VidPid(Common.updateInfo.GetDongleBLVID(), Common.updateInfo.GetDongleBLPID());
            // Dongle normal ids, the same pair opendev uses for dongle mode 0.
            this.dongleVidPid = new Common.VidPid(Common.updateInfo.GetDongleVID(), Common.updateInfo.GetDonglePID());

            this.stateHandler = stateHandler;
        }

        /// <summary>
        /// Calling this twice registers each handler twice, so every event would then be handled
        /// twice.
        /// </summary>
        public void SubscribeEvents(ref DeviceListener rDeviceListener)
        {
            stateHandler.RaiseUpdaterEvent += new EventHandler<UpdaterEvent>(HandleUpdaterEvent);
            rDeviceListener.RaiseDeviceEvent += new EventHandler<DeviceListenerEvent>(HandleDeviceListenerEvent);
            stateHandler.RaiseStateEvent += new EventHandler<StateEvent>(HandleStateEvent);
        }

        /// <summary>
        /// Removing a new delegate instance works because delegates compare equal by target and
        /// method, so this undoes one SubscribeEvents call.
        /// </summary>
        public void UnsubscribeEvents(ref DeviceListener rDeviceListener)
        {
            stateHandler.RaiseUpdaterEvent -= new EventHandler<UpdaterEvent>(HandleUpdaterEvent);
            rDeviceListener.RaiseDeviceEvent -= new EventHandler<DeviceListenerEvent>(HandleDeviceListenerEvent);
            stateHandler.RaiseStateEvent -= new EventHandler<StateEvent>(HandleStateEvent);
        }

        public Common.VidPid GetDeviceVidPid() 
        {
            return deviceVidPid;
        }

        public Common.VidPid GetBLVidPid()
        {
            return blVidPid;
        }

        public Common.VidPid GetDongleVidPid()
        {
            return dongleVidPid;
        }

        public Common.VidPid GetDongleBLVidPid()
        {
            return dongleblVidPid;
        }

        /// <summary>
        /// Results of the last program or verify calls; status is also overwritten by every device
        /// command Pairing sends.
        /// </summary>
        Status status = Status.Status_NOT_SUPPORTED;
        Status verifystatus = Status.Status_NOT_SUPPORTED;
        Status headstatus = Status.Status_NOT_SUPPORTED;
        Status verifyheadsetstatus = Status.Status_NOT_SUPPORTED;

        /// <summary>
        /// Programs the dongle through ProgramFWData on avdonglehandle, using the line count from
        /// GetdDevFWLines(false). It opens no handle itself, so avdonglehandle must already be
        /// valid, and any exception becomes Status_AARD_COMMUNICATION_ERROR in status instead of
        /// propagating.
        /// </summary>
        public void ProgramFW()
        {
            try
            {
                uint iFileLen = device.GetdDevFWLines(false);

                status = device.ProgramFWData(device.avdonglehandle, PartType.part_24C256B, iFileLen);
            }
            catch (Exception)
            {
                status = Status.Status_AARD_COMMUNICATION_ERROR;
            }
        }

        /// <summary>
        /// Headset counterpart of ProgramFW: GetdDevFWLines(true) and avheadsethandle, with the
        /// result in headstatus.
        /// </summary>
        public void ProgramHeadsetFW()
        {
            try
            {
                uint iFileLen = device.GetdDevFWLines(true);
                headstatus = device.ProgramFWData(device.avheadsethandle, PartType.part_24C256B, iFileLen);

            }
            catch (Exception)
            {
                status = Status.Status_AARD_COMMUNICATION_ERROR;
            }
        }

        /// <summary>
        /// Out values of VerifyFWData, shared by both verify methods, so each call overwrites what
        /// the previous one left.
        /// </summary>
        ulong offset;
        byte expecteddata;
        byte recieveddata;

        /// <summary>
        /// Verifies the dongle with the same line count as ProgramFW and stores the result in
        /// verifystatus; it has no catch, so exceptions reach the caller.
        /// </summary>
        public void VerifyFW()
        {
            uint iFileLen = device.GetdDevFWLines(false);
            verifystatus = device.VerifyFWData(device.avdonglehandle, PartType.part_24C256B, ref offset, ref expecteddata, ref recieveddata, iFileLen);
        }

        /// <summary>
        /// Headset version of VerifyFW, writing verifyheadsetstatus.
        /// </summary>
        public void VerifyHeadsetFW()
        {
            uint iFileLen = device.GetdDevFWLines(true);
            verifyheadsetstatus = device.VerifyFWData(device.avheadsethandle, PartType.part_24C256B, ref offset, ref expecteddata, ref recieveddata, iFileLen);
        }

        /// <summary>
        /// Reads both current firmware versions before pairing and stores them in
        /// Common.updateInfo; STATE_CHECKVER_PAIRDEV runs it on its own thread. Each pass handles
        /// the dongle, then the headset. A device that opens only with its BL ids is recorded as
        /// version 0, and one that opens with neither shows a message and starts the next pass. The
        /// method returns once both have opened with normal ids, or after PAIR_RETRY passes.
        /// </summary>
        public void checkpairdevver()
        {
            
            int retry = 0;
            // The flags are only ever set, so they accumulate across passes: if pass 1 reads the
            // dongle but finds the headset in Flash Mode, and pass 2 reads the headset, the method
            // returns after pass 2 even if the dongle was not read then.
            bool dongleflag = false;
            bool headsetflag = false;
            do
            {
                retry++;
                if (opendev(false, 0))
                {
                    dongleflag = true;
                    ushort curVer_p = 0;
                    int retryTimes = 0;
                    // Up to 5 reads through the imported GetFWVER, 1 second apart after the first,
                    // while the result is 255; a device still returning 255 after the fifth read
                    // is recorded as 0.
                    do
                    {
                        if (retryTimes > 0)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }

                        curVer_p = GetFWVER(device.avdonglehandle);
                        retryTimes++;

                    } while (curVer_p == 255 && retryTimes < 5);

                    if (curVer_p == 255)
                    {
                        curVer_p = 0;
                    }

                    Common.updateInfo.SetCurDongleFirmwareVersion(curVer_p);
                    // The dongle handle is closed before the headset is opened, so only one device
                    // handle is open at a time here.
                    device.CloseHandle(device.avdonglehandle);
                    Logger.getInstance().writeLog(string.Format("Dongle Current version: {0} before pairing.", curVer_p), 1);
                }
                else if (opendev(false, 1))
                {
                    Logger.getInstance().writeLog(string.Format("Dongle was in Flash Mode when check device version before pairing"), 1);
                    Common.updateInfo.SetCurDongleFirmwareVersion(0);
                    device.CloseHandle(device.avdonglehandle);
                }
                else
                {
                    MessageBox.Show("Please check dongle is plugged in.");
                    // continue in a do-while jumps to the loop condition, so a missing dongle uses
                    // up a pass without the headset being looked at.
                    continue;
                }

                // Same read as for the dongle, through avheadsethandle, stored with
                // SetCurFirmwareVersion.
                if (opendev(true, 0))
                {
                    headsetflag = true;
                    ushort curVer_h = 0;
                    int retryTimes = 0;
                    do
                    {
                        if (retryTimes > 0)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }

                        curVer_h = GetFWVER(device.avheadsethandle);
                        retryTimes++;

                    } while (curVer_h == 255 && retryTimes < 5);

                    if (curVer_h == 255)
                    {
                        curVer_h =0;
                    }

                    Common.updateInfo.SetCurFirmwareVersion(curVer_h);
                    device.CloseHandle(device.avheadsethandle);
                    Logger.getInstance().writeLog(string.Format("Headset Current version: {0} before pairing.", curVer_h), 1);
                }
                else if (opendev(true, 1))
                {
                    Common.updateInfo.SetCurFirmwareVersion(0);
                    device.CloseHandle(device.avheadsethandle);
                    Logger.getInstance().writeLog(string.Format("Headset was in Flash Mode when check device version before pairing"), 1);
                }
                else
                {
                    MessageBox.Show("Please check headset is plugged in.");
                    continue;
                }
                // Returning needs both flags; otherwise the loop runs again and re-reads both
                // devices.
                if (dongleflag)
                {
                    if (headsetflag)
                    {
                        return;
                    }
                }
            } while (retry < PAIR_RETRY);
        }

        /// <summary>
        /// Written by the Pairing thread and read by STATE_PAIRING_DEV only after that thread has
        /// stopped.
        /// </summary>
        bool pairresult = false;
        /// <summary>
        /// Pairs dongle and headset in up to PAIR_RETRY rounds. Each round prepares the dongle and
        /// sends it the pair command, powers the headset on and sends it the same command, then
        /// polls both until each reports state 1. A round that fails sends CancelPair to both
        /// before the next. The headset gets a power-off command at the end whether pairing worked
        /// or not. A device that will not open in the first two phases shows a message and returns
        /// at once, skipping that power-off and leaving pairresult false.
        /// </summary>
        public void Pairing()
        {
            pairresult = false;
            // These keep the last value read across rounds and polls; the success test compares
            // both with 1.
            byte state_dongle = 0;
            byte state_headset = 0;
            int pairretrycnt = 0;
            do
            {
                pairretrycnt++;
                // Every opendev call sleeps at least 1 second before trying, so one round costs
                // several seconds even when both devices answer at once.
                if (opendev(false, 0))
                {
                    // The milestone checks only raise Progress, so a retried round never moves the
                    // reported value backwards.
                    if (Progress < 5)
                    {
                        Progress = 5;
                    }
                    int checkretry = 0;
                    // Up to 4 state reads. State 2 gets CancelPair and a 500 ms wait, state 6 a 2
                    // second wait, and any other successfully read state ends the loop at once,
                    // while failed reads and states 255, 6 and 2 keep it going. For example, reads
                    // of 6, then 6, then 0 leave on the third pass after 4 seconds of waiting.
                    do
                    {
                        checkretry++;
                        status = device.GetDevMacState(device.avdonglehandle, false, ref state_dongle);

                        if (status == Status.Status_SUCCESS)
                        {
                            if (state_dongle == 2)
                            {
                                device.CancelPair(device.avdonglehandle);
                                System.Threading.Thread.Sleep(500);
                            }
                            else if (state_dongle != 6)
                            {
                                break;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                    } while ((checkretry < 4) && (((status != Status.Status_SUCCESS) || (state_dongle == 255) ||
                         (state_dongle == 6) || (state_dongle == 2))));

                    // Up to 3 pair command attempts with 50 ms before each, stopping at the first
                    // Status_SUCCESS.
                    int retry = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(50);
                        retry++;
                        status = device.SendDevPairCmd(device.avdonglehandle);
                    } while ((status != Status.Status_SUCCESS) && (retry < 3) && ((status != Status.Status_SUCCESS) || (state_dongle != 2)));
                    // The dongle handle is closed whatever the result, before the headset is
                    // touched.
                    device.CloseHandle(device.avdonglehandle);
                    if (status == Status.Status_SUCCESS)
                    {
                        if (Progress < 10)
                        {
                            Progress = 10;
                        }
                    }
                    else
                    {
                        // This continue goes to the outer loop condition, so a failed dongle pair
                        // command costs a whole round without touching the headset and without the
                        // CancelPair step at the end of the round.
                        continue;
                    }
                    
                }
                else
                {
                    // Returning here leaves pairresult false and skips the final headset
                    // power-off.
                    MessageBox.Show("Please check dongle is plugged in.");
                    return;
                }

                if (opendev(true, 0))
                {
                    if (Progress < 15)
                    {
                        Progress = 15;
                    }
                    int checkretry = 0;

                    // The headset is powered on and given 1 second before its state is first read.
                    device.SendPowerCMD(device.avheadsethandle, true);
                    System.Threading.Thread.Sleep(1000);

                    // Up to 4 reads. States 0 and 4 get another power command, with a 1 second
                    // wait only if it succeeds, and state 2 gets CancelPair and 500 ms. Any other
                    // state, 6 included, ends the loop at once. The loop condition does not list 0
                    // or 4, so once a power command after them succeeds the loop ends too.
                    do
                    {
                        checkretry++;
                        status = device.GetDevMacState(device.avheadsethandle, true, ref state_headset);
                         
                        if (status == Status.Status_SUCCESS)
                        {
                            //must call power up twice to make sure success.
                            if (state_headset == 0 || state_headset == 4)
                            {
                                status = device.SendPowerCMD(device.avheadsethandle, true);
                                // After a failed power command the handle stays open: the loop
                                // checks the state again and the pair command below uses it.
                                if (status == Status.Status_SUCCESS)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                }
                            }
                            else if (state_headset == 2)
                            {
                                device.CancelPair(device.avheadsethandle);
                                System.Threading.Thread.Sleep(500);
                            }
                            else
                            {
                                break;
                            }
                        }

                    } while ((checkretry < 4) && ((status != Status.Status_SUCCESS) || (state_headset == 255) ||
                            (state_headset == 6) || (state_headset == 2)));

                    // Up to 3 attempts at the headset pair command; the round moves on to polling
                    // whatever the final status is.
                    int retry = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(50);
                        retry++;
                        status = device.SendDevPairCmd(device.avheadsethandle);
                    } while ((status != Status.Status_SUCCESS) && (retry < 3) && (status != Status.Status_SUCCESS));
                    device.CloseHandle(device.avheadsethandle);
                    if (Progress < 20)
                    {
                        Progress = 20;
                    }
                }
                else
                {
                    MessageBox.Show("Please check headset is plugged in.");
                    return;
                }


                // Up to 10 polls, each after a 1 second sleep, reading the dongle state and then
                // the headset state through a fresh handle each time. Pairing counts as done only
                // when both read 1 in the same poll. A failed open or read skips to the next poll,
                // and a missing device here shows a message but does not end the method.
                int pairtry = 0;
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    pairtry++;
                    if (opendev(false, 0))
                    {
                        if (Progress < 25)
                        {
                            Progress = 25;
                        }
                        // The handle is closed right after the read so the headset can be opened
                        // next.
                        Status dongleStatus = device.GetDevMacState(device.avdonglehandle, false, ref state_dongle);
                        device.CloseHandle(device.avdonglehandle);
                        if (dongleStatus == Status.Status_SUCCESS)
                        {
                            if (Progress < 30)
                            {
                                Progress = 30;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please check dongle is plugged in.");
                        continue;
                    }

                    if (opendev(true, 0))
                    {
                        if (Progress < 35)
                        {
                            Progress = 35;
                        }
                        // On a failed read the handle is closed before continue, since continue
                        // would skip the close further down.
                        Status headsetStatus = device.GetDevMacState(device.avheadsethandle, true, ref state_headset);
                        if (headsetStatus != Status.Status_SUCCESS)
                        {
                            device.CloseHandle(device.avheadsethandle);
                            continue;
                        }
                        if (Progress < 40)
                        {
                            Progress = 40;
                        }
                        device.CloseHandle(device.avheadsethandle);
                        if (headsetStatus == Status.Status_SUCCESS)
                        {
                            if (Progress < 45)
                            {
                                Progress = 45;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please check headset is plugged in.");
                        continue;
                    }
                    if ((state_headset == 1) && (state_dongle == 1))
                    {
                        pairresult = true;
                        break;
                    }
                } while (pairtry < 10);


                if (pairresult)
                {
                    break;
                }
                else
                {
                    // After a failed round each device that opens is sent CancelPair, with 200 ms
                    // before its handle is closed.
                    if (opendev(true, 0))
                    {
                        device.CancelPair(device.avheadsethandle);
                        System.Threading.Thread.Sleep(200);
                        device.CloseHandle(device.avheadsethandle);
                    }

                    if (opendev(false, 0))
                    {
                        device.CancelPair(device.avdonglehandle);
                        System.Threading.Thread.Sleep(200);
                        device.CloseHandle(device.avdonglehandle);
                    }
                }

            } while (pairretrycnt < PAIR_RETRY);

            //force close headset
            if (opendev(true, 0))
            {
                // Runs after success as well as after the last failed round; false here turns the
                // headset off, where true turned it on earlier.
                device.SendPowerCMD(device.avheadsethandle, false);
                System.Threading.Thread.Sleep(1000);
                device.CloseHandle(device.avheadsethandle);
            }
        }
        /// <summary>
        /// Does the work of each state raised by stateHandler. Download states stream FW.bin into
        /// device memory and end by raising the matching verify event. Verify states read the
        /// memory back, reset the device and choose the next event. The two pairing states hand
        /// their work to a worker thread and wait for it. Failures switch to the matching fail
        /// state, whose case here only breaks.
        /// </summary>
        private void HandleStateEvent(object sender, StateEvent e)
        {
            // The state is traced and logged before the switch, so every state, including those
            // with empty cases, leaves a record.
            eState state = e.Get();
            Trace.WriteLine(string.Format("DeviceUpdater state: {0}.", state.ToString()));
            Logger.getInstance().writeLog(string.Format("DeviceUpdater state: {0}.", state.ToString()), 1);

            // Pointer stays 0 in every case, so it drops out of the progress formulas.
            long Pointer = 0;	//	Pointer to start of user data
            long FileSize = 100;
            UInt32 iFileLen;
            int iTotalLines;	//	Total lines to be Programmed
            Status err_status;
            int r;
            byte[] writedata = new byte[Common.PACKLEN];
            byte[] readdata = new byte[Common.PACKLEN];

            switch (state)
            {
            
                case eState.STATE_DOWNLOADING_DATA:
                    {

                        // Mode 2 accepts the dongle with either its normal or BL ids. On success
                        // the handle stays open through the whole download, and STATE_VERIFY_DATA
                        // then reads through it and closes it.
                        if (!opendev(false, 2))
                        {
                            MessageBox.Show("Please check dongle is plugged in.");
                            stateHandler.DoState(eState.STATE_DOWNLOADING_FAIL);
                            return;
                        }
                        FileStream fin;
                        BinaryReader br;
                        // The dongle and headset stages read the same FW.bin in the application
                        // base folder. FileMode.Open throws if the file is missing, and this case
                        // has no try block.
                        fin = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                        br = new BinaryReader(fin);
                        fin.Position = 0;		//	Go to start of the file
                        writedata = new byte[Common.PACKLEN];
                        Pointer = 0;	//	Pointer to start of user data
                        FileSize = fin.Length;
                        // Progress scale taken from the file's own length, while the packet count
                        // comes from Common.FileLen; for a 4097 byte file c is 1/4096.
                        float c = 1.0F / (FileSize - 1 - Pointer);
                        err_status = Status.Status_FAILURE;
                        int Tries = MAX_TRIES;
                        iFileLen = Common.FileLen;
                        // Packet count rounded up: with Common.FileLen 1000 and a packet length of
                        // 16 that is 62 full packets plus one for the 8 remaining bytes, 63 in
                        // all.
                        iTotalLines = (int)(iFileLen / Common.PACKLEN);
                        if ((iFileLen % Common.PACKLEN) > 0)
                            iTotalLines++;

                        // Zeroes the first 16 packets, the area the header is written to at the
                        // end, before any program data goes in.
                        byte[] emptyData = new byte[Common.PACKLEN];
                        Array.Clear(emptyData, 0, Common.PACKLEN);
                        for (r = 0; r < 16; r++)
                        {
                            err_status = Status.Status_FAILURE;
                            Tries = MAX_TRIES;
                            // Statuses are judged by sign: a negative value is retried, up to
                            // MAX_TRIES calls. A packet that still fails resets the device, closes
                            // the handle and switches to STATE_DOWNLOADING_FAIL after closing the
                            // file.
                            while (((int)err_status < 0) && Tries-- > 0)
                            {
                                err_status = device.WriteSerialMEM(device.avdonglehandle, Common.DONGLERAMADDR, Common.DONGLEInteralMEMADDR,
                                   (UInt32)(r * Common.PACKLEN), Common.PACKLEN, emptyData);
                            }
                            if ((int)err_status < 0)
                            {
                                fin.Close();
                                br.Close();
                                device.ResetDevice(device.avdonglehandle);
                                device.CloseHandle(device.avdonglehandle);
                                stateHandler.DoState(eState.STATE_DOWNLOADING_FAIL);
                                return;
                            }
                        }

                        fin.Position = 256;  //	program data starts after the first 256 bytes
                        // r starts at 16, so the device offset r * PACKLEN matches the file offset
                        // only when 16 packets span the 256 bytes skipped above; each ReadBytes
                        // call then advances the stream by one packet.
                        for (r = 16; r < iTotalLines; r++)
                        {
                            
                            writedata = br.ReadBytes(Common.PACKLEN);
                            err_status = Status.Status_FAILURE;
                            Tries = MAX_TRIES;
                            while (((int)err_status < 0) && Tries-- > 0)
                            {
                                err_status = device.WriteSerialMEM(device.avdonglehandle, Common.DONGLERAMADDR, Common.DONGLEInteralMEMADDR,
                                   (UInt32)(r * Common.PACKLEN), Common.PACKLEN, writedata);
                            }
                            if ((int)err_status < 0)
                            {
                                fin.Close();
                                br.Close();
                                device.ResetDevice(device.avdonglehandle);
                                device.CloseHandle(device.avdonglehandle);
                                stateHandler.DoState(eState.STATE_DOWNLOADING_FAIL);
                                return;
                            }

                            //	Pointer to start of program data
                            Progress = (byte)((((r * Common.PACKLEN) - 256 - (int)Pointer) * c) * 100);
                            // The value just computed counts bytes past the header: with c =
                            // 1/4096 and a packet length of 16, r = 40 gives (640 - 256) / 4096 *
                            // 100 = 9.375, stored as 9.
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        }

                        fin.Position = 0;		//	write the 256 bytes header last
                        // The header pass reads the first 16 packets again from position 0 and
                        // overwrites the zeroed area. Its progress continues from iFileLen - 256,
                        // so with iFileLen 4096, c = 1/4096 and a packet length of 16, r = 15
                        // gives (3840 + 240) / 4096 * 100, about 99.6, stored as 99.
                        for (r = 0; r < 16; r++)
                        {
                            writedata = br.ReadBytes(Common.PACKLEN);
                            err_status = Status.Status_FAILURE;
                            Tries = MAX_TRIES;
                            while (((int)err_status < 0) && Tries-- > 0)
                            {
                                err_status = device.WriteSerialMEM(device.avdonglehandle, Common.DONGLERAMADDR, Common.DONGLEInteralMEMADDR,
                                   (UInt32)(r * Common.PACKLEN), Common.PACKLEN, writedata);
                            }
                            if ((int)err_status < 0)
                            {
                                fin.Close();
                                br.Close();
                                device.ResetDevice(device.avdonglehandle);
                                device.CloseHandle(device.avdonglehandle);
                                stateHandler.DoState(eState.STATE_DOWNLOADING_FAIL);
                                return;
                            }
                            //	Pointer to start of program data

                            Progress = (byte)((((iFileLen - 256) + (r * Common.PACKLEN)) * c) * 100);
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        }

                        fin.Close();
                        br.Close();
                        // After 100 percent is reported and a 100 ms pause, EVENT_VERIFYFW_START
                        // leads through HandleUpdaterEvent to STATE_VERIFY_DATA with the dongle
                        // handle still open.
                        Progress = 100;
                        stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        System.Threading.Thread.Sleep(100);
                        stateHandler.DoEvent(eEvent.EVENT_VERIFYFW_START);
                    }
                    break;

                // Same three passes as the dongle download, using avheadsethandle with
                // HEADSETRAMADDR and HEADSETInternalMEMADDR; the handle again stays open for
                // STATE_VERIFYHEADSET_DATA.
                case eState.STATE_DOWNLOADINGHEADSET_DATA:
                    {

                        // Mode 2 accepts the headset with either its normal or BL ids.
                        if (!opendev(true, 2))
                        {
                            MessageBox.Show("Please check headset is plugged in.");
                            stateHandler.DoState(eState.STATE_DOWNLOADINGHEADSET_FAIL);
                            return;
                        }
                        FileStream fin;
                        BinaryReader br;
                        //	read file
                        fin = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                        br = new BinaryReader(fin);
                        fin.Position = 0;		//	Go to start of the file
                        writedata = new byte[Common.PACKLEN];
                        Pointer = 0;	//	Pointer to start of user data
                        FileSize = fin.Length;
                        float c = 1.0F / (FileSize - 1 - Pointer);
                        err_status = Status.Status_FAILURE;
                        int Tries = MAX_TRIES;
                        iFileLen = Common.FileLen;
                        iTotalLines = (int)(iFileLen / Common.PACKLEN);
                        if ((iFileLen % Common.PACKLEN) > 0)
                            iTotalLines++;

                        //clear the lowest 16 packets first
                        byte[] emptyData = new byte[Common.PACKLEN];
                        Array.Clear(emptyData, 0, Common.PACKLEN);
                        for (r = 0; r < 16; r++)
                        {
                            err_status = Status.Status_FAILURE;
                            Tries = MAX_TRIES;
                            while (((int)err_status < 0) && Tries-- > 0)
                            {
                                err_status = device.WriteSerialMEM(device.avheadsethandle, Common.HEADSETRAMADDR, Common.HEADSETInternalMEMADDR,
                                   (UInt32)(r * Common.PACKLEN), Common.PACKLEN, emptyData);
                            }
                            // A zeroing packet that fails MAX_TRIES times resets the headset and
                            // abandons the download before any program data is sent.
                            if ((int)err_status < 0)
                            {
                                fin.Close();
                                br.Close();
                                device.ResetDevice(device.avheadsethandle);
                                device.CloseHandle(device.avheadsethandle);
                                stateHandler.DoState(eState.STATE_DOWNLOADINGHEADSET_FAIL);
                                return;
                            }
                        }

                        fin.Position = 256;  //	program data starts after the first 256 bytes
                        for (r = 16; r < iTotalLines; r++)
                        {
                            
                            writedata = br.ReadBytes(Common.PACKLEN);
                            err_status = Status.Status_FAILURE;
                            Tries = MAX_TRIES;
                            while (((int)err_status < 0) && Tries-- > 0)
                            {
                                err_status = device.WriteSerialMEM(device.avheadsethandle, Common.HEADSETRAMADDR, Common.HEADSETInternalMEMADDR,
                                   (UInt32)(r * Common.PACKLEN), Common.PACKLEN, writedata);
                            }
                            if ((int)err_status < 0)
                            {
                                fin.Close();
                                br.Close();
                                device.ResetDevice(device.avheadsethandle);
                                device.CloseHandle(device.avheadsethandle);
                                stateHandler.DoState(eState.STATE_DOWNLOADINGHEADSET_FAIL);
                                return;
                            }
                            //	Pointer to start of program data

                            Progress = (byte)((((r * Common.PACKLEN) - 256 - (int)Pointer) * c) * 100);
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        }

                        fin.Position = 0;		//	write the 256 bytes header last
                        for (r = 0; r < 16; r++)
                        {
                            writedata = br.ReadBytes(Common.PACKLEN);
                            err_status = Status.Status_FAILURE;
                            Tries = MAX_TRIES;
                            while (((int)err_status < 0) && Tries-- > 0)
                            {
                                err_status = device.WriteSerialMEM(device.avheadsethandle, Common.HEADSETRAMADDR, Common.HEADSETInternalMEMADDR,
                                   (UInt32)(r * Common.PACKLEN), Common.PACKLEN, writedata);
                            }
                            if ((int)err_status < 0)
                            {
                                fin.Close();
                                br.Close();
                                device.ResetDevice(device.avheadsethandle);
                                device.CloseHandle(device.avheadsethandle);
                                stateHandler.DoState(eState.STATE_DOWNLOADINGHEADSET_FAIL);
                                return;
                            }
                            //	Pointer to start of program data

                            Progress = (byte)((((iFileLen - 256) + (r * Common.PACKLEN)) * c) * 100);
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        }

                        fin.Close();
                        br.Close();
                        Progress = 100;
                        stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        System.Threading.Thread.Sleep(100);
                        // Leads through HandleUpdaterEvent to STATE_VERIFYHEADSET_DATA.
                        stateHandler.DoEvent(eEvent.EVENT_VERIFYHEADSETFW_START);
                    }
                    break;

                // Reads back every packet, header included, through the handle left open by the
                // download and compares it with FW.bin. Unlike the download states it catches
                // exceptions: the file and handle are closed, the message is shown and
                // STATE_VERIFY_FAIL is set.
                case eState.STATE_VERIFY_DATA:
                    {
                        FileStream fin = null;
                        try
                        {
                            Progress = 0;
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                            BinaryReader br;
                            //	read file
                            fin = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                            br = new BinaryReader(fin);
                            fin.Position = 0;		//	Go to start of the file
                            writedata = new byte[Common.PACKLEN];
                            readdata = new byte[Common.PACKLEN];
                            Pointer = 0;	//	Pointer to start of user data
                            FileSize = fin.Length;
                            float c = 1.0F / (FileSize - 1 - Pointer);
                            err_status = Status.Status_FAILURE;
                            int Tries = MAX_TRIES;
                            bool isMatched = false;

                            iFileLen = Common.FileLen;
                            iTotalLines = (int)(iFileLen / Common.PACKLEN);
                            if ((iFileLen % Common.PACKLEN) > 0)
                                iTotalLines++;

                            // Verification walks the packets in file order from 0, since by now
                            // the header is in place.
                            for (r = 0; r < iTotalLines; r++)
                            {
                                writedata = br.ReadBytes(Common.PACKLEN);
                                err_status = Status.Status_FAILURE;
                                Tries = MAX_TRIES;
                                // A read is retried only when its status is negative. A successful
                                // read with different bytes leaves the loop with isMatched false
                                // and fails verification without another read. The comparison runs
                                // over writedata.Length, which is shorter than PACKLEN when
                                // ReadBytes reaches the end of the file.
                                while (((int)err_status < 0) && Tries-- > 0)
                                {
                                    Array.Clear(readdata, 0, Common.PACKLEN);
                                    // readdata is cleared before each attempt, so bytes from an
                                    // earlier packet cannot remain in it.
                                    err_status = device.ReadSerialMEM(device.avdonglehandle, Common.DONGLERAMADDR, Common.DONGLEInteralMEMADDR,
                                       (UInt32)(r * Common.PACKLEN), Common.PACKLEN, readdata);
                                    if (err_status == Status.Status_SUCCESS)
                                    {
                                        isMatched = true;
                                        for (int i = 0; i < writedata.Length; i++)
                                        {
                                            if (writedata[i] != readdata[i])
                                            {
                                                isMatched = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (((int)err_status < 0) || !isMatched)
                                {
                                    fin.Close();
                                    br.Close();
                                    device.ResetDevice(device.avdonglehandle);
                                    device.CloseHandle(device.avdonglehandle);
                                    stateHandler.DoState(eState.STATE_VERIFY_FAIL);
                                    return;
                                }
                                Progress = (byte)(((r * Common.PACKLEN) - Pointer) * c * 100);
                                // Progress here includes the header: with c = 1/4096 and a packet
                                // length of 16, r = 128 gives 2048 / 4096 * 100 = 50.
                                stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                            }
                            fin.Close();
                            br.Close();
                            Progress = 100;
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                            // After a 1 second pause the dongle is reset and its handle closed; on
                            // success this is where the handle opened in STATE_DOWNLOADING_DATA is
                            // released.
                            System.Threading.Thread.Sleep(1000);
                            device.ResetDevice(device.avdonglehandle);
                            device.CloseHandle(device.avdonglehandle);

                            // GetSameVersion is the headset flag that GetDevVer sets. When it is
                            // set, pairing starts at once; otherwise the headset firmware goes
                            // through process, download and verify as well.
                            if (Common.updateInfo.GetSameVersion())
                                stateHandler.DoEvent(eEvent.EVENT_PAIRING_START);
                            else
                                stateHandler.DoEvent(eEvent.EVENT_PROCESSHEADSETFW_START);
                        }
                        catch (System.Exception ex)
                        {
                            // fin is still null if opening FW.bin threw, hence the check.
                            if (fin != null)
                                fin.Close();
                            device.CloseHandle(device.avdonglehandle);
                            MessageBox.Show(ex.Message);
                            stateHandler.DoState(eState.STATE_VERIFY_FAIL);
                        }
                    }
                    break;

                // Headset twin of STATE_VERIFY_DATA through avheadsethandle; on success it always
                // goes on to EVENT_PAIRING_START.
                case eState.STATE_VERIFYHEADSET_DATA:
                    {
                        FileStream fin = null;
                        try
                        {
                            Progress = 0;
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                            BinaryReader br;
                            //	read file
                            fin = new FileStream(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", FileMode.Open);
                            br = new BinaryReader(fin);
                            fin.Position = 0;		//	Go to start of the file
                            writedata = new byte[Common.PACKLEN];
                            readdata = new byte[Common.PACKLEN];
                            Pointer = 0;	//	Pointer to start of user data
                            FileSize = fin.Length;
                            float c = 1.0F / (FileSize - 1 - Pointer);
                            err_status = Status.Status_FAILURE;
                            int Tries = MAX_TRIES;
                            bool isMatched = false;

                            iFileLen = Common.FileLen;
                            iTotalLines = (int)(iFileLen / Common.PACKLEN);
                            if ((iFileLen % Common.PACKLEN) > 0)
                                iTotalLines++;

                            for (r = 0; r < iTotalLines; r++)
                            {
                                writedata = br.ReadBytes(Common.PACKLEN);
                                err_status = Status.Status_FAILURE;
                                Tries = MAX_TRIES;
                                while (((int)err_status < 0) && Tries-- > 0)
                                {
                                    Array.Clear(readdata, 0, Common.PACKLEN);
                                    err_status = device.ReadSerialMEM(device.avheadsethandle, Common.HEADSETRAMADDR, Common.HEADSETInternalMEMADDR,
                                       (UInt32)(r * Common.PACKLEN), Common.PACKLEN, readdata);
                                    if (err_status == Status.Status_SUCCESS)
                                    {
                                        isMatched = true;
                                        for (int i = 0; i < writedata.Length; i++)
                                        {
                                            if (writedata[i] != readdata[i])
                                            {
                                                isMatched = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (((int)err_status < 0) || !isMatched)
                                {
                                    fin.Close();
                                    br.Close();
                                    device.ResetDevice(device.avheadsethandle);
                                    device.CloseHandle(device.avheadsethandle);
                                    stateHandler.DoState(eState.STATE_VERIFYHEADSET_FAIL);
                                    return;
                                }
                                Progress = (byte)(((r * Common.PACKLEN) - Pointer) * c * 100);
                                stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                            }
                            fin.Close();
                            br.Close();
                            Progress = 100;
                            stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                            System.Threading.Thread.Sleep(1000);
                            device.ResetDevice(device.avheadsethandle);
                            device.CloseHandle(device.avheadsethandle);

                            //notice headset must do pair
                            stateHandler.DoEvent(eEvent.EVENT_PAIRING_START);
                        }
                        catch (System.Exception ex)
                        {
                            if (fin != null)
                                fin.Close();
                            device.CloseHandle(device.avheadsethandle);
                            MessageBox.Show(ex.Message);
                            stateHandler.DoState(eState.STATE_VERIFYHEADSET_FAIL);
                        }
                    }
                break;

                // Runs checkpairdevver on a new thread and spins in an empty loop until it stops,
                // so this handler does not return until both versions are read or the passes run
                // out; STATE_CHECKVER_PAIRDEVEND follows either way.
                case eState.STATE_CHECKVER_PAIRDEV:
                    Thread checkDevicevType = new Thread(checkpairdevver);
                    checkDevicevType.Start();
                    do
                    {
                    }
                    while (checkDevicevType.ThreadState != System.Threading.ThreadState.Stopped);
                    stateHandler.DoState(eState.STATE_CHECKVER_PAIRDEVEND);
                    break;

                // Runs Pairing on a new thread and, every 100 ms until it stops, raises
                // EVENT_UPDATE_PROGRESS so the milestones Pairing sets in Progress are reported;
                // pairresult is read only after the thread has stopped.
                case eState.STATE_PAIRING_DEV:
                    Progress = 0;
                    Thread startpairingdev = new Thread(Pairing);
                    startpairingdev.Start();
                    while (startpairingdev.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        System.Threading.Thread.Sleep(100);
                        stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                    }
                    if (pairresult)
                    {
                        Progress = 100;
                        stateHandler.DoEvent(eEvent.EVENT_UPDATE_PROGRESS);
                        stateHandler.DoEvent(eEvent.EVENT_UPDATE_END);
                    }
                    else
                        stateHandler.DoState(eState.STATE_PAIRING_FAIL);
                    break;

                // The fail and end states need no work in this class, so their cases only break.
                case eState.STATE_DOWNLOADING_FAIL:
                    break;
                
                case eState.STATE_DOWNLOADINGHEADSET_FAIL:
                    break;
                
                case eState.STATE_VERIFYHEADSET_FAIL:
                    break;

                case eState.STATE_CHECKVER_PAIRDEVEND:
                    break;

                case eState.STATE_PAIRING_FAIL:
                    break;

                case eState.STATE_UPDATE_END:
                    break;
                    
                case eState.STATE_FAILED:
                    break;
            }
        }

        /// <summary>
        /// Runs on initdllthread; the result lands in loadvmidllpass, which EVENT_INIT_DLL reads
        /// after the thread stops.
        /// </summary>
        private void InitVMIDLL()
        {
            loadvmidllpass = device.initAVDLL();
        }

        Thread initdllthread;
        bool loadvmidllpass = false;

        /// <summary>
        /// Maps each event raised by stateHandler to its next step. It does a few steps inline:
        /// loading the native library and probing devices, reading versions, and processing
        /// firmware before each download. Most cases only call DoState for a state that
        /// HandleStateEvent handles, and events with nothing to do here only break.
        /// </summary>
        private void HandleUpdaterEvent(object sender, UpdaterEvent evt)
        {
            eEvent evtId = evt.Get();

            Trace.WriteLine(string.Format("DeviceUpdater event: {0}.", evtId.ToString()));
            Logger.getInstance().writeLog(string.Format("DeviceUpdater: {0}.", evtId.ToString()), 1);
            switch (evtId)
            {
                // Loads the native library on a separate thread and checks its state once a second
                // until it stops.
                case eEvent.EVENT_INIT_DLL:
                    initdllthread = new Thread(InitVMIDLL);
                    initdllthread.Start();
                    while (initdllthread.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    // Each device is probed with mode 2 and closed again. A connect event is
                    // raised for each one found, dongle first, and EVENT_WAITING_DEVCONNECT only
                    // when neither is found. Each probe that finds nothing takes three 1 second
                    // sleeps, so two absent devices add about 6 seconds.
                    bool d = false, h = false;
                    if (loadvmidllpass)
                    {
                        d = opendev(false, 2);
                        if (d)
                        {
                            device.CloseHandle(device.avdonglehandle);
                        }
                        h = opendev(true, 2);
                        if (h)
                        {
                            device.CloseHandle(device.avheadsethandle);
                        }
                        if (d)
                        {
                            stateHandler.DoEvent(eEvent.EVENT_DONGLE_CONNECT);
                        }
                        if (h)
                        {
                            stateHandler.DoEvent(eEvent.EVENT_HEADSET_CONNECT);
                        }
                        if (!d && !h)
                        {
                            stateHandler.DoEvent(eEvent.EVENT_WAITING_DEVCONNECT);
                        }
                        break;
                    }
                    else
                    {
                        // If loading fails, a message is shown and EVENT_INITDLL_END is raised,
                        // whose case here only breaks.
                        MessageBox.Show("hostapi_vmi.dll lost or broken");
                        stateHandler.DoEvent(eEvent.EVENT_INITDLL_END);
                        break;
                    }
                case eEvent.EVENT_VERSION_CURRENT:
                    // Dongle first, then headset. Only the headset call raises STATE_GETFWVER_END,
                    // and a dongle failure raises STATE_GETFWVER_FAIL while the headset read still
                    // runs.
                    GetDevVer(false);
                    GetDevVer(true);
                    break;
                
                case eEvent.EVENT_PROCESSFW_START:
                    {
                        // ProcessFWData(false) runs after STATE_PROCESSING_DATA is raised; false
                        // switches to STATE_PROCESSINGDATA_FAIL, and true chains to
                        // EVENT_PROGRAMFW_START and so to STATE_DOWNLOADING_DATA.
                        stateHandler.DoState(eState.STATE_PROCESSING_DATA);
                        bool downloadstep1 = device.ProcessFWData(false);
                        if (!downloadstep1)
                        {
                            stateHandler.DoState(eState.STATE_PROCESSINGDATA_FAIL);
                            break;
                        }
                        else
                        {
                            stateHandler.DoEvent(eEvent.EVENT_PROGRAMFW_START);
                        }
                        break;
                    }

                case eEvent.EVENT_PROCESSHEADSETFW_START:
                    {
                        // Headset version of the step above, reached from STATE_VERIFY_DATA when
                        // the headset same-version flag is not set.
                        stateHandler.DoState(eState.STATE_PROCESSINGHEADSET_DATA);
                        bool downloadstep1 = device.ProcessFWData(true);
                        if (!downloadstep1)
                        {
                            stateHandler.DoState(eState.STATE_PROCESSINGHEADSETDATA_FAIL);
                            break;
                        }
                        else
                        {
                            stateHandler.DoEvent(eEvent.EVENT_PROGRAMHEADSETFW_START);
                        }
                        break;
                    }

                case eEvent.EVENT_PROGRAMFW_START:
                    stateHandler.DoState(eState.STATE_DOWNLOADING_DATA);
                    break;

                case eEvent.EVENT_PROGRAMHEADSETFW_START:
                    stateHandler.DoState(eState.STATE_DOWNLOADINGHEADSET_DATA);
                    break;

                case eEvent.EVENT_VERIFYFW_START:
                    stateHandler.DoState(eState.STATE_VERIFY_DATA);
                    break;

                case eEvent.EVENT_VERIFYHEADSETFW_START:
                    stateHandler.DoState(eState.STATE_VERIFYHEADSET_DATA);
                    break;

                // Pairing starts with the version check in STATE_CHECKVER_PAIRDEV, not with
                // STATE_PAIRING_DEV.
                case eEvent.EVENT_PAIRING_START:
                    stateHandler.DoState(eState.STATE_CHECKVER_PAIRDEV);
                    break;

                case eEvent.EVENT_INITDLL_END:
                    break;

                case eEvent.EVENT_WAITING_DEVCONNECT:
                    break;
                    
                case eEvent.EVENT_HEADSET_CONNECT:
                    break;
                    
                case eEvent.EVENT_HEADSET_REMOVED:
                    break;
                    
                case eEvent.EVENT_DONGLE_CONNECT:
                    break;
                    
                case eEvent.EVENT_DONGLE_REMOVED:
                    break;
                    
                case eEvent.EVENT_UPDATE_START:
                    break;

            }
        }

        /// <summary>
        /// Logs every connect and disconnect. A connect of known headset or dongle ids, normal or
        /// BL, raises the matching connect event, but only while the current state is ordered
        /// before STATE_PAIRING_DEV, which relies on the declaration order of eState. Disconnects
        /// are only logged. The ids compared are the fields cached in the constructor.
        /// </summary>
        private void HandleDeviceListenerEvent(object sender, DeviceListenerEvent e)
        {
            if (e.IsConnected())
                Logger.getInstance().writeLog("Device: " + e.GetVidPid().GetVID() + " " + e.GetVidPid().GetPID() + " Connnect", 1);
            else
                Logger.getInstance().writeLog("Device: " + e.GetVidPid().GetVID() + " " + e.GetVidPid().GetPID() + " disConnnect", 1);
            Logger.getInstance().writeLog("State: " + stateHandler.GetCurState(), 1);

            if ((deviceVidPid == e.GetVidPid()) || (blVidPid == e.GetVidPid()))
            {
                if (e.IsConnected())
                {
                    if (stateHandler.GetCurState() < eState.STATE_PAIRING_DEV)
                    {
                        stateHandler.DoEvent(eEvent.EVENT_HEADSET_CONNECT);
                    }
                }
            }
            else if ((dongleblVidPid == e.GetVidPid()) || (dongleVidPid == e.GetVidPid()))
            {
                Logger.getInstance().writeLog("Device change is detect.", 1);
                if (e.IsConnected())
                {
                    if (stateHandler.GetCurState() < eState.STATE_PAIRING_DEV)
                    {
                        stateHandler.DoEvent(eEvent.EVENT_DONGLE_CONNECT);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a dongle handle (headset false) or a headset handle. Mode 0 uses the normal ids,
        /// mode 1 the BL ids, and mode 2 tries normal and then BL within each pass; any other mode
        /// opens nothing and returns false after 3 seconds. Callers then use avdonglehandle or
        /// avheadsethandle and close it.
        /// </summary>
        private bool opendev(bool headset, int devdetect)
        {
            bool result = false;
            Int32 times = 3;
            ulong deviceVidPid = 0;
            ulong blVidPid = 0;
            if (headset)
            {
                // The ids are joined as text and parsed as hexadecimal, so VID 1234 and PID ABCD
                // become 0x1234ABCD; Common.updateInfo is read on every call.
                deviceVidPid = Convert.ToUInt64(Common.updateInfo.GetVID()+Common.updateInfo.GetPID(), 16);
                blVidPid = Convert.ToUInt64(Common.updateInfo.GetHeadsetBLVID() + Common.updateInfo.GetHeadsetBLPID(), 16);
            }
            else
            {
                deviceVidPid = Convert.ToUInt64(Common.updateInfo.GetDongleVID() + Common.updateInfo.GetDonglePID(), 16);
                blVidPid = Convert.ToUInt64(Common.updateInfo.GetDongleBLVID() + Common.updateInfo.GetDongleBLPID(), 16);
            }

            // Up to 3 passes, each starting with a 1 second sleep, so a first-try success costs 1
            // second and a complete miss costs 3; OpenAVDEV results above 0 count as success.
            while (times > 0)
            {
                System.Threading.Thread.Sleep(1000);

                if (devdetect == 0)
                {
                    int result1 = device.OpenAVDEV(deviceVidPid, headset);
                    if (result1 > 0)
                    {
                        result = true;
                        break;
                    }
                }
                else if (devdetect == 1)
                {
                    int result1 = device.OpenAVDEV(blVidPid, headset);
                    if (result1 > 0)
                    {
                        result = true;
                        break;
                    }
                }
                else if (devdetect == 2)
                {
                    //for either case
                    int result1 = device.OpenAVDEV(deviceVidPid, headset);
                    if (result1 > 0)
                    {
                        result = true;
                        break;
                    }

                    result1 = device.OpenAVDEV(blVidPid, headset);
                    if (result1 > 0)
                    {
                        result = true;
                        break;
                    }
                }

                times--;
            }
            return result;
        }

        /// <summary>
        /// Reads one device's firmware version with its normal ids, stores it in Common.updateInfo,
        /// and sets that device's same-version flag when the target from GetFirmwareVersion is not
        /// greater. A device that opens only with BL ids is closed without a version read. One that
        /// opens with neither shows a message and raises STATE_GETFWVER_FAIL.
        /// </summary>
        private void GetDevVer(bool headset)
        {
            if (opendev(headset, 0))
            {
                ushort curVer = 0;
                ushort tgVer = 0;
                int retryTimes = 0;
                // Up to 5 reads, 1 second apart after the first, while the result is 255, stopping
                // early when Common.fExiting is set; a final 255 raises STATE_GETFWVER_FAIL and
                // closes the handle.
                do
                {
                    if (retryTimes > 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    if (Common.fExiting)
                        break;

                    if (headset)
                        curVer = device.GetFirmwareVer(device.avheadsethandle);
                    else
                        curVer = device.GetFirmwareVer(device.avdonglehandle);
                    retryTimes++;

                } while (curVer == 255 && retryTimes < 5);

                if (curVer == 255)
                {
                    stateHandler.DoState(eState.STATE_GETFWVER_FAIL);
                    if (headset)
                        device.CloseHandle(device.avheadsethandle);
                    else
                        device.CloseHandle(device.avdonglehandle);
                    return;
                }

                if (headset)
                    Common.updateInfo.SetCurFirmwareVersion(curVer);
                else
                    Common.updateInfo.SetCurDongleFirmwareVersion(curVer);

                tgVer = Common.updateInfo.GetFirmwareVersion();
                Logger.getInstance().writeLog(string.Format("Current version: {0}, Target: {1}.", curVer, tgVer), 1);

                // Both devices are compared with the same target: with target 12, a current 12 or
                // 15 sets the flag and 11 does not. The flag is only set here, never cleared.
                if (tgVer <= curVer)
                {
                    if (headset)
                        Common.updateInfo.SetSameVersion(true);
                    else
                        Common.updateInfo.SetDongleSameVersion(true);
                }

                if (headset)
                    device.CloseHandle(device.avheadsethandle);
                else
                    device.CloseHandle(device.avdonglehandle);

                // STATE_GETFWVER_END is raised only for the headset, after its handle is closed.
                if (headset)
                    stateHandler.DoState(eState.STATE_GETFWVER_END);
            }
            else if (opendev(headset, 1))
            {
                if (headset)
                    device.CloseHandle(device.avheadsethandle);
                else
                    device.CloseHandle(device.avdonglehandle);

                if (headset)
                    stateHandler.DoState(eState.STATE_GETFWVER_END);
            }
            else
            {
                if (headset)
                    MessageBox.Show("Please check headset is plugged in.");
                else
                    MessageBox.Show("Please check dongle is plugged in.");
                stateHandler.DoState(eState.STATE_GETFWVER_FAIL);
            }
        }

        /// <summary>
        /// Raises EVENT_UPDATE_START, whose case in HandleUpdaterEvent only breaks.
        /// </summary>
        private void OnUpdateButton()
        {
            stateHandler.DoEvent(eEvent.EVENT_UPDATE_START);
        }
    }
}

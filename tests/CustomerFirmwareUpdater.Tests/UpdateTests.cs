/*
 * Each test writes its own device settings with Devices.Use, starts the program on the shared UI
 * thread through RunningProgram, presses Update and then polls window state, label text and the
 * log. Device memory is checked afterwards by reading it back through DeviceInterface. Log checks
 * only see text written after the log length recorded at the test's start, so lines from earlier
 * tests do not count. One test drives StateHandler and DeviceUpdater directly on the UI thread
 * without the program's windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace CustomerFirmwareUpdater.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Device ids given to OpenAVDEV by Memory: the dongle is opened with headset false, the
        /// headset with true.
        /// </summary>
        private const ulong Dongle = 0x1A2B0202;
        private const ulong Headset = 0x1A2B0101;

        /// <summary>
        /// The first bytes of a stand-in device's memory, read through the program's own wrapper.
        /// </summary>
        private static byte[] Memory(ulong id, bool headset, int length)
        {
            DeviceInterface device = new DeviceInterface();
            // A fresh handle is opened for each read and closed again afterwards; a failed read
            // fails the test instead of returning the zeroed buffer.
            int handle = device.OpenAVDEV(id, headset);
            byte[] data = new byte[length];
            Assert.Equal(Status.Status_SUCCESS, device.ReadSerialMEM(handle, 0, 0, 0, (ushort)length, data));
            device.CloseHandle(handle);
            return data;
        }

        /// <summary>
        /// Polls every 100 ms for up to the given seconds; true only once the current window is the
        /// END window and it shows the headset at version 14.
        /// </summary>
        private static bool EndWindowShows(RunningProgram program, int seconds)
        {
            return RunningProgram.Wait(() =>
            {
                // appContextDevice makes the END window current before it shows it.
                Form window = program.Window;
                // IsHandleCreated is checked before Text, because Text calls Invoke on the window,
                // which needs a handle; && skips the call until the handle exists.
                return window is frmDeviceUpdaterEND && window.IsHandleCreated && program.Text("labelHeadsetCurFWver") == "Headset: 14";
            }, seconds);
        }

        private static int Count(string log, string line)
        {
            // Escaping makes dots and other characters in the log line match literally; matches do
            // not overlap.
            return Regex.Matches(log, Regex.Escape(line)).Count;
        }

        [Fact]
        public void UpdateWritesBothDevicesPairsThemAndOpensTheEndWindow()
        {
            // No changes, so both devices start from the sample settings with fresh memory.
            Devices.Use();
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                Assert.True(EndWindowShows(program, 90));
                Assert.Equal("Dongle: 14", program.Text("labelDongleVer"));
                // All 1024 bytes must equal the sample firmware file, parsed from one hex byte per
                // line.
                Assert.Equal(Devices.Firmware("dongle_fw.txt"), Memory(Dongle, false, 1024));
                Assert.Equal(Devices.Firmware("headset_fw.txt"), Memory(Headset, true, 1024));
            }
        }

        [Fact]
        public void AHeadsetAtTheTargetVersionIsPairedAfterTheDongleWithoutBeingWritten()
        {
            Devices.Use("headset_version=14");
            // The log's current length is the offset from which Log(logStart) returns only this
            // test's lines.
            int logStart = RunningProgram.Log().Length;
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                Assert.True(EndWindowShows(program, 60));
                Assert.Equal(Devices.Firmware("dongle_fw.txt"), Memory(Dongle, false, 1024));
                // Only the first four bytes are read; they still hold version 14 followed by
                // zeros.
                Assert.Equal(new byte[] { 14, 0, 0, 0 }, Memory(Headset, true, 4));
                Assert.DoesNotContain("EVENT_PROCESSHEADSETFW_START", RunningProgram.Log(logStart));
                // The headset is not written, yet pairing still happens after the dongle is
                // written.
                Assert.Contains("STATE_PAIRING_DEV", RunningProgram.Log(logStart));
            }
        }

        [Fact]
        public void DevicesAtTheTargetVersionAreNotWrittenAgain()
        {
            Devices.Use("dongle_version=14", "headset_version=14");
            int logStart = RunningProgram.Log().Length;
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                Assert.True(EndWindowShows(program, 20));
                Assert.Equal(new byte[] { 14, 0, 0, 0 }, Memory(Dongle, false, 4));
                Assert.Equal(new byte[] { 14, 0, 0, 0 }, Memory(Headset, true, 4));
                // With neither device written there is no pairing state at all.
                Assert.DoesNotContain("STATE_PAIRING_DEV", RunningProgram.Log(logStart));
            }
        }

        [Fact]
        public void TheEndWindowShowsBothVersionsMovesWithTheMouseAndCloseEndsTheProgram()
        {
            Devices.Use("dongle_version=14", "headset_version=14");
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                Assert.True(EndWindowShows(program, 20));
                Assert.Equal("Dongle: 14", program.Text("labelDongleVer"));
                Form window = program.Window;
                // OnMouseDown and OnMouseMove are protected, so they are reached through
                // reflection.
                Point before = program.On(() => window.Location);
                MethodInfo mouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo mouseMove = typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);

                Point after = program.On(() =>
                {
                    // A press at (10, 5) followed by a move to (30, 8) with the left button held
                    // is a drag of (20, 3), so the window is expected at before.X + 20, before.Y +
                    // 3.
                    mouseDown.Invoke(window, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 5, 0) });
                    mouseMove.Invoke(window, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 30, 8, 0) });
                    return window.Location;
                });
                Assert.Equal(new Point(before.X + 20, before.Y + 3), after);

                program.Click("buttonClose");
                // Close must end the message loop within 5 seconds.
                Assert.True(program.Ends(5));
            }
        }

        [Fact]
        public void AThemedEndWindowLeavesTheThemesFontsUsable()
        {
            // The window is made on the UI thread directly, without starting the program; Wait
            // rethrows a failed assertion.
            UiThread.Start(() =>
            {
                Theme theme = new Theme { DefaultFont = new Font(FontFamily.GenericSansSerif, 9), CustomFont = new Font(FontFamily.GenericSerif, 12) };
                using (frmDeviceUpdaterEND window = new frmDeviceUpdaterEND(theme))
                {
                    Assert.True(window.Controls["labelHeader"].Font.GetHeight() > 0);
                    Assert.True(window.Controls["label1"].Font.GetHeight() > 0);
                    // The theme's own font is checked as well as the fonts of the window's labels.
                    Assert.True(theme.DefaultFont.GetHeight() > 0);
                }
            }).Wait();
        }

        [Fact]
        public void AVersionThatCannotBeReadFailsTheRoundAndStartsNothing()
        {
            Devices.Use("dongle_version=255");
            int logStart = RunningProgram.Log().Length;
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                // The headset's check goes on after the dongle's has failed.
                Assert.True(RunningProgram.Wait(() => RunningProgram.Log(logStart).Contains("DeviceUpdater state: STATE_GETFWVER_END."), 30));
                // After the failed check Update is offered again.
                Assert.True(program.UpdateOffered());
                Assert.StartsWith("The firmware version could not be read", program.Text("labelStatus"));
                Assert.True(Common.updateInfo.IsUpdateFailed());
                // "EVENT_PROCESS" matches both the dongle's and the headset's processing events,
                // so neither may appear.
                Assert.DoesNotContain("EVENT_PROCESS", RunningProgram.Log(logStart));
            }
        }

        [Fact]
        public void AFailedDownloadIsTriedAgainUntilTheRetriesRunOut()
        {
            // The returned settings path gives the folder in which big_fw.txt is written.
            string conf = Devices.Use("dongle_fw=big_fw.txt");
            // One packet more than the dongle's 64 KiB of memory holds.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(conf), "big_fw.txt"), Enumerable.Repeat("0E", 65536 + 16));
            int logStart = RunningProgram.Log().Length;
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                // Waits until STATE_FAILED has been logged exactly once.
                Assert.True(RunningProgram.Wait(() => Count(RunningProgram.Log(logStart), "DeviceUpdater state: " + eState.STATE_FAILED + ".") == 1, 60));
                string log = RunningProgram.Log(logStart);
                // Each try logs one start and one download failure, so both counts must equal
                // RETRY_TIMES.
                Assert.Equal((int)UpdateInfo.RETRY_TIMES, Count(log, "DeviceUpdater: EVENT_PROCESSFW_START."));
                Assert.Equal((int)UpdateInfo.RETRY_TIMES, Count(log, "DeviceUpdater state: STATE_DOWNLOADING_FAIL."));
                Assert.DoesNotContain("EVENT_PROCESSHEADSETFW_START", log);
                // The status text may change a little after the failed state is logged, hence the
                // short poll.
                Assert.True(RunningProgram.Wait(() => program.Text("labelStatus") == "The update failed. Press Update to try again.", 5));
                Assert.True(program.UpdateOffered());
            }
        }

        [Fact]
        public void ClosingTheWindowDuringTheVersionCheckStopsItAndStartsNothing()
        {
            Devices.Use("headset_version=255");
            int logStart = RunningProgram.Log().Length;
            using (RunningProgram program = RunningProgram.PressUpdate())
            {
                // The version check must be under way, with a current version of 12 logged, before
                // Close is pressed.
                Assert.True(RunningProgram.Wait(() => RunningProgram.Log(logStart).Contains("Current version: 12"), 10));
                Stopwatch sinceClose = Stopwatch.StartNew();

                program.Click("buttonClose");

                Assert.True(program.Ends(5));
                Assert.True(Common.fExiting);
                // The check still logs one of its STATE_GETFWVER_ states after Close, which ends
                // it.
                Assert.True(RunningProgram.Wait(() => RunningProgram.Log(logStart).Contains("DeviceUpdater state: STATE_GETFWVER_"), 5));
                // Counted from just before Close, the check must end in under 3 seconds.
                Assert.True(sinceClose.Elapsed.TotalSeconds < 3);
                Assert.DoesNotContain("EVENT_PROCESS", RunningProgram.Log(logStart));
            }
        }

        [Fact]
        public void AFailedHeadsetVerifyRaisesTheHeadsetsFailStateUntilTheUpdaterUnsubscribes()
        {
            // Run on the UI thread because the updater's timer and windows live there; Wait
            // rethrows the assertion failures.
            UiThread.Start(HeadsetVerifyFails).Wait();
        }

        private static void HeadsetVerifyFails()
        {
            Devices.Use();
            Common.updateInfo = new UpdateInfo("1A2B", "0101", "", "", "", "", 12, 14, "1A2B", "0202", "1A2B", "0F01", "1A2B", "0F02");
            // The program's path: the test host's ApplicationBase has no closing slash.
            File.WriteAllBytes(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "FW.bin", new byte[16]);
            // Must match the 16 bytes written to FW.bin above.
            Common.FileLen = 16;
            StateHandler states = new StateHandler();
            DeviceInterface device = new DeviceInterface();
            DeviceUpdater updater = new DeviceUpdater(ref states, ref device);
            DeviceListener listener = new DeviceListener();
            // The new listener's timer is stopped so it does not tick on into later tests.
            RunningProgram.StopListening(listener);
            updater.SubscribeEvents(ref listener);
            List<eState> seen = new List<eState>();
            // Records every state StateHandler raises, in order.
            states.RaiseStateEvent += (sender, e) => seen.Add(e.Get());

            // No headset handle is open, so the read-back fails.
            states.DoState(eState.STATE_VERIFYHEADSET_DATA);

            Assert.Contains(eState.STATE_VERIFYHEADSET_FAIL, seen);
            // The headset's own fail state is raised, not the general verify failure.
            Assert.DoesNotContain(eState.STATE_VERIFY_FAIL, seen);

            // Once unsubscribed, the updater no longer runs the states.
            updater.UnsubscribeEvents(ref listener);
            seen.Clear();
            states.DoState(eState.STATE_VERIFYHEADSET_DATA);
            // Only the state passed to DoState is raised; the updater adds no further state.
            Assert.Equal(eState.STATE_VERIFYHEADSET_DATA, Assert.Single(seen));
        }
    }
}

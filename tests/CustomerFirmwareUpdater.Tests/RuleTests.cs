using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CustomerFirmwareUpdater.Tests
{
    public class RuleTests
    {
        [Fact]
        public void VidPidsAreEqualByValueIgnoringCase()
        {
            Assert.True(new Common.VidPid("1a2b", "0f01") == new Common.VidPid("1A2B", "0F01"));
            Assert.True(new Common.VidPid("1A2B", "0F01") != new Common.VidPid("1A2B", "0F02"));
            Assert.False(new Common.VidPid("1A2B", "0F01") == null);
        }

        [Fact]
        public void TheListenerRaisesOneEventForEachIdThatComesOrGoes()
        {
            UiThread.Start(ListenerRaisesOneEventForEachIdThatComesOrGoes).Wait();
        }

        private static void ListenerRaisesOneEventForEachIdThatComesOrGoes()
        {
            string conf = Devices.Use("dongle=absent");
            Common.updateInfo = new UpdateInfo("1A2B", "0101", "", "", "", "", 12, 14, "1A2B", "0202", "1A2B", "0F01", "1A2B", "0F02");
            List<DeviceListenerEvent> events = new List<DeviceListenerEvent>();
            DeviceListener listener = new DeviceListener();
            listener.RaiseDeviceEvent += (sender, e) => events.Add(e);
            Pump(1500);
            Assert.Empty(events);

            Devices.Change(conf, "dongle=normal");
            Pump(1500);
            Assert.Single(events);
            Assert.True(events[0].GetVidPid() == new Common.VidPid("1A2B", "0202") && events[0].IsConnected());

            events.Clear();
            Devices.Change(conf, "dongle=bootloader");
            Pump(1500);
            Assert.Equal(2, events.Count);
            Assert.Contains(events, e => e.GetVidPid() == new Common.VidPid("1A2B", "0202") && !e.IsConnected());
            Assert.Contains(events, e => e.GetVidPid() == new Common.VidPid("1A2B", "0F02") && e.IsConnected());
            RunningProgram.StopListening(listener);
        }

        private static void Pump(int milliseconds)
        {
            for (int waited = 0; waited < milliseconds; waited += 50)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void TheLanguageFallsBackToTheCurrentUICulture()
        {
            CLocalization localization = CLocalization.getInstance();
            localization.retrieveRegistry("NoSuchProduct");
            Assert.Equal(CultureInfo.CurrentUICulture, localization.getCulture());

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixtelin\LanguageTest"))
            {
                key.SetValue("Language", "no-such-culture");
            }
            try
            {
                localization.retrieveRegistry("LanguageTest");
                Assert.Equal(CultureInfo.CurrentUICulture, localization.getCulture());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Ixtelin\LanguageTest");
            }
        }
    }
}

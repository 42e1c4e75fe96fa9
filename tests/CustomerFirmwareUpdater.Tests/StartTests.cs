using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CustomerFirmwareUpdater.Tests
{
    public class StartTests
    {
        private static readonly Type Program = typeof(appContextDevice).Assembly.GetType("CustomerFirmwareUpdater.Program");

        [Fact]
        public void StartSetsTheSavedLanguageAndOffersUpdateForTheFoundDevices()
        {
            Devices.Use("product=StartTest");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixtelin\StartTest"))
            {
                key.SetValue("Language", "fr-FR");
            }
            try
            {
                using (RunningProgram program = new RunningProgram())
                {
                    Assert.IsType<frmDeviceUpdaterStep1>(program.Window);
                    Assert.Equal("fr-FR", program.UICulture.Name);
                    Assert.True(RunningProgram.Wait(program.UpdateOffered, 20));
                    Assert.StartsWith("Dongle and headset found.", program.Text("labelStatus"));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Ixtelin\StartTest");
            }
        }

        [Fact]
        public void ASecondInstanceOfTheSameProductIsRefused()
        {
            Devices.Use("product=InstanceTest");
            MethodInfo checkFirstInstance = Program.GetMethod("CheckFirstInstance", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo deviceMutex = Program.GetField("deviceMutex", BindingFlags.NonPublic | BindingFlags.Static);

            Assert.True((bool)checkFirstInstance.Invoke(null, null));
            Mutex first = (Mutex)deviceMutex.GetValue(null);
            Assert.False((bool)checkFirstInstance.Invoke(null, null));

            ((Mutex)deviceMutex.GetValue(null)).Close();
            deviceMutex.SetValue(null, null);
            first.ReleaseMutex();
            first.Close();
        }

        [Fact]
        public void PluggingTheDongleInWhileTheWindowWaitsOffersUpdate()
        {
            string conf = Devices.Use("dongle=absent", "headset=absent");
            int logStart = RunningProgram.Log().Length;
            using (RunningProgram program = new RunningProgram())
            {
                Assert.True(RunningProgram.Wait(() => program.Text("labelStatus").StartsWith("Waiting"), 30));
                Assert.False(program.UpdateOffered());

                Devices.Change(conf, "dongle=normal");

                Assert.True(RunningProgram.Wait(program.UpdateOffered, 5));
                Assert.StartsWith("Dongle found.", program.Text("labelStatus"));
                Assert.Contains("Device: 1A2B 0202 Connnect", RunningProgram.Log(logStart));
            }
        }

        [Fact]
        public void ClosingTheFirstWindowEndsTheProgramAndLogsTheEnd()
        {
            Devices.Use("product=CloseTest");
            Common.IsExiting = false;
            Common.fExiting = false;
            int logStart = RunningProgram.Log().Length;
            Task main = UiThread.Start(() => Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            Form window = null;
            Assert.True(RunningProgram.Wait(() => (window = Application.OpenForms.OfType<frmDeviceUpdaterStep1>().FirstOrDefault()) != null, 20));
            Assert.True(RunningProgram.Wait(() => RunningProgram.Log(logStart).Contains("EVENT_HEADSET_CONNECT"), 20));

            window.Invoke(new MethodInvoker(((Button)window.Controls["buttonClose"]).PerformClick));

            Assert.True(main.Wait(10000));
            Assert.Empty(Application.OpenForms.OfType<frmDeviceUpdaterEND>());
            Assert.EndsWith("------------------ End ------------------", RunningProgram.Log().TrimEnd());
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The stand-in's settings, Common and the log are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomerFirmwareUpdater.Tests
{
    /// <summary>
    /// Stand-in devices for one test: a settings file of its own, made from the sample with the
    /// given changes, so that both devices start with fresh memory.
    /// </summary>
    internal static class Devices
    {
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HeadsetDll");

        public static string Use(params string[] changes)
        {
            string folder = Path.Combine(Path.GetTempPath(), "headsetdll-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string conf = Path.Combine(folder, "HeadsetDll.conf");
            File.WriteAllLines(conf, File.ReadAllLines(Path.Combine(Sample, "HeadsetDll.conf"))
                .Select(line => line.EndsWith("_fw.txt") ? line.Replace("=", "=" + Sample + "/") : line));
            foreach (string change in changes)
            {
                Change(conf, change);
            }
            Environment.SetEnvironmentVariable("HEADSETDLL_CONF", conf);
            return conf;
        }

        /// <summary>
        /// Sets one key=value in the settings, as a person editing the file would.
        /// </summary>
        public static void Change(string conf, string setting)
        {
            string key = setting.Split('=')[0] + "=";
            List<string> lines = File.ReadAllLines(conf).Where(line => !line.StartsWith(key)).ToList();
            lines.Add(setting);
            File.WriteAllLines(conf, lines);
        }

        public static byte[] Firmware(string name)
        {
            return File.ReadAllLines(Path.Combine(Sample, name)).Select(line => Convert.ToByte(line, 16)).ToArray();
        }
    }

    /// <summary>
    /// The one thread on which the tests' windows live, as they do in the program. Mono's Windows
    /// Forms ends a message loop only on the thread that first used it, so every window of every
    /// test is made here.
    /// </summary>
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static UiThread()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public static Task Start(Action action)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            work.Add(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }
    }

    /// <summary>
    /// The program as Program.Main runs it: appContextDevice and its windows on the UI thread.
    /// </summary>
    internal sealed class RunningProgram : IDisposable
    {
        private class Context : appContextDevice
        {
            /// <summary>
            /// The UI thread's culture once the program has started (Invoke runs a delegate in
            /// the caller's culture).
            /// </summary>
            public readonly CultureInfo UICulture;

            public Context()
            {
                UICulture = Thread.CurrentThread.CurrentUICulture;
            }

            public Form Window
            {
                get { return currForm; }
            }

            public DeviceListener Listener
            {
                get { return deviceListener; }
            }
        }

        private readonly Task run;
        private Context context;

        public RunningProgram()
        {
            Common.IsExiting = false;
            Common.fExiting = false;
            ManualResetEvent started = new ManualResetEvent(false);
            run = UiThread.Start(() =>
            {
                try
                {
                    context = new Context();
                }
                finally
                {
                    started.Set();
                }
                Application.Run(context);
            });
            started.WaitOne();
            Assert.NotNull(context);
        }

        public Form Window
        {
            get { return context.Window; }
        }

        public CultureInfo UICulture
        {
            get { return context.UICulture; }
        }

        public T On<T>(Func<T> change)
        {
            return (T)Window.Invoke(change);
        }

        public string Text(string control)
        {
            return On(() => Window.Controls[control].Text);
        }

        public void Click(string button)
        {
            On(() => { ((Button)Window.Controls[button]).PerformClick(); return 0; });
        }

        public bool UpdateOffered()
        {
            return On(() => ((MyButton)Window.Controls["buttonUpdate"]).EnabledSet);
        }

        /// <summary>
        /// Whether the program's message loop has ended within the given seconds.
        /// </summary>
        public bool Ends(int seconds)
        {
            return run.Wait(seconds * 1000);
        }

        public void Dispose()
        {
            // Closes the windows without opening the next one, and ends the message loop.
            Common.IsExiting = true;
            if (!run.IsCompleted && !Window.IsDisposed)
                Window.BeginInvoke(new MethodInvoker(Application.ExitThread));
            Assert.True(run.Wait(5000));
            UiThread.Start(() => StopListening(context.Listener)).Wait();
        }

        /// <summary>
        /// Stops a listener's timer, on the UI thread, which it would otherwise go on ticking on
        /// into the next tests.
        /// </summary>
        public static void StopListening(DeviceListener listener)
        {
            ((System.Windows.Forms.Timer)typeof(DeviceListener).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(listener)).Stop();
        }

        /// <summary>
        /// Presses Update once the program offers it.
        /// </summary>
        public static RunningProgram PressUpdate()
        {
            RunningProgram program = new RunningProgram();
            Assert.True(Wait(program.UpdateOffered, 20));
            program.Click("buttonUpdate");
            return program;
        }
        public static bool Wait(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// What the log got since the given length, or in all.
        /// </summary>
        public static string Log(int since = 0)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomerFirmwareUpdater.log");
            if (!File.Exists(path))
                return "";
            using (FileStream log = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(log))
            {
                return reader.ReadToEnd().Substring(since);
            }
        }
    }
}

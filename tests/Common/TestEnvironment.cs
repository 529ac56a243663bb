using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Security.Tests
{
    /// <summary>
    /// Before any test runs: Mono's registry (HKLM) and event log go to a fresh temporary folder,
    /// HKLM starts with the service's shipped default settings, and sound goes to ALSA's null device.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string EventLogPath = Path.Combine(Root, "eventlog");

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            string registry = Path.Combine(Root, "registry");
            CopyTree(Path.Combine(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location), "registry"), registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogPath);
            // With no sound card each beep (KeyProgrammer's, per finished key) holds a pool thread
            // for good; ALSA's null device lets it end.
            File.WriteAllText(Path.Combine(Root, "alsa.conf"), "pcm.!default { type null }\n");
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(Root, "alsa.conf"));
        }

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts every callback (a BackgroundWorker's
        /// progress and completion) to one control, made on the first thread that made a control;
        /// xunit runs each test on some thread, and only that thread pumps the test's messages. A
        /// window test calls this on its own thread first, as a program has its one UI thread.
        /// </summary>
        public static void PostWindowCallbacksToThisThread()
        {
            var control = new System.Windows.Forms.Control();
            control.CreateControl();
            typeof(System.Windows.Forms.WindowsFormsSynchronizationContext)
                .GetField("invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, control);
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}

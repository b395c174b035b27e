using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CalveDex;
using Xunit;

// The service keeps its settings and stores in static state and one folder: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ServiceStartTests
    {
        /// <summary>
        /// Puts the shipped settings file, changed by edit, in the configuration folder for the
        /// test, and puts back what the folder held before.
        /// </summary>
        private static void WithSettings(Func<string, string> edit, Action test)
        {
            string path = EvrerixSettings.ParamsFilePath();
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, edit(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNConfig.xml"))));
            try
            {
                test();
            }
            finally
            {
                if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
            }
        }

        /// <summary>
        /// A datagram to a UDP port that nobody listens on is refused.
        /// </summary>
        private static bool UdpListening(int port)
        {
            using (UdpClient client = new UdpClient())
            {
                client.Connect("127.0.0.1", port);
                client.Client.ReceiveTimeout = 500;
                client.Send(new byte[1], 1);
                try
                {
                    IPEndPoint from = null;
                    client.Receive(ref from);
                }
                catch (SocketException ex)
                {
                    return ex.SocketErrorCode != SocketError.ConnectionRefused;
                }
                return true;
            }
        }

        /// <summary>
        /// Starts a command in the test's folder, where the service exe is.
        /// </summary>
        private static Process Run(string command, string arguments)
        {
            return Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        }

        [Fact]
        public void StartListensOnItsPortsAndStopSavesTheStores()
        {
            WithSettings(s => s, () =>
            {
                DateTime started = DateTime.UtcNow.AddSeconds(-1);
                string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
                Process host = Run("mono-service", "--no-daemon -l:" + lockFile + " PNService.exe");
                try
                {
                    bool listening = false;
                    for (int i = 0; i < 100 && !listening; i++)
                    {
                        Thread.Sleep(100);
                        try { new TcpClient("127.0.0.1", 3000).Close(); listening = true; } catch (SocketException) { }
                    }
                    Assert.True(listening);
                    Assert.True(UdpListening(4005));
                    Assert.True(UdpListening(3000));
                    Assert.True(File.Exists(Path.Combine(EvrerixConst.CommonAppPNDir, "FentevexMobility.db")));
                }
                finally
                {
                    Run("kill", "-TERM " + host.Id).WaitForExit();
                    Assert.True(host.WaitForExit(20000));
                }
                Assert.True(File.GetLastWriteTimeUtc(EvrerixEncSU.GetStorageFile()) >= started);
                Assert.True(File.GetLastWriteTimeUtc(EvrerixWatchers.GetStorageFile()) >= started);
                Assert.False(UdpListening(4005));
            });
        }

        [Fact]
        public void DispatcherTakesAMessageAfterItsStop()
        {
            // a dispatcher of its own, its managers alone on the message handlers while the test runs;
            // the shared radio activity manager registers its handlers once, so it is built before the save
            EvrerixRadioActivity.getInstance();
            FieldInfo[] aHandlers = Array.FindAll(Array.ConvertAll(typeof(MessageBase).Assembly.GetTypes(),
                t => t.GetField("m_Handler", BindingFlags.Public | BindingFlags.Static)), f => f != null);
            object[] aSaved = Array.ConvertAll(aHandlers, f => f.GetValue(null));
            Array.ForEach(aHandlers, f => f.SetValue(null, null));
            try
            {
                FentevexMessageDispatcher oDispatcher = (FentevexMessageDispatcher)Activator.CreateInstance(typeof(FentevexMessageDispatcher), true);
                Thread oThread = new Thread(oDispatcher.ThreadStart);
                oThread.Start();
                // the service stop, then a message another thread still sends
                oDispatcher.SendMessage(new ServiceStopMessage());
                Assert.True(oThread.Join(5000));
                oDispatcher.SendMessage(new ServiceStopMessage());
            }
            finally
            {
                for (int i = 0; i < aHandlers.Length; i++)
                    aHandlers[i].SetValue(null, aSaved[i]);
            }
        }

        [Fact]
        public void LoadAppliesTheFileAndRefusesOneLackingAProperty()
        {
            string error = string.Empty;
            try
            {
                WithSettings(s => s.Replace("name=\"PortWatcher\"", "name=\"Removed\""), () => Assert.False(EvrerixSettings.Load(ref error, false)));
                WithSettings(s => s.Replace(">3000<", ">3010<"), () => Assert.True(EvrerixSettings.Load(ref error, false)));
                Assert.Equal(3010, EvrerixSettings.PortWatcher());
                Assert.Equal(string.Empty, error);
            }
            finally
            {
                WithSettings(s => s, () => EvrerixSettings.Load(ref error, false));
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace CustomerUpdateUtility.Tests
{
    // AtlasSerial keeps one static SerialPort and hooks its DataReceived event in every constructor:
    // the tests share the one AtlasSerial that this fixture makes, and never run in parallel over it.
    [CollectionDefinition("Serial")]
    public class SerialCollection : ICollectionFixture<SerialFixture>
    {
    }

    // The test plays the device on the master side of a pseudo-terminal that stands in for its cable.
    public class SerialFixture
    {
        /// <summary>
        /// Every wait is bounded by this value, so a stalled exchange fails the test instead of
        /// hanging the run.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        internal AtlasSerial Serial = new AtlasSerial();
        internal WriteProgressEventArgs LastProgress;
        /// <summary>
        /// Events are queued in the order they are raised; NextEvent takes them one at a time.
        /// </summary>
        private BlockingCollection<string> events = new BlockingCollection<string>();
        /// <summary>
        /// These are the bytes AtlasSerial wrote to the slave, queued one by one so Read can time
        /// out on any single byte.
        /// </summary>
        private BlockingCollection<byte> received = new BlockingCollection<byte>();
        private int master;
        private string slaveName;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int read(int fd, byte[] buffer, int count);
        [DllImport("libc", SetLastError = true)]
        private static extern int write(int fd, byte[] buffer, int count);

        public SerialFixture()
        {
            Serial.Connected += (sender, e) => events.Add("Connected");
            Serial.Disconnected += (sender, e) => events.Add("Disconnected");
            Serial.ReadyToProgram += (sender, e) => events.Add("ReadyToProgram");
            // Progress is not queued; only the latest report is kept for the assertions.
            Serial.WriteProgress += (sender, e) => LastProgress = e;
            Serial.WriteSuccess += (sender, e) => events.Add("WriteSuccess");
            Serial.WriteFailure += (sender, e) => events.Add("WriteFailure");

            // These are the Linux flag values; O_NOCTTY keeps the pseudo-terminal from becoming
            // the test process's controlling terminal.
            const int O_RDWR = 2, O_NOCTTY = 0x100;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            // The slave can only be opened after grantpt and unlockpt succeed; with SetLastError,
            // GetLastWin32Error returns errno.
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
            // ptsname returns a pointer into a static buffer, so it is copied into a string
            // immediately.
            slaveName = Marshal.PtrToStringAnsi(ptsname(master));

            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[256];
                while (true)
                {
                    int count = read(master, buffer, buffer.Length);
                    for (int i = 0; i < count; i++)
                        received.Add(buffer[i]);
                    if (count <= 0)
                        Thread.Sleep(10); // no slave open
                }
            });
            // The loop never ends, so a background thread is needed to let the test process exit.
            reader.IsBackground = true;
            reader.Start();
        }

        // What the watcher that Connect() starts does once the port is closed: forget the device and its firmware.
        public void ResetState()
        {
            Serial.Disconnect();
            // The method is found by name; renaming it makes GetMethod return null and every test
            // fails here.
            typeof(AtlasSerial).GetMethod("disconnectWatcher", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Serial, null);
            // Stale events are drained so NextEvent only sees those raised by the current test.
            while (events.TryTake(out _))
            {
            }
            LastProgress = null;
        }

        // Connect() finds the port in the Windows registry; the tests open the pseudo-terminal's slave instead.
        public void Reopen()
        {
            ResetState();
            Serial.PortName = slaveName;
            Serial.SerialPort.Open();
            // This drops anything the slave received before the test starts.
            while (received.TryTake(out _))
            {
            }
        }

        public void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line);
            // The whole line has to go out in a single write call.
            Assert.Equal(bytes.Length, write(master, bytes, bytes.Length));
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                Assert.True(received.TryTake(out bytes[i], Timeout), $"the device got {i} of {count} bytes");
            return bytes;
        }

        public string NextEvent()
        {
            Assert.True(events.TryTake(out string name, Timeout), "no event was raised");
            return name;
        }
    }
}

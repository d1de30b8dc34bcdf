using CustomerUpdateUtility.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CustomerUpdateUtility
{
    /// <summary>
    /// Drives the one shared serial port. It finds the device by USB VID/PID, asks for its
    /// type-zero reply, sends the encrypted bootloader command, streams firmware and turns device
    /// replies into events. Every event is raised directly, so each needs a subscriber before the
    /// step that raises it.
    /// </summary>
    internal class AtlasSerial
    {
        public event EventHandler AtlasSerialError;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler DeviceFound;
        public event EventHandler ReadyToProgram;
        public event EventHandler WritingFirmware;
        public event EventHandler<WriteProgressEventArgs> WriteProgress;
        public event EventHandler WriteSuccess;
        public event EventHandler WriteFailure;

        private bool searchingForDeviceFlag;
        public Alti2Device connectedDevice;
        private bool bootloaderReady;
        private bool recievedTypeZero;
        private BootloaderMessage bootloaderMessage;
        /// <summary>
        /// Static, like serialPort, so the last reply is shared by every AtlasSerial instance.
        /// </summary>
        private static string serialResponseString;
        public string LastError;

        // It is assumed that the two devices we connect to will share the same VID
        // PID will differentiate between the devices
        private static SerialPort serialPort = new SerialPort();

        // USB VID and PID looked up via, windows registry keys
        private const string vidPattern = @"VID_([0-9A-F]{4})";
        private const string pidPattern = @"PID_([0-9A-F]{4})";

        private bool QfeEnabled;

        /// <summary>
        /// Comes from the bootloader banner, not the type-zero reply, and is null until a banner
        /// line has been parsed.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return bootloaderMessage.serialNumber;
            }
        }

        public string PortName
        {
            get
            {
                return serialPort.PortName;
            }
            set
            {
                serialPort.PortName = value;
            }
        }

        public SerialPort SerialPort
        {
            get
            {
                return serialPort;
            }
        }

        public string SerialResponseString
        {
            get
            {
                return serialResponseString;
            }
        }

        private enum DeviceModel
        {
            atlas = 0,
            atlas2 = 1,
            ma12inHg = 2,
            ma12mBar = 3,
            ma12inHg_hybrid = 4, // Old and new variant color coding
            ma12inBar_hybrid = 5,
            ma12inHg_hybrid_sterile = 6,
            ma15a = 7
        };
        public enum OperatingMode { unknown, application, bootloader };

        private struct BootloaderMessage
        {
            public string text;
            public string bootloaderVersion;
            public string hardwareRev;
            public string productCode;
            public string serialNumber;
            public string flavorCode;
            public bool writeSuccess;
            public string writeResultCode;
        };

        private Firmware _firmware;
        public string TargetFirmwareVersion;

        public AtlasSerial()
        {
            // 57600 baud, 8N1, RTS/CTS handshake. DTR is raised here and later pulsed by
            // wakeDeviceDTR.
            serialPort.BaudRate = 57600;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.DtrEnable = true;
            serialPort.RtsEnable = true;
            serialPort.Handshake = Handshake.RequestToSend;

            // The port is static, so each new AtlasSerial adds one more DataReceived handler to
            // the same port.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(DataRecievedCallback);
            QfeEnabled = false;

            connectedDevice = new Alti2Device();
        }

        /// <summary>
        /// Writes in 64-byte chunks, while data shorter than 64 bytes goes out in a single write.
        /// Progress reports the offset before each chunk is counted: for 130 bytes the events read
        /// 0, 0, 64 and 128 of 130.
        /// </summary>
        private void firmwareWrite(byte[] bytes)
        {
            //sends bytes out to usb
            //
            //ud1312a counts as a CDC device, because its a USB Serial Port with a special driver
            //when using hardware control signals, it will hang out for a bit and only send a few bytes at a time
            //use xModem-like protocol to confirm packet delivery when sending binaries
            //chill out too much and it will time out, wait too long and it will time out, dont wait at all and it will not work

            WriteProgress(this, new WriteProgressEventArgs() { BytesWritten = 0, BytesTotal = bytes.Length });

            int xmtPacketSize = 64;

            if (bytes.Length < xmtPacketSize)
            {
                serialPort.Write(bytes, 0, bytes.Length);
                WriteProgress(this, new WriteProgressEventArgs() { BytesWritten = bytes.Length, BytesTotal = bytes.Length });
                return;
            }

            int bytesWritten = 0;

            while (bytesWritten < (bytes.Length))
            {
                // Last partial chunk. For 130 bytes the third write sends 2 bytes from offset 128.
                if (bytesWritten + xmtPacketSize > bytes.Length)
                {
                    //we are at the end of the data to transmit, so we need to only transmit the stuff that is left over
                    var bytesLeft = bytes.Length - bytesWritten;
                    serialPort.Write(bytes, bytesWritten, bytesLeft);
                }
                else
                {
                    serialPort.Write(bytes, bytesWritten, xmtPacketSize);
                }

                WriteProgress(this, new WriteProgressEventArgs() { BytesWritten = bytesWritten, BytesTotal = bytes.Length });
                bytesWritten += xmtPacketSize;
            }
        }
        /// <summary>
        /// Sends one byte at a time, each only after CTS is held and the output buffer is empty.
        /// There is an extra 1 ms pause on bytes 0, 8, 16 and 24 of a 32-byte message.
        /// </summary>
        private void applicationWrite(byte[] bytes)
        {
            // Slows down Tx
            bool badResponse = false;
            // Cleared so that only a line received during this send stops it.
            serialResponseString = null;
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    // A reply arriving mid-send ends the loop, and the remaining bytes are not
                    // sent.
                    if (serialResponseString != null)
                    {
                        badResponse = true;
                        break;
                    }
                    WriteProgress(this, new WriteProgressEventArgs() { BytesWritten = i, BytesTotal = bytes.Length });
                    // Blocks until the device asserts CTS.
                    while (!serialPort.CtsHolding)
                    {
                        Thread.Sleep(2);
                    }
                    while (serialPort.BytesToWrite > 0)
                    {
                        Thread.Sleep(1);
                    }
                    serialPort.Write(bytes, i, 1);
                    if (i % 8 == 0)
                        Thread.Sleep(1);
                    if (badResponse)
                        throw new Exception("recieved response during xmit");
                    
                }
                Thread.Sleep(5);
            }
            catch (Exception)
            {
                // Any write exception closes the port instead of reaching the caller, and
                // disconnectWatcher then resets the session.
                Disconnect();
            }
        }

        /// <summary>
        /// Runs on the port's event thread. Each event reads one full line, so ReadLine blocks
        /// until a newline arrives. Lines whose first token is "1E" are type-zero replies, lines
        /// ending in OK or ERROR are write results, and anything else is a bootloader banner.
        /// </summary>
        public void DataRecievedCallback(object sender, SerialDataReceivedEventArgs e)
        {
            //try to handle any serial data

            if (e.EventType == SerialData.Eof)
                return; // End of File, not for us

            try
            {
                string response = ((SerialPort)sender).ReadLine(); //wait a line...

                if (response != null)
                {
                    // Extra space on end of some responses
                    // Extra '.' at beginning
                    // and '\r' missing on type 0 messages
                    serialResponseString = response.Trim(new char[] { ' ', '.', '\0', '\r' });
                    string[] tokenized = serialResponseString.Split(" ");
                    LastError = "";

                    if (tokenized[0] == "1E")
                    {
                        // Type 0 info
                        bootloaderReady = false;
                        byte[] parsedTypeZero = new byte[32];

                        // Every token except the last becomes one hex byte. More than 33 tokens,
                        // or any non-hex token, throws and ends in WriteFailure below.
                        for (int i = 0; i < tokenized.Length - 1; i++)
                        {
                            parsedTypeZero[i] = byte.Parse(tokenized[i], System.Globalization.NumberStyles.HexNumber);
                        }
                        // Must come before recievedTypeZero is set. PutIntoBootloaderMode reads
                        // DeviceName and then that flag from another thread, and it throws if the
                        // flag is set while the name is still "Unknown".
                        connectedDevice.TypeZeroMessageRaw = parsedTypeZero;
                        recievedTypeZero = true;
                    }
                    else
                    {
                        bootloaderMessage.text = serialResponseString;
                        if (tokenized[tokenized.Length - 1] == "OK")
                        {
                            string resultCode = tokenized[0];
                            bootloaderMessage.writeSuccess = true;
                            // Success only when the first token equals the code expected for the
                            // loaded image, and any other OK code counts as a failure. _firmware
                            // is set by GetFirmware, so an OK line arriving before UpdateDevice
                            // lands in the catch below.
                            if (_firmware.SuccessfulWriteCode.Equals(resultCode))
                            {
                                WriteSuccess(this, EventArgs.Empty);
                            }
                            else
                            {
                                WriteFailure(this, EventArgs.Empty);
                            }
                        }
                        else if (tokenized[tokenized.Length - 1] == "ERROR")
                        {
                            LastError = "Error writing update: Code:" + tokenized[0] + ".";
                            bootloaderReady = false;
                            WriteFailure(this, EventArgs.Empty);
                        }
                        else
                        {
                            // Banner layout: token 0 is the bootloader version, token 1 the serial
                            // number, and the last token a flavor code. Its first letter is the
                            // hardware rev and its second the product letter. Fewer than two
                            // tokens or a one-letter flavor code throws and ends in WriteFailure.
                            bootloaderReady = true;
                            bootloaderMessage.bootloaderVersion = tokenized[0];
                            bootloaderMessage.serialNumber = tokenized[1];
                            bootloaderMessage.flavorCode = tokenized[tokenized.Length - 1];
                            bootloaderMessage.hardwareRev = bootloaderMessage.flavorCode[0].ToString();
                            bootloaderMessage.productCode = bootloaderMessage.flavorCode[1].ToString();

                            // Fills identity from the banner only when no type-zero reply set it.
                            if (connectedDevice.ProductId == Alti2Device.ProductIds.none)
                            {
                                // 'A' gives 0, 'B' 1 and 'C' 2, matching the enum order.
                                connectedDevice.HardwareVersion = (Alti2Device.HardwareVersions)(bootloaderMessage.hardwareRev[0] - 'A');
                                switch(bootloaderMessage.productCode)
                                {
                                    case "N":
                                        connectedDevice.ProductId = Alti2Device.ProductIds.atlas2_Juno;
                                        break;
                                    case "G":
                                        connectedDevice.ProductId = Alti2Device.ProductIds.atlas;
                                        break;
                                    case "L":
                                        connectedDevice.ProductId = Alti2Device.ProductIds.atlas2;
                                        break;
                                    case "H":
                                        connectedDevice.ProductId = Alti2Device.ProductIds.ma12;
                                        break;
                                    case "I":
                                        connectedDevice.ProductId = Alti2Device.ProductIds.ma12_mbar;
                                        break;
                                    default:
                                        throw new Exception("Unknown Device. Contact Support");
                                }
                            }
                            ReadyToProgram(this, EventArgs.Empty);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every parse or handler exception in this callback becomes LastError plus
                // WriteFailure.
                LastError = ex.Message;
                WriteFailure(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Lists the PortName of every HKLM\SYSTEM\CurrentControlSet\Enum instance whose key starts
        /// with the given VID and PID, case-insensitive. The '.' in the pattern matches the
        /// separator between them.
        /// </summary>
        private static List<string> GetComPortNames(string VID, string PID)
        {
            var pattern = string.Format("^VID_{0}.PID_{1}", VID, PID);
            RegistryKey rk1 = Registry.LocalMachine;
            RegistryKey rk2 = rk1.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);

            List<string> comports = new List<string>();
            foreach (string s3 in rk2.GetSubKeyNames())
            {
                RegistryKey rk3 = rk2.OpenSubKey(s3);
                foreach (string s in rk3.GetSubKeyNames())
                {
                    if (_rx.Match(s).Success)
                    {
                        RegistryKey rk4 = rk3.OpenSubKey(s);
                        foreach (string s2 in rk4.GetSubKeyNames())
                        {
                            RegistryKey rk5 = rk4.OpenSubKey(s2).OpenSubKey("Device Parameters");
                            comports.Add((string)rk5.GetValue("PortName"));
                        }
                    }
                }
            }
            return comports;
        }

        /// <summary>
        /// The cast to Firmware.HardwareVersions is by numeric value, so both enums must keep the
        /// same order. The Firmware constructor throws when no image exists for the product and
        /// rev.
        /// </summary>
        public void GetFirmware()
        {
            switch(connectedDevice.ProductId)
            {
                case Alti2Device.ProductIds.atlas2:
                    _firmware = new Firmware((Firmware.HardwareVersions) connectedDevice.HardwareVersion, Firmware.Products.Atlas2);
                    break;
                case Alti2Device.ProductIds.atlas2_Student:
                    _firmware = new Firmware((Firmware.HardwareVersions)connectedDevice.HardwareVersion, Firmware.Products.Atlas2Student);
                    break;
                case Alti2Device.ProductIds.atlas2_Juno:
                    _firmware = new Firmware((Firmware.HardwareVersions)connectedDevice.HardwareVersion, Firmware.Products.Atlas2Juno);
                    break;
                case Alti2Device.ProductIds.ma12:
                case Alti2Device.ProductIds.ma12_mbar:
                    // This is AtlasSerial's own QfeEnabled, set false in the constructor, not
                    // connectedDevice.QfeEnabled.
                    if (QfeEnabled)
                        _firmware = new Firmware((Firmware.HardwareVersions)connectedDevice.HardwareVersion, Firmware.Products.MA12_QFE);
                    else
                        _firmware = new Firmware((Firmware.HardwareVersions)connectedDevice.HardwareVersion, Firmware.Products.MA12);
                    break;
                case Alti2Device.ProductIds.ma15a:
                    _firmware = new Firmware((Firmware.HardwareVersions)connectedDevice.HardwareVersion, Firmware.Products.MA15A);
                    break;
            }

            if (_firmware == null)
                throw new Exception("Unable to read Firmware");

            TargetFirmwareVersion = _firmware.Version;
        }

        /// <summary>
        /// True only means the image was sent. The device's OK or ERROR line later raises
        /// WriteSuccess or WriteFailure.
        /// </summary>
        public bool UpdateDevice()
        {
            //tries to update a connectedDevice.
            //
            //   assumes
            //   a valid connectedDevice exists.
            //   connectedDevice is in the correct model for the fw its trying to write
            //   connectedDevice is in the correct hw rev too.

            // ud1314 needs the usb to sleep for some time after entering bootloader
            if (!bootloaderReady)
                return false;

            serialResponseString = null;
            try
            {
                // Slows down Tx
                GetFirmware();
                Task.Delay(1000).Wait();
                // Interface drops bytes in xmit too fast
                firmwareWrite(_firmware.FirmwareData);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
            return true;
        }

        private string SearchForDevice()
        {
            if (serialPort.IsOpen)
                Disconnect();

            List<string> compPortList = new List<string>();

            // Polls without delay until a matching port appears, and the caller blocks until then.
            while(compPortList.Count < 1)
            {
                var compNames = SerialPort.GetPortNames();
                var ports = GetComPortNames("0403", "6001");

                foreach (var compName in compNames)
                {
                    // The registry can list ports that are not present now, so only names also
                    // returned by GetPortNames count.
                    if (ports.Contains(compName))
                    {
                        compPortList.Add(compName);
                    }
                }
            }

            // With several matching ports, the first one listed is used.
            return compPortList[0];
        }

        public void GetType0()
        {
            SendSix();
        }

        /// <summary>
        /// Needs a type-zero reply first, because the command is encrypted with a key built from
        /// its bytes.
        /// </summary>
        public bool PutIntoBootloaderMode()
        {
            //handles the application level requests to put the connected device into bootlaoder

            if (!serialPort.IsOpen)
                Connect();
            // Send a couple of reset signals to the connected device
            wakeDeviceDTR();

            // Wait to ensure we are dealing with the application
            // also wait to get type0
            while(connectedDevice.DeviceName == "Unknown")
            {
                // Incase a device is slow to respond to type 6, try again every 6 seconds
                if (!recievedTypeZero)
                {
                    // Re-sent every 6 seconds, with no limit, until a known product answers.
                    GetType0();
                    Thread.Sleep(6000);
                }
                else
                {
                    // The device answered, but with a product this utility does not know
                    throw new Exception("Unknown Device. Contact Support");
                }
            }

            // encrypt works on four 8-byte blocks, so the command is padded with zeros to 32
            // bytes.
            byte[] enterBootloaderMsg = new byte[32];
            enterBootloaderMsg[0] = 0x01;
            enterBootloaderMsg[1] = 0xB4;
            enterBootloaderMsg[2] = 0xB4;

            byte[] msgEncrypted = encrypt(enterBootloaderMsg, connectedDevice.EncryptionKey);

            // Slows down Tx
            applicationWrite(msgEncrypted);
            // Returns true once the command has been handed to applicationWrite. The switch shows
            // up later as a bootloader banner in DataRecievedCallback.
            return true;
        }

        /// <summary>
        /// Six bytes is under the 64-byte chunk size, so firmwareWrite sends them in one write.
        /// </summary>
        public void SendSix()
        {
            // Currently the only message send from the application is a type six
            // It works on all platforms
            byte[] sendSix = new byte[6] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

            // Holding CTS to send faster has consitantly failed since 
            // type0.connectedDevice.config.model info comes back too fast for the parser

            // Dropped characters in small packets
            firmwareWrite(sendSix);
        }

        /// <summary>
        /// SearchForDevice blocks until a port is found. An open failure is kept in LastError and
        /// makes this return false. Each successful open starts another background
        /// disconnectWatcher.
        /// </summary>
        public bool Connect()
        {
            searchingForDeviceFlag = true;
            string deviceCompPortName = SearchForDevice();

            try
            {
                // Open the port found by the USB descriptors
                if (deviceCompPortName != null)
                    serialPort.PortName = deviceCompPortName;
                if (!serialPort.IsOpen)
                    serialPort.Open();
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            
            searchingForDeviceFlag = false;

            if (serialPort.IsOpen)
            {
                Connected(this, EventArgs.Empty);
                Task.Run(() =>
                {
                    disconnectWatcher();
                });
            }

            return serialPort.IsOpen;
        }

        /// <summary>
        /// Blocks for about 4 seconds: DTR low for 2 s, then high for 2 s.
        /// </summary>
        private void wakeDeviceDTR()
        {
            // Device needs DTR asserted to talk
            // There is an Interface protocol on DTR
            serialPort.DtrEnable = false;
            Thread.Sleep(2000); 
            serialPort.DtrEnable = true;
            Thread.Sleep(2000); // Grace time to let the host FPGA and MSP come up
        }

        /// <summary>
        /// Spins on a pool thread until the port closes, then clears all session state and raises
        /// Disconnected on that thread. connectedDevice is replaced, so references taken earlier
        /// keep the old object.
        /// </summary>
        private void disconnectWatcher()
        {
            while (serialPort.IsOpen)
                Thread.Yield();
            // Clear the firmware
            _firmware = null;
            recievedTypeZero = false;
            serialResponseString = null;
            connectedDevice = new Alti2Device();
            SerialPort.DtrEnable = false;
            serialResponseString = null;
            bootloaderMessage = new BootloaderMessage();
            Disconnected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true whenever the port ends up closed, including when it was never open.
        /// </summary>
        public bool Disconnect()
        {
            if (serialPort.IsOpen)
            {
                connectedDevice.Reset();
                serialPort.Close();
            }
            return !serialPort.IsOpen;
        }

        /// <summary>
        /// msg needs at least 32 bytes and keyBytes at least 16. Each 8-byte block is encrypted on
        /// its own with the same key, so equal input blocks give equal output. The three all-zero
        /// blocks of the bootloader command therefore encrypt alike.
        /// </summary>
        private byte[] encrypt(byte[] msg, byte[] keyBytes)
        {
            //encrypts the application level commands
            //before sending them to the device

            byte[] encryptedMessage = new byte[32];
            UInt32[] key = new UInt32[4];

            for (int i = 0; i < 4; i++)
            {
                // BitConverter uses machine byte order. On little-endian hardware, keyBytes 0 to 3
                // become key[0] with the lowest byte first.
                key[i] = BitConverter.ToUInt32(keyBytes, i * 4);
            }

            /* encrypt 32 chunks of 8 byte messages using TEA dont @ me please */
            for (int l = 0; l < 4; l++)
            {
                UInt32 DELTA = 0x9e3779b9;  /* a key schedule constant */
                UInt32 rounds = 16;
                UInt32 sum = 0;

                UInt32[] msgChunk = new UInt32[2];
                msgChunk[0] = BitConverter.ToUInt32(msg, l * 8); /* set up */
                msgChunk[1] = BitConverter.ToUInt32(msg, l * 8 + 4);

                // The additions rely on UInt32 wrapping, so in a checked build they would throw
                // OverflowException. Changing rounds, DELTA or the shifts changes every byte sent.
                for (int i = 0; i < rounds; i++)
                { /* basic cycle start */
                    msgChunk[0] += (((msgChunk[1] << 4) ^ (msgChunk[1] >> 5)) + msgChunk[1])
                        ^ (sum + key[sum & 3]);
                    sum += DELTA;
                    msgChunk[1] += (((msgChunk[0] << 4) ^ (msgChunk[0] >> 5)) + msgChunk[0])
                        ^ (sum + key[(sum >> 11) & 3]); /* end cycle */
                }
                BitConverter.GetBytes(msgChunk[0]).CopyTo(encryptedMessage, l * 8);
                BitConverter.GetBytes(msgChunk[1]).CopyTo(encryptedMessage, l * 8 + 4);
            }

            return encryptedMessage;
        }

        /// <summary>
        /// Reverses byte order, so 0x11223344 becomes 0x44332211.
        /// </summary>
        public uint SwapBytes(uint x)
        {
            return ((x & 0x000000ff) << 24) |
                   ((x & 0x0000ff00) << 8) |
                   ((x & 0x00ff0000) >> 8) |
                   ((x & 0xff000000) >> 24);
        }

    }
}

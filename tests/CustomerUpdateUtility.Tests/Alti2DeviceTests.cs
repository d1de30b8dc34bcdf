/*
 * Checks how Alti2Device decodes a 32-byte type-0 message into name, serial, hardware revision and
 * software version. It also checks how QfeEnabled and Reset change that result, and which message
 * bytes form its 16-byte encryption key. TypeZero is also used by SerialTests to play a device.
 */
using System;
using System.Text;
using Xunit;

namespace CustomerUpdateUtility.Tests
{
    public class Alti2DeviceTests
    {
        // A type-0 message: software 1.2.4, serial " A1234567", bytes 16 to 31 hold their own index
        internal static byte[] TypeZero(byte productId, byte hardwareId)
        {
            byte[] message = new byte[32];
            message[0] = 0x1E;
            message[3] = 0x12;
            message[4] = 4;
            Encoding.ASCII.GetBytes(" A1234567").CopyTo(message, 5);
            message[14] = hardwareId;
            message[15] = productId;
            for (int i = 16; i < 32; i++)
                message[i] = (byte)i;
            return message;
        }

        [Fact]
        public void TypeZeroIdentifiesTheDevice()
        {
            Alti2Device device = new Alti2Device();
            device.TypeZeroMessageRaw = TypeZero(0x08, 3);

            Assert.Equal("MA-12", device.DeviceName);
            // The serial is written with a leading space at offset 5, but is expected without it.
            Assert.Equal("A1234567", device.SerialNumber);
            Assert.Equal(Alti2Device.HardwareVersions.HardwareRev_C, device.HardwareVersion);
            Assert.Equal("1.2.4", device.SoftwareVersion);
            device.QfeEnabled = true;
            Assert.Equal("MA-12 QFE", device.DeviceName);

            device.Reset();
            Assert.Equal("Unknown", device.DeviceName);
            Assert.Null(device.SerialNumber);
        }

        [Fact]
        public void EncryptionKeyTakesItsBytesFromTheTypeZero()
        {
            Alti2Device device = new Alti2Device();
            byte[] message = TypeZero(0x0C, 2);
            device.TypeZeroMessageRaw = message;

            // Key positions 0, 7 and 11 stay zero, and each other position copies one fixed
            // message offset. Since bytes 16 to 31 hold their own index, a wrong offset there
            // shows up as a wrong value.
            byte[] expected = new byte[] { 0, message[23], message[6], message[13], message[24], message[22], message[12], 0,
                message[7], message[8], message[10], 0, message[9], message[11], message[26], message[25] };
            Assert.Equal(expected, device.EncryptionKey);
        }
    }
}

/*
 * Plays the device over the fixture's pseudo-terminal to test AtlasSerial's protocol. Bootloader
 * entry uses a six-byte query, a hex-encoded type-0 reply and a 32-byte encrypted command. The
 * tests then cover the bootloader banner, the firmware write and its success code, error replies
 * and disconnecting. Each test gets its port reopened and its state reset in the constructor, so
 * nothing carries over between tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CustomerUpdateUtility.Properties;
using Xunit;

namespace CustomerUpdateUtility.Tests
{
    [Collection("Serial")]
    public class SerialTests
    {
        private SerialFixture device;

        public SerialTests(SerialFixture fixture)
        {
            device = fixture;
            // xUnit builds a new instance per test, so this runs before every test and drains
            // bytes the previous one left unread.
            device.Reopen();
        }

        // The reverse of AtlasSerial.encrypt: XTEA, 16 rounds, over four 8-byte blocks
        private static byte[] Decrypt(byte[] message, byte[] keyBytes)
        {
            uint delta = 0x9e3779b9;
            uint[] key = new uint[4];
            for (int i = 0; i < 4; i++)
                key[i] = BitConverter.ToUInt32(keyBytes, i * 4);

            byte[] plain = new byte[message.Length];
            // Assumes the length is a multiple of 8; the 32-byte command gives four blocks.
            for (int block = 0; block < message.Length; block += 8)
            {
                uint v0 = BitConverter.ToUInt32(message, block);
                uint v1 = BitConverter.ToUInt32(message, block + 4);
                // Starts from the sum the encrypting side reaches after 16 rounds; delta * 16
                // wraps modulo 2^32 like the rounds do.
                uint sum = delta * 16;
                for (int round = 0; round < 16; round++)
                {
                    // The rounds undo encryption in reverse order: v1 first, then sum is stepped
                    // back, then v0 with the older sum.
                    v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
                    sum -= delta;
                    v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
                }
                BitConverter.GetBytes(v0).CopyTo(plain, block);
                BitConverter.GetBytes(v1).CopyTo(plain, block + 4);
            }
            return plain;
        }

        [Fact]
        public async Task PutIntoBootloaderModeIdentifiesTheDeviceAndSendsTheEncryptedCommand()
        {
            // Runs on a worker because the call blocks until the simulated device answers below.
            Task<bool> entering = Task.Run(() => device.Serial.PutIntoBootloaderMode());

            Assert.Equal(new byte[6], device.Read(6));
            byte[] typeZero = Alti2DeviceTests.TypeZero(0x0E, 2);
            // The device replies with each type-0 byte as two hex digits, separated by spaces and
            // ended by a newline.
            device.Send(string.Join(" ", typeZero.Select(b => b.ToString("X2"))) + "\n");
            byte[] command = device.Read(32);

            Assert.True(await entering.WaitAsync(SerialFixture.Timeout));
            Assert.Equal("Juno", device.Serial.connectedDevice.DeviceName);
            Assert.Equal("A1234567", device.Serial.connectedDevice.SerialNumber);
            byte[] expected = new byte[32];
            expected[0] = 0x01;
            expected[1] = 0xB4;
            expected[2] = 0xB4;
            // Only the first three bytes of the decrypted command are non-zero.
            Assert.Equal(expected, Decrypt(command, device.Serial.connectedDevice.EncryptionKey));
        }

        [Fact]
        public async Task PutIntoBootloaderModeAsksAgainAfterAGarbledTypeZeroAndFailsOnAnUnknownProduct()
        {
            Task<bool> entering = Task.Run(() => device.Serial.PutIntoBootloaderMode());

            Assert.Equal(new byte[6], device.Read(6));
            // Z0 is not hex, so the reply is rejected and the six-byte query is sent again.
            device.Send("1E Z0 00\n");
            Assert.Equal(new byte[6], device.Read(6));
            // Product 0x0A has no known device, so the call ends in an exception rather than
            // false.
            byte[] typeZero = Alti2DeviceTests.TypeZero(0x0A, 2);
            device.Send(string.Join(" ", typeZero.Select(b => b.ToString("X2"))) + "\n");

            Exception error = await Assert.ThrowsAsync<Exception>(() => entering.WaitAsync(SerialFixture.Timeout));
            Assert.Equal("Unknown Device. Contact Support", error.Message);
        }

        [Fact]
        public void BootloaderBannerMakesTheDeviceReadyToProgram()
        {
            // The banner's second field becomes SerialNumber and its last field picks the product,
            // here a Juno.
            device.Send("1.3 0012345 CN\r\n");

            Assert.Equal("ReadyToProgram", device.NextEvent());
            Assert.Equal("0012345", device.Serial.SerialNumber);
            Assert.Equal("Juno", device.Serial.connectedDevice.DeviceName);
        }

        [Fact]
        public void BootloaderBannerOfAnUnknownProductFails()
        {
            device.Send("1.3 0012345 CZ\r\n");

            Assert.Equal("WriteFailure", device.NextEvent());
            Assert.Equal("Unknown Device. Contact Support", device.Serial.LastError);
        }

        [Fact]
        public void UpdateDeviceWritesTheFirmwareOfTheBannersProductAndRevision()
        {
            device.Send("1.3 0012345 CH\r\n");
            Assert.Equal("ReadyToProgram", device.NextEvent());

            Assert.True(device.Serial.UpdateDevice(), device.Serial.LastError);

            Assert.Equal(Resources.ma12_v124a_C, device.Read(Resources.ma12_v124a_C.Length));
            Assert.Equal(Resources.ma12_v124a_C.Length, device.LastProgress.BytesTotal);
            Assert.Equal("1.2.4A", device.Serial.TargetFirmwareVersion);
            // Rev B's success code does not match and gives WriteFailure, yet the port keeps
            // listening, and the correct code then gives WriteSuccess.
            device.Send("8525 OK\r\n");
            Assert.Equal("WriteFailure", device.NextEvent());
            device.Send("A075 OK\r\n");
            Assert.Equal("WriteSuccess", device.NextEvent());
        }

        [Fact]
        public void UpdateDeviceWaitsForTheBootloaderAndReportsItsError()
        {
            // Before any banner arrives it returns false.
            Assert.False(device.Serial.UpdateDevice());

            device.Send("1.3 0012345 CL\r\n");
            Assert.Equal("ReadyToProgram", device.NextEvent());
            device.Send("E2 ERROR\r\n");

            Assert.Equal("WriteFailure", device.NextEvent());
            Assert.Equal("Error writing update: Code:E2.", device.Serial.LastError);
            Assert.False(device.Serial.UpdateDevice());
        }

        [Fact]
        public void DisconnectClosesThePortAndForgetsTheDevice()
        {
            device.Send("1.3 0012345 CL\r\n");
            Assert.Equal("ReadyToProgram", device.NextEvent());
            Assert.Equal("Atlas 2", device.Serial.connectedDevice.DeviceName);

            Assert.True(device.Serial.Disconnect());

            Assert.False(device.Serial.SerialPort.IsOpen);
            Assert.Equal("Unknown", device.Serial.connectedDevice.DeviceName);
        }
    }
}

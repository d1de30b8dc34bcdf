/*
 * Checks that Firmware picks the version, success code and resource image for each supported
 * product and hardware revision, and throws "No Firmware Found" for other pairs. It also checks
 * that AtlasSerial.GetFirmware follows the connected device's product id. The class shares the
 * Serial collection's single fixture, so it does not run in parallel with SerialTests.
 */
using System;
using CustomerUpdateUtility.Properties;
using Xunit;

namespace CustomerUpdateUtility.Tests
{
    [Collection("Serial")]
    public class FirmwareTests
    {
        private SerialFixture fixture;

        public FirmwareTests(SerialFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Each row pairs a product and revision with the expected version, success code and
        /// resource name. The two MA-12 revisions share a version but differ in code and image.
        /// </summary>
        [Theory]
        [InlineData(Firmware.Products.MA12, Firmware.HardwareVersions.HardwareRev_C, "1.2.4A", "A075", "ma12_v124a_C")]
        [InlineData(Firmware.Products.MA12, Firmware.HardwareVersions.HardwareRev_B, "1.2.4A", "8525", "ma12_v124a_B")]
        [InlineData(Firmware.Products.MA12_QFE, Firmware.HardwareVersions.HardwareRev_C, "1.2.6", "6CFC", "ma12_v126_C")]
        [InlineData(Firmware.Products.MA12_QFE, Firmware.HardwareVersions.HardwareRev_B, "1.2.6", "C1E8", "ma12_v126_B")]
        [InlineData(Firmware.Products.Atlas2, Firmware.HardwareVersions.HardwareRev_A, "1.0.9", "91A5", "ud1312_Atlas2")]
        [InlineData(Firmware.Products.Atlas2Juno, Firmware.HardwareVersions.HardwareRev_A, "1.0.9", "C2BB", "ud1314_Juno")]
        internal void FirmwareMatchesTheProductAndRevision(Firmware.Products product, Firmware.HardwareVersions revision, string version, string successCode, string image)
        {
            Firmware firmware = new Firmware(revision, product);

            Assert.Equal(version, firmware.Version);
            Assert.Equal(successCode, firmware.SuccessfulWriteCode);
            // The image is compared byte for byte with the resource of that name.
            Assert.Equal((byte[])Resources.ResourceManager.GetObject(image), firmware.FirmwareData);
        }

        [Theory]
        [InlineData(Firmware.Products.Atlas2Student, Firmware.HardwareVersions.HardwareRev_C)]
        [InlineData(Firmware.Products.MA15A, Firmware.HardwareVersions.HardwareRev_C)]
        [InlineData(Firmware.Products.MA12, Firmware.HardwareVersions.HardwareRev_A)]
        internal void FirmwareIsNotFoundForTheOthers(Firmware.Products product, Firmware.HardwareVersions revision)
        {
            Exception error = Assert.Throws<Exception>(() => new Firmware(revision, product));
            Assert.Equal("No Firmware Found", error.Message);
        }

        [Fact]
        public void GetFirmwareFollowsTheConnectedProduct()
        {
            fixture.ResetState();
            AtlasSerial serial = fixture.Serial;

            // An Atlas product id surfaces as "Unable to read Firmware", not the constructor's
            // message.
            serial.connectedDevice.ProductId = Alti2Device.ProductIds.atlas;
            Exception error = Assert.Throws<Exception>(() => serial.GetFirmware());
            Assert.Equal("Unable to read Firmware", error.Message);

            serial.connectedDevice.ProductId = Alti2Device.ProductIds.ma12_mbar;
            serial.connectedDevice.HardwareVersion = Alti2Device.HardwareVersions.HardwareRev_B;
            // ma12_mbar with revision B resolves like the MA12, HardwareRev_B row above, giving
            // 1.2.4A.
            serial.GetFirmware();
            Assert.Equal("1.2.4A", serial.TargetFirmwareVersion);
        }
    }
}

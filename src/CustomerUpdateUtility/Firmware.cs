/*
 * Selects the embedded firmware image to flash for a product and hardware revision, together with
 * its version string and the code the bootloader should report after a successful write. The
 * constructor does all the work, and the instance is read-only afterwards. AtlasSerial builds one
 * in GetFirmware, sends FirmwareData to the bootloader, and compares the bootloader's reply code
 * with SuccessfulWriteCode to raise WriteSuccess or WriteFailure.
 */
using CustomerUpdateUtility.Properties;
using System;

namespace CustomerUpdateUtility
{
    class Firmware
    {
        private byte[] _firmware;
        private string _version;
        private HardwareVersions _hardwareVersion;
        private Products _product;
        private string _successfulWriteCode;

        public string Version { get { return _version; } }
        /// <summary>
        /// Must keep the same member order as Alti2Device.HardwareVersions, because AtlasSerial
        /// casts between the two by numeric value.
        /// </summary>
        public enum HardwareVersions { HardwareRev_A, HardwareRev_B, HardwareRev_C };
        public HardwareVersions HardwareVersion { get { return _hardwareVersion; } }
        public enum Products { MA12, MA12_QFE, MA15A, Atlas2, Atlas2Student, Atlas2Juno };
        public Products Product { get { return _product; } }
        /// <summary>
        /// AtlasSerial compares this with the first token of a bootloader line that ends in "OK".
        /// </summary>
        public string SuccessfulWriteCode { get { return _successfulWriteCode; } }
        public byte[] FirmwareData { get { return _firmware; } }

        public Firmware(HardwareVersions hardwareVersion, Products productModel)
        {
            _hardwareVersion = hardwareVersion;
            _product = productModel;

            switch(_product)
            {
                case Products.MA12:
                    _version = "1.2.4A";
                    // Only revisions B and C have images here; any other revision leaves _firmware
                    // null, and the check below then throws.
                    if (hardwareVersion == HardwareVersions.HardwareRev_C)
                    {
                        _successfulWriteCode = "A075";
                        _firmware = Resources.ma12_v124a_C;
                    } else if(hardwareVersion == HardwareVersions.HardwareRev_B)
                    {
                        _successfulWriteCode = "8525";
                        _firmware = Resources.ma12_v124a_B;
                    }
                    break;
                case Products.MA12_QFE:
                    _version = "1.2.6";
                    if (hardwareVersion == HardwareVersions.HardwareRev_C)
                    {
                        _successfulWriteCode = "6CFC";
                        _firmware = Resources.ma12_v126_C;
                    }
                    else if (hardwareVersion == HardwareVersions.HardwareRev_B)
                    {
                        _successfulWriteCode = "C1E8";
                        _firmware = Resources.ma12_v126_B;
                    }
                    break;
                case Products.Atlas2:
                    _version = "1.0.9";
                    _firmware = Resources.ud1312_Atlas2;
                    _successfulWriteCode = "91A5";
                    break;
                case Products.Atlas2Student:
                    _version = "1.0.9";
                    break;
                case Products.Atlas2Juno:
                    _version = "1.0.9";
                    _successfulWriteCode = "C2BB";
                    _firmware = Resources.ud1314_Juno;
                    break;
                default:
                    _version = null;
                    _firmware = null;
                    break;
            }

            // If either value is unset, construction fails, so any Firmware that is built has both
            // a version and image data; MA15A, for instance, reaches the default case and throws
            // here.
            if (_version == null || _firmware == null)
                throw new Exception("No Firmware Found");
        }
    }
}

/*
 * Holds the identity of the connected device, decoded from the 32-byte type zero reply. Assigning
 * TypeZeroMessageRaw decodes that reply at once into TypeZeroMessage and into ProductId,
 * HardwareVersion, SerialNumber and SoftwareVersion. DeviceName and EncryptionKey are worked out
 * again on every read from the current state, and the key mixes stored raw bytes with a
 * per-product table. AtlasSerial assigns the parsed reply, may set ProductId and HardwareVersion
 * directly from bootloader text, and calls Reset on disconnect.
 */
using System;
using System.Resources;
using System.Windows;

namespace CustomerUpdateUtility
{
    internal class Alti2Device
    {
        /// <summary>
        /// Setting stores the given array itself, not a copy, and decodes it immediately;
        /// updateTypeZero reads up to index 31, so an array shorter than 32 bytes throws.
        /// </summary>
        public byte[] TypeZeroMessageRaw {
            get {
                return typeZeroRaw;
            }
            set {
                typeZeroRaw = value;
                updateTypeZero();
            }
        }
        public TypeZeroStruct TypeZeroMessage;
        /// <summary>
        /// Order matters: AtlasSerial gets this value by subtracting 'A' from the bootloader's
        /// revision letter, and Firmware.HardwareVersions is cast from it by numeric value.
        /// </summary>
        public enum HardwareVersions { HardwareRev_A, HardwareRev_B, HardwareRev_C };
        public HardwareVersions HardwareVersion;
        /// <summary>
        /// Values are the product byte at index 15 of the type zero message; any other byte still
        /// casts, but DeviceName then reports "Unknown".
        /// </summary>
        public enum ProductIds {
            none = 0x00,
            atlas = 0x07,
            atlas2 = 0x0C,
            atlas2_Student = 0x0D,
            atlas2_Juno = 0x0E,
            ma12 = 0x08,
            ma12_mbar = 0x09,
            ma15a = 0x0F
        };
        public ProductIds ProductId;
        /// <summary>
        /// Within this class it only picks between the two MA-12 names.
        /// </summary>
        public bool QfeEnabled;
        public string DeviceName {
            get {
                switch (ProductId)
                {
                    case ProductIds.atlas:
                        return "Atlas";
                    case ProductIds.atlas2:
                        return "Atlas 2";
                    case ProductIds.atlas2_Student:
                        return "Atlas 2 Student";
                    case ProductIds.atlas2_Juno:
                        return "Juno";
                    case ProductIds.ma12:
                    case ProductIds.ma12_mbar:
                        if (QfeEnabled)
                            return "MA-12 QFE";
                        else
                            return "MA-12";
                    case ProductIds.ma15a:
                        return "MA-15A";
                    default:
                        return "Unknown";
                }
            }
        }

        public string SoftwareVersion;
        public string SerialNumber;
        /// <summary>
        /// A new key is built on every read, so it reflects whichever raw message is stored at that
        /// moment.
        /// </summary>
        public byte[] EncryptionKey
        {
            get
            {
                return BuildKey();
            }
        }

        private int versionPatch, versionMinor, versionMajor;

        private byte[] typeZeroRaw = new byte[32];

        public struct TypeZeroStruct
        {
            public byte len;
            public byte type;
            public byte commType;
            public byte revMajor;
            public byte revMinor;
            public string serialNumber;
            public string hardwareID;
            public byte productId;
            public byte framConfig;
            public string framLogStartAddr;
            public string totalJump;
            public string totalJumpSec;
            public string framSummaryStartAddr;
            public string checksum;
        }

        /// <summary>
        /// Fixed layout by byte index: 0 length, 1 type, 2 comm type, 3 and 4 revision, 5 to 13
        /// serial characters, 14 hardware revision, 15 product, 16 FRAM config, 31 checksum; the
        /// other struct fields are left unset.
        /// </summary>
        private void updateTypeZero()
        {
            TypeZeroMessage.len = TypeZeroMessageRaw[0];
            TypeZeroMessage.type = TypeZeroMessageRaw[1];
            TypeZeroMessage.commType = TypeZeroMessageRaw[2];
            TypeZeroMessage.revMajor = TypeZeroMessageRaw[3];
            TypeZeroMessage.revMinor = TypeZeroMessageRaw[4];

            TypeZeroMessage.serialNumber = Convert.ToChar(TypeZeroMessageRaw[5]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[6]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[7]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[8]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[9]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[10]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[11]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[12]).ToString();
            TypeZeroMessage.serialNumber += Convert.ToChar(TypeZeroMessageRaw[13]).ToString();
            // Trim removes padding spaces around the nine characters taken from bytes 5 to 13.
            TypeZeroMessage.serialNumber = TypeZeroMessage.serialNumber.Trim();

            // Reverse the char value encoded in the ASCII field
            TypeZeroMessage.hardwareID = Convert.ToChar(TypeZeroMessageRaw[14] + 64).ToString();

            TypeZeroMessage.productId = TypeZeroMessageRaw[15];
            TypeZeroMessage.framConfig = TypeZeroMessageRaw[16];

            // Stored as the byte's decimal text, e.g. 0xA5 becomes "165".
            TypeZeroMessage.checksum = Convert.ToString(TypeZeroMessageRaw[31]);

            if (TypeZeroMessage.serialNumber != null)
                SerialNumber = TypeZeroMessage.serialNumber;

            ProductId = (ProductIds) TypeZeroMessage.productId;
            
            // A letter outside A to C leaves HardwareVersion at its previous value.
            if (TypeZeroMessage.hardwareID.Equals("A"))
                HardwareVersion = HardwareVersions.HardwareRev_A;
            if (TypeZeroMessage.hardwareID.Equals("B"))
                HardwareVersion = HardwareVersions.HardwareRev_B;
            if (TypeZeroMessage.hardwareID.Equals("C"))
                HardwareVersion = HardwareVersions.HardwareRev_C;

            // The high nibble of revMajor is the first digit, the low nibble the second, and
            // revMinor the third: revMajor 0x12 with revMinor 4 gives "1.2.4".
            SoftwareVersion = $"{TypeZeroMessage.revMajor >> 4}.{TypeZeroMessage.revMajor & 0xF}.{TypeZeroMessage.revMinor}";
        }

        /// <summary>
        /// Assembles a 16-byte key in which positions 0, 7 and 11 come from a per-product
        /// three-byte table and the other thirteen come from raw message bytes 6 to 13 and 22 to 26
        /// in a fixed shuffled order; AtlasSerial splits it into four 32-bit words for its encrypt
        /// routine.
        /// </summary>
        public byte[] BuildKey()
        {
            // Used to convert Port-A key to atlas2
            byte[] atlas2Table = new byte[] { 0x00, 0x00, 0x00 };
            // Used to convert Port-A key to p50-ma
            byte[] p50maTable = new byte[] { 0x00, 0x00, 0x00 };
            // Used to conver Port-A key to Juno
            byte[] junoTable = new byte[] { 0x00, 0x00, 0x00 };

            byte[] key = new byte[16];
            // atlas2_Student and any product not listed below keep this default table.
            byte[] table = p50maTable;

            switch (ProductId)
            {
                case ProductIds.atlas2:
                    table = atlas2Table;
                    break;
                case ProductIds.atlas2_Student:
                    break;
                case ProductIds.atlas2_Juno:
                    table = junoTable;
                    break;
                case ProductIds.ma12:
                case ProductIds.ma12_mbar:
                case ProductIds.ma15a:
                    table = p50maTable;
                    break;
            }

            key[0] = table[0];
            // Reads the raw, untrimmed bytes, so padding in the serial field still counts toward
            // the key.
            key[1] = typeZeroRaw[23];
            key[2] = typeZeroRaw[6];
            key[3] = typeZeroRaw[13];
            key[4] = typeZeroRaw[24];
            key[5] = typeZeroRaw[22];
            key[6] = typeZeroRaw[12];

            key[7] = table[1];
            key[8] = typeZeroRaw[7];
            key[9] = typeZeroRaw[8];
            key[10] = typeZeroRaw[10];

            key[11] = table[2];
            key[12] = typeZeroRaw[9];
            key[13] = typeZeroRaw[11];
            key[14] = typeZeroRaw[26];
            key[15] = typeZeroRaw[25];

            return key;
        }

        /// <summary>
        /// Clears the decoded message and identity so DeviceName reports "Unknown" again;
        /// HardwareVersion and QfeEnabled keep their values.
        /// </summary>
        public void Reset()
        {
            this.TypeZeroMessage = new TypeZeroStruct();
            typeZeroRaw = new byte[32];
            this.ProductId = ProductIds.none;
            this.SerialNumber = null;
            this.SoftwareVersion = null;
        }

    }
}

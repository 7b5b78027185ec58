/*
 * Updates the device's embedded controller (EC) flash from an Intel HEX image stored as a
 * resource, driven by a WPF window. On initialization the window checks the computer's
 * manufacturer and system family through WMI, opens the EC driver, and reads the compatibility,
 * chip ID and version registers. It then parses command-line switches, loads every HEX record into
 * a 256 kb codespace buffer, and decides whether an update is due. The update starts at once in
 * unattended mode or after a button click, and runs on a BackgroundWorker. The worker enters ISP
 * mode, erases the slot the EC names, writes the slot, reads it back and repairs rows, writes an
 * info row, leaves ISP mode and may power the machine off. User text is looked up by key in
 * per-language XML resources, with English as the fallback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;

namespace MS4AppECUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When this file exists the run is treated as WinPE: buttons and reboot are both switched
        /// off, and a successful update leaves Environment.ExitCode unchanged instead of setting it
        /// to 1.
        /// </summary>
        private const string WPEUTIL_FILE = @"X:\Windows\System32\wpeutil.exe";

        /// <summary>
        /// Assigned before OpenDriver is tried, so MainWindowClosing also calls CloseDriver after a
        /// failed open; it stays null only when the WMI system check stopped initialization first.
        /// </summary>
        private DriverAccess ecDriver;
        /// <summary>
        /// The codespace buffer always uses the larger size, so HEX data anywhere in 262144 bytes
        /// can be parsed whatever chip is fitted.
        /// </summary>
        private const uint EC_SIZE_256 = 256 * 1024;
        private const uint EC_SIZE_128 = 128 * 1024;
        /// <summary>
        /// A row of 256 bytes is four 64-byte pages; programRow and the info update erase and
        /// rewrite whole rows.
        /// </summary>
        private const uint EC_ROW_SIZE = 256;
        private const uint EC_PAGE_SIZE = 64;
        /// <summary>
        /// Slot A starts at 6144 on both chips and ends exactly where slot B starts: 6144 + 128000
        /// = 134144 on 256 kb and 6144 + 62464 = 68608 on 128 kb. Slot B ends at the end of flash:
        /// 134144 + 128000 = 262144 and 68608 + 62464 = 131072.
        /// </summary>
        private const uint APP_A_START_ADDRESS = 12 * 512;
        private const uint APP_SIZE_256 = 125 * 1024;
        private const uint APP_SIZE_128 = 61 * 1024;
        /// <summary>
        /// Slot sizes in 64-byte pages: 2000 × 64 = 128000 and 976 × 64 = 62464. These counts size
        /// the progress bar and the worker's tick budget.
        /// </summary>
        private const uint APP_PAGES_256 = 31 * 64 + 16;
        private const uint APP_PAGES_128 = 15 * 64 + 16;
        private const uint APP_B_256_START_ADDRESS = 262 * 512;
        private const uint APP_B_128_START_ADDRESS = 134 * 512;
        /// <summary>
        /// The two info rows are one 256-byte row apart. The *_CRC_START_ADDRESS values are
        /// codespace addresses from which the 64-byte page written at infoAddress + CRC_OFFSET is
        /// copied, e.g. 5440 = 5376 + 64 and 5696 = 5632 + 64.
        /// </summary>
        private const uint APP_A_INFO_START_ADDRESS = 5376;
        private const uint APP_B_INFO_START_ADDRESS = 5632;
        private const uint APP_A_256_CRC_START_ADDRESS = 5440;
        private const uint APP_A_128_CRC_START_ADDRESS = 5456;
        private const uint APP_B_256_CRC_START_ADDRESS = 5696;
        private const uint APP_B_128_CRC_START_ADDRESS = 5712;
        private const uint CRC_OFFSET = 64;
        private const uint UPDATE_COUNT_OFFSET = 128;
        /// <summary>
        /// Initialization continues only if the EC reports this value or 0xFFFF in
        /// EC_UPDATE_COMPATIBILITY_VERSION_REG.
        /// </summary>
        private const uint UPDATE_COMPATIBILITY_VERSION = 1;
        /// <summary>
        /// Register numbers passed to the driver's word read and write calls.
        /// </summary>
        private const byte CHARGER_PRESENT_REG = 0x84;
        private const byte EC_VERSION_REG = 0x90;
        private const byte EC_CHIP_ID_REG = 0xAC;
        private const byte EC_UPDATE_COMPATIBILITY_VERSION_REG = 0xAD;
        private const byte ISP_APP_SLOT_REG = 0xF0;
        private const byte ISP_APP_COUNT_REG = 0xF1;
        private const byte ISP_ENTER_MODE_REG = 0xF2;
        private const byte ISP_EXIT_MODE_REG = 0xF3;

        /// <summary>
        /// Slot image copied out of codespace by the worker. It is the reference for page writes,
        /// read-back comparison and row repair. On a 128 kb chip only its first 62464 bytes are
        /// used.
        /// </summary>
        private byte[] fw = new byte[APP_SIZE_256];
        /// <summary>
        /// Full flash image built from the HEX resource. It is filled with 0xFF before parsing, so
        /// addresses without records read as erased.
        /// </summary>
        private byte[] codespace = new byte[EC_SIZE_256];
        /// <summary>
        /// Decided from the low byte of the chip ID, and used to choose slot sizes, page counts and
        /// the slot B start.
        /// </summary>
        private bool chipSize256;
        private UInt16 chipID;
        private UInt16 compatibilityVersion;
        private int currentECversionMajor;
        private int currentECversionMinor;
        private int newECversionMajor;
        private int newECversionMinor;
        private string newECversion;
        private const int HEX_RECORD_LENGTH = 16;

        /// <summary>
        /// Count of rows reprogrammed during verification; it is only incremented.
        /// </summary>
        private uint rowRepairs;
        /// <summary>
        /// Scratch value for register reads in initialization and in the button handler.
        /// </summary>
        private UInt16 readValue;
        /// <summary>
        /// Also decides what the button does: while false, a click shuts the application down.
        /// </summary>
        private bool doUpdate = false;
        private bool forceUpdate = false;
        private bool noReboot = false;
        private bool noButtonPresses = false;
        private bool ecNotResponding = false;

        /// <summary>
        /// Write and WriteLine only return translated text, with WriteLine adding a newline;
        /// callers append the result to textBoxInfo.
        /// </summary>
        private String Write(String message)
        {
            return Translate(message);
        }

        private String WriteLine(String message)
        {
            return Translate(message) + "\n";
        }

        /// <summary>
        /// Loads the XML resource for the parent culture's two-letter language on every call, e.g.
        /// de-DE gives "de". It returns the text of the value child of the first root/data element
        /// whose name attribute equals the key. Languages not listed leave rsx empty and go
        /// straight to English; a key found nowhere yields String.Empty.
        /// </summary>
        private String Translate(String message)
        {
            string retval = String.Empty;
            XmlDocument rsx = new XmlDocument();
            String cultureString = System.Globalization.CultureInfo.CurrentCulture.Parent.TwoLetterISOLanguageName;
            switch (cultureString)
            {
                case "de":
                    rsx.LoadXml(Properties.Resources.Resources_de);
                    break;
                case "es":
                    rsx.LoadXml(Properties.Resources.Resources_es);
                    break;
                case "fr":
                    rsx.LoadXml(Properties.Resources.Resources_fr);
                    break;
                case "ja":
                    rsx.LoadXml(Properties.Resources.Resources_ja);
                    break;
                case "nl":
                    rsx.LoadXml(Properties.Resources.Resources_nl);
                    break;
                case "pt":
                    rsx.LoadXml(Properties.Resources.Resources_pt);
                    break;
            }
            // False when no language case matched, because nothing was loaded into rsx.
            if (true == rsx.HasChildNodes)
            {
                XmlNodeList nodes = rsx.SelectNodes("root/data");
                foreach (XmlNode node in nodes)
                {
                    if (message.Equals(node.Attributes["name"].Value))
                    {
                        retval = node.SelectSingleNode("value").InnerText;
                        break;
                    }
                }
            }
            // A translated entry whose value is blank also has length zero, so the English text is
            // used for it too.
            if (retval.Length == 0)
            {
                rsx = new XmlDocument();
                rsx.LoadXml(Properties.Resources.Resources_en);
                XmlNodeList nodes = rsx.SelectNodes("root/data");
                foreach (XmlNode node in nodes)
                {
                    if (message.Equals(node.Attributes["name"].Value))
                    {
                        retval = node.SelectSingleNode("value").InnerText;
                        break;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Resource keys passed to Translate; each one equals its field name.
        /// </summary>
        private static readonly String StringBackupFiles = "StringBackupFiles";
        private static readonly String StringBackwardsEc = "StringBackwardsEc";
        private static readonly String StringConnectPower = "StringConnectPower";
        private static readonly String StringExit = "StringExit";
        private static readonly String StringFailed = "StringFailed";
        private static readonly String StringLoadingEc = "StringLoadingEc";
        private static readonly String StringOK = "StringOK";
        private static readonly String StringSuccess = "StringSuccess";
        private static readonly String StringUnknownPower = "StringUnknownPower";
        private static readonly String StringUpToDateEc = "StringUpToDateEc";
        private static readonly String StringWarning = "StringWarning";
        private static readonly String StringMissingDriver = "StringMissingDriver";
        private static readonly String StringIncompatible = "StringIncompatible";
        private static readonly String StringNotResponding = "StringNotResponding";
        private static readonly String StringCorrupt = "StringCorrupt";
        private static readonly String StringUnknownManufacturer = "StringUnknownManufacturer";
        private static readonly String StringNotMs4 = "StringNotMs4";

        /// <summary>
        /// Shared by HexRecord2Array, Array2HexRecord and addressFits. Extended segment address
        /// records set it during parsing, and it keeps the last value afterwards, so each record's
        /// 16-bit address is an offset from the most recent base.
        /// </summary>
        private static int baseAddress = 0;

        /// <summary>
        /// Parses one Intel HEX line and stores data records into codespace. Fields are a colon,
        /// two length digits, four address digits, two type digits, the data, and a two-digit
        /// checksum. Any bad field, more than 16 data bytes, a bad checksum, data past 256 kb or an
        /// unknown type returns false. Example: ":0400100001020304E2" has length 4, address 0x0010,
        /// type 0 and data 01 02 03 04.
        /// </summary>
        private bool HexRecord2Array(String record)
        {
            // Eleven characters is the shortest possible record: colon, length, address, type and
            // checksum with no data.
            if (record.Length < 11)
            {
                return false;
            }
            int dataLen, b12address, checkSum, recordType;
            int[] data;
            char[] colon = record.ToCharArray(0, 1);
            char[] len = record.ToCharArray(1, 2);
            char[] address = record.ToCharArray(3, 4);
            char[] type = record.ToCharArray(7, 2);
            // Everything between the type field and the checksum; its character count is later
            // compared with twice the declared length.
            char[] dataBytes = record.ToCharArray(9, record.Length - 11);
            char[] check = record.ToCharArray(record.Length - 2, 2);
            /* Find the start character of the HEX record. */
            if (1 == colon.Length)
            {
                if (':' != colon[0])
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            /* Find length of record. */
            if (2 == len.Length)
            {
                dataLen = HexChar2Int(len[0], len[1]);
                // A record may declare 0 to 16 data bytes.
                if ((dataLen < 0) || (HEX_RECORD_LENGTH < dataLen))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            /* Find address of data. If base address is non-zero then logical
             * address is equal to base address + given address. This extends
             * this address range. */
            if (4 == address.Length)
            {
                int addrHi = HexChar2Int(address[0], address[1]);
                int addrLo = HexChar2Int(address[2], address[3]);
                if ((addrHi < 0) || (addrLo < 0))
                {
                    return false;
                }
                // Example: address "1234" with baseAddress 0x10000 gives 0x1234 + 0x10000 =
                // 0x11234.
                b12address = addrHi * 256 + addrLo;
                b12address += baseAddress;
            }
            else
            {
                return false;
            }
            /* Determine the record type. */
            if (2 == type.Length)
            {
                recordType = HexChar2Int(type[0], type[1]);
                if (recordType < 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            /* Get the data bytes and place into an array of int. */
            if ((0 != dataLen) && (dataBytes.Length / 2 == dataLen))
            {
                data = new int[dataLen];
                for (int i = 0; i < dataLen; i++)
                {
                    data[i] = HexChar2Int(dataBytes[i * 2], dataBytes[1 + i * 2]);
                    if (data[i] < 0)
                    {
                        return false;
                    }
                }
            }
            else
            {
                data = new int[2];
            }
            /* Get and verify the check sum. */
            if (2 == check.Length)
            {
                checkSum = HexChar2Int(check[0], check[1]);
                if (checkSum < 0)
                {
                    return false;
                }
                // Intel HEX rule: all record bytes, checksum included, must sum to a multiple of
                // 256. The base is subtracted back out so the two address bytes come from the
                // 16-bit field. Example for ":0400100001020304E2": 4 + 0 + 16 + 0 + 1 + 2 + 3 + 4
                // = 30, and 30 + 0xE2 (226) = 256, so the record passes.
                int sum = dataLen + (b12address - baseAddress) / 256 + (b12address - baseAddress) % 256 + recordType + checkSum; /* Start with the fixed fields. */
                for (int i = 0; i < dataLen; i++)
                {
                    sum += data[i];
                }
                if (sum % 256 != 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            /* Save data based on record type. */
            switch (recordType)
            {
                case 0:
                    // The data must fit inside the 256 kb codespace; it may end on its last byte.
                    if (b12address + data.Length <= EC_SIZE_256)
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            codespace[b12address + i] = (byte)data[i];
                        }
                    }
                    else
                    {
                        return false;
                    }
                    break;
                case 1:
                    break;
                case 2:
                    if (2 == data.Length)
                    {
                        baseAddress = (data[0] * 256 + data[1]) * 16;
                    }
                    else
                    {
                        return false;
                    }
                    break;
                case 3:
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one 16-byte type 0 record from codespace at address, with the address field taken
        /// relative to baseAddress. It returns "" when all sixteen bytes are 0xFF, so erased runs
        /// produce no output. address - baseAddress must be below 65536, or the byte casts drop the
        /// high part; addressFits moves baseAddress to keep it in range.
        /// </summary>
        private String Array2HexRecord(int address)
        {
            int sum = 0;
            int extendedAddress;
            StringBuilder len = new StringBuilder(2);
            StringBuilder b12address = new StringBuilder(4);
            StringBuilder dataBytes = new StringBuilder(HEX_RECORD_LENGTH * 2);
            StringBuilder cs = new StringBuilder(2);
            int i;
            int numDataBytes = 0;
            for (i = 0; i < HEX_RECORD_LENGTH; i++)
            {
                byte val = codespace[address + i];
                dataBytes.Append(Byte2HexChar(val));
                sum += val;
                if (0xFF != val)
                {
                    numDataBytes++;
                }
            }
            if (0 == numDataBytes)
            {
                return "";
            }
            sum += HEX_RECORD_LENGTH;
            extendedAddress = address - baseAddress;
            sum += extendedAddress / 256;
            sum += extendedAddress % 256;
            // Example: sixteen 0x00 bytes at relative address 0x0100 give sum = 0 + 16 + 1 + 0 =
            // 17, so the checksum is 256 - 17 = 239 (0xEF). When sum % 256 is 0 this gives 256,
            // and the % 256 below turns it into 00.
            sum = (256 - (sum % 256));
            len.Append(Byte2HexChar(HEX_RECORD_LENGTH));
            b12address.Append(Byte2HexChar((byte)(extendedAddress / 256)));
            b12address.Append(Byte2HexChar((byte)(extendedAddress % 256)));
            cs.Append(Byte2HexChar((byte)(sum % 256)));
            // The type field is fixed at "00", a data record.
            return (":" + len.ToString() + b12address.ToString() + "00" + dataBytes.ToString() + cs.ToString());
        }

        /// <summary>
        /// Returns an extended segment address record, and moves baseAddress, when address is 64 kb
        /// or more past the current base; otherwise it returns "". Example: address 0x12340 with
        /// base 0 masks to 0x10000, which becomes the base, and segment 0x1000. The checksum is 256
        /// - (4 + 0x10 + 0) = 0xEC, giving ":020000021000EC".
        /// </summary>
        private String addressFits(int address)
        {
            if ((address - baseAddress) >= 65536)
            {
                int sum;
                address &= 0xFF0000;
                baseAddress = address;
                address /= 16;
                StringBuilder extendedAddress = new StringBuilder(4);
                StringBuilder cs = new StringBuilder(2);
                sum = 0x04;
                sum += address / 256;
                sum += address % 256;
                sum = (256 - (sum) % 256);
                extendedAddress.Append(Byte2HexChar((byte)(address / 256)));
                extendedAddress.Append(Byte2HexChar((byte)(address % 256)));
                cs.Append(Byte2HexChar((byte)(sum % 256)));
                return (":02000002" + extendedAddress.ToString() + cs.ToString());
            }
            return "";
        }

        /// <summary>
        /// Decodes two hex digits of either case, e.g. 'A','f' gives 10 × 16 + 15 = 175. Any other
        /// character returns -1, and every caller tests for a negative result.
        /// </summary>
        private int HexChar2Int(char hi, char lo)
        {
            int msb;
            if ((hi >= '0') && (hi <= '9'))
            {
                msb = hi - '0';
            }
            else if ((hi >= 'A') && (hi <= 'F'))
            {
                msb = hi - 'A' + 10;
            }
            else if ((hi >= 'a') && (hi <= 'f'))
            {
                msb = hi - 'a' + 10;
            }
            else
            {
                return -1;
            }
            int lsb;
            if ((lo >= '0') && (lo <= '9'))
            {
                lsb = lo - '0';
            }
            else if ((lo >= 'A') && (lo <= 'F'))
            {
                lsb = lo - 'A' + 10;
            }
            else if ((lo >= 'a') && (lo <= 'f'))
            {
                lsb = lo - 'a' + 10;
            }
            else
            {
                return -1;
            }
            return msb * 16 + lsb;
        }

        /// <summary>
        /// Always yields two uppercase digits, e.g. 0x3C gives "3C" and 0x05 gives "05".
        /// </summary>
        private String Byte2HexChar(byte data)
        {
            char hi, lo;
            byte msb = (byte)(data >> 4);
            byte lsb = (byte)(data & 0x0f);
            if (msb < 10)
            {
                hi = (char)(('0') + msb);
            }
            else
            {
                hi = (char)(('A') + (msb - 10));
            }
            if (lsb < 10)
            {
                lo = (char)(('0') + lsb);
            }
            else
            {
                lo = (char)(('A') + (lsb - 10));
            }
            return (hi.ToString() + lo.ToString());
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Restores a minimized or hidden window. Setting Topmost to true and straight back to
        /// false lifts it above other windows without leaving it permanently on top.
        /// </summary>
        public void BringToForeground()
        {
            if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
            {
                this.Show();
                this.WindowState = WindowState.Normal;
            }
            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }

        /// <summary>
        /// Runs every check in order. A failing check appends a message, turns the button into Exit
        /// and returns, so each later step can rely on the earlier ones. Failed reads of the three
        /// EC registers only set ecNotResponding, so all three are tried before the single "not
        /// responding" report. Reaching the end either starts the update, waits for the button, or
        /// exits.
        /// </summary>
        private void MainWindowInitialized(object sender, EventArgs e)
        {
            /* Get the manufacturer and product number. */
            bool isJuniper = false;
            string systemFamily = "";
            try
            {
                // Any exception here, including a null Manufacturer or SystemFamily value whose
                // ToString call throws, leads to the unknown-manufacturer message.
                ManagementClass csc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection mgmtInstances = csc.GetInstances();
                if (mgmtInstances.Count > 0)
                {
                    // The loop stops at the first instance whose family and manufacturer strings
                    // both match exactly; case and spacing must be identical.
                    foreach (ManagementObject co in csc.GetInstances())
                    {
                        string manufacturer = co["Manufacturer"].ToString();
                        systemFamily = co["SystemFamily"].ToString();
                        co.Dispose();
                        if (systemFamily.Equals("MS4") &&
                            manufacturer.Equals("Juniper Systems, Inc."))
                        {
                            isJuniper = true;
                            break;
                        }
                    }
                }
                mgmtInstances.Dispose();
                csc.Dispose();
            }
            catch
            {
                textBoxInfo.Text += Write(StringFailed) + ": ";
                textBoxInfo.Text += WriteLine(StringUnknownManufacturer);
                buttonUpdate.Content = Write(StringExit);
                buttonUpdate.Visibility = Visibility.Visible;
                return;
            }
            if (false == isJuniper)
            {
                textBoxInfo.Text += Write(StringFailed) + ": ";
                textBoxInfo.Text += WriteLine(StringNotMs4);
                buttonUpdate.Content = Write(StringExit);
                buttonUpdate.Visibility = Visibility.Visible;
                return;
            }
            // The driver must be open before any of the register reads below.
            ecDriver = new DriverAccess();
            if (ecDriver.OpenDriver() == false)
            {
                textBoxInfo.Text += Write(StringFailed) + ": ";
                textBoxInfo.Text += WriteLine(StringMissingDriver);
                buttonUpdate.Content = Write(StringExit);
                buttonUpdate.Visibility = Visibility.Visible;
                return;
            }
            /* Check the EC update compatibility. */
            if (ecDriver.ReadEcWord(EC_UPDATE_COMPATIBILITY_VERSION_REG, out compatibilityVersion) == false)
            {
                ecNotResponding = true;
                compatibilityVersion = 0;
            }
            // A failed read skips this check because ecNotResponding is already set; that case is
            // reported after the version read.
            if ((false == ecNotResponding) && (UPDATE_COMPATIBILITY_VERSION != compatibilityVersion) && (0xFFFF != compatibilityVersion))
            {
                textBoxInfo.Text += Write(StringFailed) + ": ";
                textBoxInfo.Text += WriteLine(StringIncompatible);
                buttonUpdate.Content = Write(StringExit);
                buttonUpdate.Visibility = Visibility.Visible;
                return;
            }
            /* Get the chip size. */
            if (ecDriver.ReadEcWord(EC_CHIP_ID_REG, out chipID))
            {
                // Example: chip ID 0x0100 has low byte 0, so it is a 256 kb chip; 0x0137 is a 128
                // kb chip. 0xFFFF is normalized to 0 and a failed read forces true, so both are
                // treated as 256 kb.
                if (0xFFFF == chipID)
                {
                    chipID = 0;
                }
                chipSize256 = (0 == (chipID & 0xFF));
            }
            else
            {
                ecNotResponding = true;
                chipID = 0;
                chipSize256 = true;
            }
            /* Determine the version of the update file. */
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            newECversionMajor = fvi.FileMajorPart;
            newECversionMinor = fvi.FileMinorPart;
            newECversion = newECversionMajor.ToString() + "." + newECversionMinor.ToString("D2");
            this.Title = "EC " + newECversion;
            /* Determine if EC needs updating. */
            if (ecDriver.ReadEcWord(EC_VERSION_REG, out readValue))
            {
                // High byte is the major version and low byte the minor, e.g. 0x0312 gives major
                // 3, minor 18.
                currentECversionMajor = (readValue >> 8) & 0xFF;
                currentECversionMinor = readValue & 0xFF;
            }
            else
            {
                ecNotResponding = true;
                currentECversionMajor = 0;
                currentECversionMinor = 0;
            }
            if (true == ecNotResponding)
            {
                textBoxInfo.Text += Write(StringFailed) + ": ";
                textBoxInfo.Text += WriteLine(StringNotResponding);
                buttonUpdate.Content = Write(StringExit);
                buttonUpdate.Visibility = Visibility.Visible;
                return;
            }
            /* Determine if requested to force or if silent mode is set. */
            foreach (string s in Environment.GetCommandLineArgs())
            {
                if ((true == s.Equals("/ec")) ||
                    (true == s.Equals("/EC")) ||
                    (true == s.Equals("-ec")) ||
                    (true == s.Equals("-EC")))
                {
                    forceUpdate = true;
                    noButtonPresses = true;
                }
                else if ((true == s.Equals("/noreboot")) ||
                    (true == s.Equals("/NOREBOOT")) ||
                    (true == s.Equals("-noreboot")) ||
                    (true == s.Equals("-NOREBOOT")))
                {
                    noReboot = true;
                }
                else if ((true == s.Equals("/nobuttons")) ||
                    (true == s.Equals("/NOBUTTONS")) ||
                    (true == s.Equals("-nobuttons")) ||
                    (true == s.Equals("-NOBUTTONS")))
                {
                    noButtonPresses = true;
                }
                else if ((true == s.Equals("/passive")) ||
                    (true == s.Equals("/PASSIVE")) ||
                    (true == s.Equals("-passive")) ||
                    (true == s.Equals("-PASSIVE")))
                {
                    noButtonPresses = true;
                }
            }
            /* Initialize CODESPACE to all 0xFF. */
            for (int i = 0; i < EC_SIZE_256; i++)
            {
                codespace[i] = 0xFF;
            }
            /* Read the new EC code into CODESPACE. */
            using (MemoryStream ms = new MemoryStream(Properties.Resources.MS4_FW_UPDATER))
            {
                using (StreamReader sr = new StreamReader(ms))
                {
                    while (sr.EndOfStream == false)
                    {
                        string line = sr.ReadLine();
                        if (false == HexRecord2Array(line))
                        {
                            textBoxInfo.Text += Write(StringFailed) + ": ";
                            textBoxInfo.Text += WriteLine(StringCorrupt);
                            buttonUpdate.Content = Write(StringExit);
                            buttonUpdate.Visibility = Visibility.Visible;
                            return;
                        }
                    }
                }
            }
            /* On a 256 kb chip, if the bytes just below the 128 kb slot B
             * start are blank, clear everything between the two slot B
             * start addresses to 0xFF.
             */
            if (true == chipSize256)
            {
                Boolean blank = true;
                for (uint i = 1; i <= 16; i++)
                {
                    if (0xFF != codespace[APP_B_128_START_ADDRESS - i])
                    {
                        blank = false;
                    }
                }
                if (true == blank)
                {
                    for (uint i = APP_B_128_START_ADDRESS; i < APP_B_256_START_ADDRESS; i++)
                    {
                        codespace[i] = 0xFF;
                    }
                }
            }
            /* Determine whether to force update or just do a prompted update. */
            if (true == forceUpdate)
            {
                doUpdate = true;
            }
            else if (currentECversionMajor > newECversionMajor && (currentECversionMajor < 90))
            {
                textBoxInfo.Text += WriteLine(StringWarning);
                textBoxInfo.Text += WriteLine(StringBackwardsEc);
                textBoxInfo.Text += WriteLine("");
                doUpdate = true;
            }
            else if (currentECversionMajor == newECversionMajor && currentECversionMinor > newECversionMinor && (currentECversionMajor < 90))
            {
                textBoxInfo.Text += WriteLine(StringWarning);
                textBoxInfo.Text += WriteLine(StringBackwardsEc);
                textBoxInfo.Text += WriteLine("");
                doUpdate = true;
            }
            else if ((currentECversionMajor == newECversionMajor && currentECversionMinor == newECversionMinor))
            {
                textBoxInfo.Text += WriteLine(StringUpToDateEc);
                textBoxInfo.Text += WriteLine("");
                doUpdate = false;
            }
            else
            {
                doUpdate = true;
            }
            /* If this is a WinPE boot, then disable buttons and reboot. */
            if (File.Exists(WPEUTIL_FILE) == true) noReboot = noButtonPresses = true;
            /* Start the process of updating. */
            if (true == doUpdate)
            {
                // Unattended runs need the charger register to read 1; any other value exits
                // without a message. A failed read of that register still lets the update start.
                if (true == noButtonPresses)
                {
                    if (ecDriver.ReadEcWord(CHARGER_PRESENT_REG, out readValue))
                    {
                        if (1 != readValue)
                        {
                            App.Current.Shutdown();
                            return;
                        }
                    }
                    kickoff_Update();
                }
                else
                {
                    textBoxInfo.Text += WriteLine(StringWarning);
                    textBoxInfo.Text += WriteLine(StringBackupFiles);
                    textBoxInfo.Text += WriteLine(StringConnectPower);
                    buttonUpdate.Content = Write(StringOK);
                    buttonUpdate.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Unattended runs with nothing to do exit immediately; otherwise the user must
                // click Exit.
                if (true == noButtonPresses)
                {
                    App.Current.Shutdown();
                }
                else
                {
                    buttonUpdate.Content = Write(StringExit);
                    buttonUpdate.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Releases the driver once; setting the field to null makes any later closing call skip
        /// it.
        /// </summary>
        private void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (null != ecDriver)
            {
                ecDriver.CloseDriver();
                ecDriver = null;
            }
        }

        /// <summary>
        /// In update mode, a charger reading of 1 lets the update start. Any other reading shows a
        /// failure, clears doUpdate and relabels the button, so the next click exits. A failed read
        /// only shows an unknown-power warning and the update still starts.
        /// </summary>
        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (false == doUpdate)
            {
                App.Current.Shutdown();
            }
            else
            {
                if (true == ecDriver.ReadEcWord(CHARGER_PRESENT_REG, out readValue))
                {
                    if (1 != readValue)
                    {
                        textBoxInfo.Text += WriteLine("");
                        textBoxInfo.Text += Write(StringFailed) + ": ";
                        textBoxInfo.Text += WriteLine(StringConnectPower);
                        doUpdate = false;
                        buttonUpdate.Content = Write(StringExit);
                        return;
                    }
                }
                else
                {
                    textBoxInfo.Text += WriteLine("");
                    textBoxInfo.Text += Write(StringFailed) + ": ";
                    textBoxInfo.Text += WriteLine(StringUnknownPower);
                }
                kickoff_Update();
            }
        }

        private void kickoff_Update()
        {
            // Progress maximum covers the write, read and compare passes (three ticks per page),
            // plus 5% for the erase pause. Example: 2000 pages give 6000 + 300 = 6300.
            uint pagesToWrite = chipSize256 ? APP_PAGES_256 : APP_PAGES_128;
            textBoxInfo.Text += WriteLine("");
            textBoxInfo.Text += Write(StringLoadingEc) + ": " + newECversion;
            textBoxInfo.Text += WriteLine("");
            // Hidden so the update cannot be started a second time while the worker runs;
            // worker_RunWorkerCompleted shows it again.
            buttonUpdate.Visibility = Visibility.Hidden;
            pb1.Value = 0;
            pb1.Maximum = (pagesToWrite * 3);
            pb1.Maximum = pb1.Maximum + (pb1.Maximum / 20);
            pb1.Visibility = Visibility.Visible;
            // RunWorkerAsync is called on the UI thread, so ProgressChanged and RunWorkerCompleted
            // are raised on that thread and may touch pb1 and textBoxInfo. DoWork runs on a pool
            // thread and only uses fields and the driver.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Enters ISP mode, reads the slot and update count, erases the chosen slot, pauses, writes
        /// every page, reads them all back, and repairs mismatched rows. It then rewrites the info
        /// row and leaves ISP mode. Any failure sets success to false and skips the remaining
        /// stages. The outcome is passed as e.Result to worker_RunWorkerCompleted.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            int pbr = 0;
            int twentieth;
            Boolean success = true;
            ushort appSlot = 0;
            ushort updateCount = 0;
            uint i = 0;
            uint appStart;
            uint infoAddress;
            uint pagesToWrite = chipSize256 ? APP_PAGES_256 : APP_PAGES_128;
            uint appSize = chipSize256 ? APP_SIZE_256 : APP_SIZE_128;
            byte[] code = new byte[EC_PAGE_SIZE];
            byte[] newCode = new byte[appSize];
            byte[] info = new byte[EC_PAGE_SIZE];
            // Every later step depends on this write to ISP_ENTER_MODE_REG succeeding.
            if (ecDriver.WriteEcWord(ISP_ENTER_MODE_REG, 0xA5) == true)
            {
                if (ecDriver.ReadEcWord(ISP_APP_SLOT_REG, out appSlot))
                {
                    if (ecDriver.ReadEcWord(ISP_APP_COUNT_REG, out updateCount))
                    {
                        // A slot value of 0x42 selects the slot A addresses and 0x41 selects slot
                        // B, whose start depends on chip size. Any other value fails before
                        // anything is erased.
                        if ((0x42 == appSlot) || (0x41 == appSlot))
                        {
                            if (0x42 == appSlot)
                            {
                                appStart = APP_A_START_ADDRESS;
                                infoAddress = APP_A_INFO_START_ADDRESS;
                                Array.Copy(codespace, appStart, fw, 0, appSize);
                                Array.Copy(codespace, APP_A_256_CRC_START_ADDRESS, info, 0, EC_PAGE_SIZE);
                            }
                            else
                            {
                                appStart = chipSize256 ? APP_B_256_START_ADDRESS : APP_B_128_START_ADDRESS;
                                infoAddress = APP_B_INFO_START_ADDRESS;
                                Array.Copy(codespace, appStart, fw, 0, appSize);
                                Array.Copy(codespace, APP_B_256_CRC_START_ADDRESS, info, 0, EC_PAGE_SIZE);
                            }
                            // After a successful erase, the loop below waits 20 × 100 ms = 2 s
                            // before the first page write.
                            if (ecDriver.EraseApplication(appStart))
                            {
                                // Each of the 20 pauses adds a twentieth of the extra 5% headroom
                                // added to the bar maximum. Example: 256 kb chip writes 2000
                                // pages, so twentieth = 6000 / 20 / 20 = 15 and the pause phase
                                // advances the bar by 300.
                                twentieth = (int)((pagesToWrite * 3) / 20 / 20);
                                for (i = 0; i < 20; i++)
                                {
                                    Thread.Sleep(100);
                                    pbr += twentieth;
                                    (sender as BackgroundWorker).ReportProgress(pbr);
                                }
                                /* Write EC code. */
                                for (i = 0; i < appSize; i += EC_PAGE_SIZE)
                                {
                                    Array.Copy(fw, i, code, 0, EC_PAGE_SIZE);
                                    if (false == ecDriver.WritePage((appStart + i), code, EC_PAGE_SIZE))
                                    {
                                        success = false;
                                        break;
                                    }
                                    pbr++;
                                    (sender as BackgroundWorker).ReportProgress(pbr);
                                }
                                /* Verify EC code. */
                                if (true == success)
                                {
                                    // The slot start is selected once before the sequential page
                                    // reads; programRow does the same for each repaired row.
                                    ecDriver.SelectPage(appStart);
                                    for (i = 0; i < appSize; i += EC_PAGE_SIZE)
                                    {
                                        if (ecDriver.ReadPage((appStart + i), out code, EC_PAGE_SIZE))
                                        {
                                            Array.Copy(code, 0, newCode, i, EC_PAGE_SIZE);
                                        }
                                        else
                                        {
                                            success = false;
                                            break;
                                        }
                                        pbr++;
                                        (sender as BackgroundWorker).ReportProgress(pbr);
                                    }
                                }
                                /* Attempt row repair. */
                                if (true == success)
                                {
                                    // Compares the read-back image byte by byte with fw. On a
                                    // mismatch, the whole 256-byte row holding that byte is
                                    // reprogrammed. Slot starts are multiples of 256 (6144, 68608
                                    // and 134144), so rows in fw line up with flash rows.
                                    for (i = 0; i < appSize; i++)
                                    {
                                        if (fw[i] != newCode[i])
                                        {
                                            rowRepairs++;
                                            success = programRow(appStart, i);
                                            if (false == success)
                                            {
                                                break;
                                            }
                                            // Jumps to the row's last byte so the loop's i++ lands
                                            // on the next row. Example: i = 300 gives 300 + (256 -
                                            // 44) = 512, then 511, then 512.
                                            i += EC_ROW_SIZE - (i % EC_ROW_SIZE);
                                            i--;
                                        }
                                        // One tick per 64 bytes compared, so this pass adds up to
                                        // one tick per page. Bytes skipped after a repair give no
                                        // ticks.
                                        if ((i % EC_PAGE_SIZE) == 0)
                                        {
                                            pbr++;
                                            (sender as BackgroundWorker).ReportProgress(pbr);
                                        }
                                    }
                                }
                                /* Write CRC. */
                                if (true == success)
                                {
                                    // The count the EC reported is raised by one; as a ushort,
                                    // 65535 wraps to 0.
                                    updateCount++;
                                    // Each attempt resets success, erases the info row and
                                    // rewrites both pages. Up to ten attempts are made, and the
                                    // loop stops at the first one whose read-back matches.
                                    for (int retry = 0; retry < 10; retry++)
                                    {
                                        success = true;
                                        if (ecDriver.EraseRow(infoAddress))
                                        {
                                            /* Write CRC page and check. */
                                            ecDriver.WritePage((infoAddress + CRC_OFFSET), info, EC_PAGE_SIZE);
                                            for (i = 0; i < EC_PAGE_SIZE; i++)
                                            {
                                                newCode[i] = 0xFF;
                                            }
                                            ecDriver.ReadPage((infoAddress + CRC_OFFSET), out newCode, EC_PAGE_SIZE);
                                            for (i = 0; i < EC_PAGE_SIZE; i++)
                                            {
                                                if (info[i] != newCode[i])
                                                {
                                                    success = false;
                                                }
                                            }
                                            /* Write count page and check. */
                                            for (i = 0; i < EC_PAGE_SIZE; i++)
                                            {
                                                code[i] = 0xFF;
                                            }
                                            // Stored little-endian in the first two bytes, e.g.
                                            // count 0x0102 gives 02 01; the rest of the page stays
                                            // 0xFF.
                                            code[0] = (byte)(updateCount & 0xFF);
                                            code[1] = (byte)((updateCount >> 8) & 0xFF);
                                            ecDriver.WritePage((infoAddress + UPDATE_COUNT_OFFSET), code, EC_PAGE_SIZE);
                                            for (i = 0; i < EC_PAGE_SIZE; i++)
                                            {
                                                newCode[i] = 0xFF;
                                            }
                                            ecDriver.ReadPage((infoAddress + UPDATE_COUNT_OFFSET), out newCode, EC_PAGE_SIZE);
                                            for (i = 0; i < EC_PAGE_SIZE; i++)
                                            {
                                                if (code[i] != newCode[i])
                                                {
                                                    success = false;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            success = false;
                                        }
                                        if (true == success)
                                        {
                                            break;
                                        }
                                    }
                                }
                                /* Exit */
                                if (true == success)
                                {
                                    // Leaving update mode is retried up to 10 times, 100 ms apart;
                                    // the update fails if every attempt is refused.
                                    success = false;
                                    for (int retry = 0; retry < 10; retry++)
                                    {
                                        if (ecDriver.WriteEcWord(ISP_EXIT_MODE_REG, 0xA5) == true)
                                        {
                                            success = true;
                                            // Outside WinPE, a successful exit from ISP mode sets
                                            // the process exit code to 1.
                                            if (false == File.Exists(WPEUTIL_FILE)) Environment.ExitCode = 1;
                                            if (false == noReboot)
                                            {
                                                // Powers the machine off through a hidden cmd,
                                                // forced after 2 s (shutdown -s -f -t 2). It is
                                                // skipped when noReboot was set by the switch or by
                                                // WinPE.
                                                Process p = new Process();
                                                p.StartInfo.FileName = "cmd";
                                                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                p.StartInfo.Arguments = "/C shutdown -s -f -t 2";
                                                p.Start();
                                            }
                                            break;
                                        }
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                            else
                            {
                                success = false;
                            }
                        }
                        else
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }
                }
                else
                {
                    success = false;
                }
            }
            else
            {
                success = false;
            }
            e.Result = success;
        }

        /// <summary>
        /// The worker reports absolute tick counts rather than percentages; they are used directly
        /// as the bar value against the maximum set in kickoff_Update.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            pb1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// On success, unattended runs exit at once. Otherwise the bar is hidden, the button
        /// becomes Exit, and doUpdate is cleared so the next click shuts down.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            textBoxInfo.Text += WriteLine("");
            if ((bool)e.Result)
            {
                textBoxInfo.Text += WriteLine(StringSuccess);
                if (true == noButtonPresses)
                {
                    App.Current.Shutdown();
                }
            }
            else
            {
                textBoxInfo.Text += WriteLine(StringFailed);
            }
            pb1.Visibility = Visibility.Hidden;
            buttonUpdate.Content = Write(StringExit);
            buttonUpdate.Visibility = Visibility.Visible;
            doUpdate = false;
        }

        /// <summary>
        /// Reprograms the 256-byte row containing startAddress + offset. It erases the row, writes
        /// its four pages from fw, reads them back and compares all 256 bytes. Up to ten attempts
        /// are made, and false is returned only if every attempt fails.
        /// </summary>
        private bool programRow(uint startAddress, uint offset)
        {
            Boolean success = false;
            uint i;
            byte[] code = new byte[EC_PAGE_SIZE];
            byte[] row = new byte[EC_ROW_SIZE];
            uint retry;
            // The mask clears the low 8 bits to reach the row start. Example: 6144 + 300 = 6444
            // becomes 6400, so offset becomes 256, the row's position in fw.
            uint rowAddress = (startAddress + offset) & (0xFFFFFFFF ^ (EC_ROW_SIZE - 1));
            offset = rowAddress - startAddress;
            for (retry = 0; retry < 10; retry++)
            {
                success = true;
                if (ecDriver.EraseRow(rowAddress))
                {
                    // The results of these writes and reads are not checked individually; only the
                    // final byte comparison sets success.
                    Array.Copy(fw, offset, code, 0, EC_PAGE_SIZE);
                    ecDriver.WritePage(rowAddress, code, EC_PAGE_SIZE);
                    Array.Copy(fw, (offset + EC_PAGE_SIZE), code, 0, EC_PAGE_SIZE);
                    ecDriver.WritePage((rowAddress + EC_PAGE_SIZE), code, EC_PAGE_SIZE);
                    Array.Copy(fw, (offset + (EC_PAGE_SIZE * 2)), code, 0, EC_PAGE_SIZE);
                    ecDriver.WritePage((rowAddress + (EC_PAGE_SIZE * 2)), code, EC_PAGE_SIZE);
                    Array.Copy(fw, (offset + (EC_PAGE_SIZE * 3)), code, 0, EC_PAGE_SIZE);
                    ecDriver.WritePage((rowAddress + (EC_PAGE_SIZE * 3)), code, EC_PAGE_SIZE);
                    ecDriver.SelectPage(rowAddress);
                    ecDriver.ReadPage(rowAddress, out code, EC_PAGE_SIZE);
                    Array.Copy(code, 0, row, 0, EC_PAGE_SIZE);
                    ecDriver.ReadPage((rowAddress + EC_PAGE_SIZE), out code, EC_PAGE_SIZE);
                    Array.Copy(code, 0, row, EC_PAGE_SIZE, EC_PAGE_SIZE);
                    ecDriver.ReadPage((rowAddress + (EC_PAGE_SIZE * 2)), out code, EC_PAGE_SIZE);
                    Array.Copy(code, 0, row, (EC_PAGE_SIZE * 2), EC_PAGE_SIZE);
                    ecDriver.ReadPage((rowAddress + (EC_PAGE_SIZE * 3)), out code, EC_PAGE_SIZE);
                    Array.Copy(code, 0, row, (EC_PAGE_SIZE * 3), EC_PAGE_SIZE);
                    for (i = 0; i < EC_ROW_SIZE; i++)
                    {
                        if (fw[offset + i] != row[i])
                        {
                            success = false;
                        }
                    }
                }
                else
                {
                    success = false;
                }
                if (true == success)
                {
                    break;
                }
            }
            return success;
        }
    }
}

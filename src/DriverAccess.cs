using System;
using System.Runtime.InteropServices;

namespace MS4AppECUpdater
{
    /// <summary>
    /// Client of the EC driver: each call but OpenDriver and CloseDriver is one DeviceIoControl
    /// request, and answers false when the request fails.
    /// </summary>
    public class DriverAccess
    {
        // Device that the EC driver creates.
        private const string DEVICE_NAME = @"\\.\EcAccess";
        // CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS): in register; out word.
        private const uint IOCTL_READ_EC_WORD = 0x222000;
        // Function 0x801: in register, then word; no out.
        private const uint IOCTL_WRITE_EC_WORD = 0x222004;
        // Function 0x802: in address of the application slot; no out.
        private const uint IOCTL_ERASE_APPLICATION = 0x222008;
        // Function 0x803: in address of the row; no out.
        private const uint IOCTL_ERASE_ROW = 0x22200C;
        // Function 0x804: in address of the page; no out.
        private const uint IOCTL_SELECT_PAGE = 0x222010;
        // Function 0x805: in address of the page, then its bytes; no out.
        private const uint IOCTL_WRITE_PAGE = 0x222014;
        // Function 0x806: in address of the page; out its bytes.
        private const uint IOCTL_READ_PAGE = 0x222018;
        // A register is one byte.
        private const int REGISTER_SIZE = 1;
        // A word is two bytes, little-endian.
        private const int WORD_SIZE = 2;
        // An address is four bytes, little-endian.
        private const int ADDRESS_SIZE = 4;

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint ioControlCode, byte[] inBuffer, uint inBufferSize,
            byte[] outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private IntPtr device = INVALID_HANDLE_VALUE;

        public bool OpenDriver()
        {
            device = CreateFile(DEVICE_NAME, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            return (INVALID_HANDLE_VALUE != device);
        }

        public void CloseDriver()
        {
            if (INVALID_HANDLE_VALUE != device)
            {
                CloseHandle(device);
                device = INVALID_HANDLE_VALUE;
            }
        }

        public bool ReadEcWord(byte register, out UInt16 value)
        {
            byte[] word = new byte[WORD_SIZE];
            bool success = Request(IOCTL_READ_EC_WORD, new byte[REGISTER_SIZE] { register }, word);
            value = (UInt16)(word[0] | (word[1] << 8));
            return success;
        }

        public bool WriteEcWord(byte register, UInt16 value)
        {
            byte[] request = new byte[REGISTER_SIZE + WORD_SIZE] { register, (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) };
            return Request(IOCTL_WRITE_EC_WORD, request, null);
        }

        public bool EraseApplication(uint address)
        {
            return Request(IOCTL_ERASE_APPLICATION, AddressRequest(address, 0), null);
        }

        public bool EraseRow(uint address)
        {
            return Request(IOCTL_ERASE_ROW, AddressRequest(address, 0), null);
        }

        public bool SelectPage(uint address)
        {
            return Request(IOCTL_SELECT_PAGE, AddressRequest(address, 0), null);
        }

        public bool WritePage(uint address, byte[] data, uint length)
        {
            byte[] request = AddressRequest(address, length);
            Array.Copy(data, 0, request, ADDRESS_SIZE, length);
            return Request(IOCTL_WRITE_PAGE, request, null);
        }

        /// <summary>
        /// Hands back an array of length bytes even when the request fails.
        /// </summary>
        public bool ReadPage(uint address, out byte[] data, uint length)
        {
            data = new byte[length];
            return Request(IOCTL_READ_PAGE, AddressRequest(address, 0), data);
        }

        /// <summary>
        /// Returns a request that starts with the address, with room for length bytes after it.
        /// </summary>
        private static byte[] AddressRequest(uint address, uint length)
        {
            byte[] request = new byte[ADDRESS_SIZE + length];
            for (int i = 0; i < ADDRESS_SIZE; i++)
            {
                request[i] = (byte)((address >> (8 * i)) & 0xFF);
            }
            return request;
        }

        /// <summary>
        /// Sends one request; a reply must fill the whole of output.
        /// </summary>
        private bool Request(uint ioControlCode, byte[] input, byte[] output)
        {
            uint outputSize = (null == output) ? 0 : (uint)output.Length;
            uint bytesReturned;
            if (false == DeviceIoControl(device, ioControlCode, input, (uint)input.Length, output, outputSize, out bytesReturned, IntPtr.Zero))
            {
                return false;
            }
            return (outputSize == bytesReturned);
        }
    }
}

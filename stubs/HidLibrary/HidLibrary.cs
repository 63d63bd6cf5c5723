// Stand-in for HidLibrary (USB HID devices on Windows). The devices are listed in the plain text
// file that the environment variable HIDLIBRARY_DEVICES names, one a line:
//     <vendor id> <product id> <device path>
// ids in decimal or 0x-hex; blank lines and lines starting with # are skipped. No file: no
// devices. Each report written to an open device is appended to the file "<that file>.writes"
// as a line "<device path> <bytes in hex, dash-separated>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HidLibrary
{
    public static class HidDevices
    {
        internal static string ListFile
        {
            get { return Environment.GetEnvironmentVariable("HIDLIBRARY_DEVICES"); }
        }

        /// <summary>
        /// The listed devices of that vendor and, when product ids are given, of one of them.
        /// </summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return Listed().Where(d => d.Attributes.VendorId == vendorId
                && (productIds.Length == 0 || productIds.Contains(d.Attributes.ProductId))).ToList();
        }

        internal static IEnumerable<HidDevice> Listed()
        {
            string file = ListFile;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                yield break;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3 || fields[0].StartsWith("#"))
                {
                    continue;
                }
                yield return new HidDevice(ParseId(fields[0]), ParseId(fields[1]), fields[2]);
            }
        }

        private static int ParseId(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public class HidDeviceAttributes
    {
        internal HidDeviceAttributes(int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
        }

        public int VendorId { get; private set; }

        public int ProductId { get; private set; }
    }

    public class HidDevice
    {
        private static readonly object WriteLock = new object();

        internal HidDevice(int vendorId, int productId, string devicePath)
        {
            Attributes = new HidDeviceAttributes(vendorId, productId);
            DevicePath = devicePath;
        }

        public HidDeviceAttributes Attributes { get; private set; }

        public string DevicePath { get; private set; }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// True while the list file still lists this device path.
        /// </summary>
        public bool IsConnected
        {
            get { return HidDevices.Listed().Any(d => d.DevicePath == DevicePath); }
        }

        /// <summary>
        /// Opens only a connected device.
        /// </summary>
        public void OpenDevice()
        {
            IsOpen = IsConnected;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        /// <summary>
        /// False, and nothing written, when the device is not open.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (!IsOpen)
            {
                return false;
            }
            lock (WriteLock)
            {
                File.AppendAllText(HidDevices.ListFile + ".writes", DevicePath + " " + BitConverter.ToString(data) + Environment.NewLine);
            }
            return true;
        }
    }
}

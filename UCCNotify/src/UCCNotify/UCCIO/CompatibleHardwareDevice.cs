using System;
using System.Collections.Generic;
using System.Linq;
using UCCNotify.UCCIO;
using HidLibrary;
using UCCNotify.UCCUtilities;
using QualaLio;

namespace UCCNotify.UCCIO
{
    // Information class about a compatible hardware device.
    // All hardware needs to have a VendorID, ProductID and a
    // substring of the DevicePath to make sure its the proper device.
    public class CompatibleHardwareDevice
    {
        /// <summary>
        /// DevicePath is a lowercase substring matched against the device's path.
        /// </summary>
        public CompatibleHardwareDevice(int vendorId, int productId, string devicePath)
        {
            VendorId = vendorId;
            ProductId = productId;
            DevicePath = devicePath;
        }

        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public String DevicePath { get; private set; }
    }

    // Compatible devices to be used in the application
    public static class CompatibleHardwareDevices
    {
        /// <summary>
        /// Both entries share vendor 1008 and the same interface and collection path fragment. Only
        /// 0x1441 gets function key support in Accessory.
        /// </summary>
        private static List<CompatibleHardwareDevice> DeviceList = new List<CompatibleHardwareDevice>()
        {
            new CompatibleHardwareDevice ( 1008 , 0x1441 , "mi_01&col02") ,
            new CompatibleHardwareDevice ( 1008 , 0x204A , "mi_01&col02") ,
        };

        // Returns all Compatible Devices stored in DeviceList
        public static IList<CompatibleHardwareDevice> All()
        {
            // This prevents the accidental editing of the List
            return DeviceList.AsReadOnly();
        }

        // Returns a list of Hids that are currently connected and are compatible
        public static IList<HidDevice> ConnectedHids()
        {
            List<HidDevice> activeSupportedDevices = new List<HidDevice>();
            foreach (CompatibleHardwareDevice device in All())
            {
                // Enumeration already filters by vendor and product. The checks below repeat that
                // filter and add the connection and path tests.
                IEnumerable<HidDevice> allDevices = HidDevices.Enumerate(device.VendorId, device.ProductId);
                if (allDevices != null)
                {
                    foreach (HidDevice hidDevice in allDevices.ToList())
                    {
                        if (hidDevice != null)
                        {
                            // Checks that the attributes match a compatible device
                            if (hidDevice.Attributes.VendorId.Equals(device.VendorId))
                            {
                                if (hidDevice.Attributes.ProductId.Equals(device.ProductId) && hidDevice.IsConnected)
                                {
                                    // Opens the device so data can be read and written to it.
                                    hidDevice.OpenDevice();
                                    // Checks the devicepath of the connected hid to make sure its the correct device.
                                    string tempDevicePath = hidDevice.DevicePath;
                                    // The path is lowercased because the list entries are
                                    // lowercase. One physical keyboard exposes several HID
                                    // interfaces, and only the matching collection is kept.
                                    if (!String.IsNullOrEmpty(tempDevicePath) && tempDevicePath.ToLower().Contains(device.DevicePath))
                                    {
                                        activeSupportedDevices.Add(hidDevice);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return activeSupportedDevices;
        }
    }
}

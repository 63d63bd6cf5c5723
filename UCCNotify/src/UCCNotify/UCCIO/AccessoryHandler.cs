/*
 * Finds supported keyboard accessories among the HID devices and records them in a static list
 * that LEDHandler reads when it writes LED reports. The constructor loads the supported product
 * ids and their values from the registry, then rescans the devices. If anything is connected it
 * keeps the mute state; if nothing is, it declines all calls and clears shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidLibrary;
using UCCNotify.UCCUtilities;
using UCCNotify.UCCCore;
using Microsoft.Lync.Model;
using System.Management;

namespace UCCNotify.UCCIO
{
    public class AccessoryHandler
    {
        private Dictionary<int, bool> HPSupportAccessories;
        /// <summary>
        /// Static and shared: LEDHandler.WriteDataOutput writes to every accessory in it, so this
        /// list is the set of devices that receive LED output.
        /// </summary>
        private static List<Accessory> activeAccessories = new List<Accessory>();

        public static List<Accessory> ActiveAccessories
        {
            get { return activeAccessories; }
            set { activeAccessories = value; }
        }

        public AccessoryHandler()
        {
            Global.Log.TraceIn();
            HPSupportAccessories = Utilities.GetRegistryAccessoryInfo();

            AddConnectedKeyboardDevices();

            // A notebook or hub flagged in UCCClientManager counts as connected even when no
            // accessory was found.
            if (ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsElnoTroNotebookConnected || UCCClientManager.Instance.IsUniteHub)
            {
                SetHPDeviceConnected();
            }
            else
            {
                SetHPDeviceDisconnectedState();
            }
            Global.Log.TraceOut();
        }


        /*This function is to set all the laptop settings after the user connects a keyboard*/
        private static void SetHPDeviceConnected()
        {
            Global.Log.TraceIn();
           
            Utilities.PersistMuteState();
            Global.Log.TraceOut();
        }

        private static void SetHPDeviceDisconnectedState()
        {
            Global.Log.TraceIn();

            // Declining with true and clearing the static variables and the accessory list leave
            // no call or device state behind for a later connection.
            UCCClientManager.Instance.DeclineAllUccAppCalls(true);
            Utilities.ClearAllStaticVariables();

            ActiveAccessories.Clear();
            Global.Log.TraceOut();
        }

        private void AddConnectedKeyboardDevices()
        {
            try
            {
                // Cleared first so a rescan replaces entries rather than adding duplicates.
                ActiveAccessories.Clear();

                foreach (var productId in HPSupportAccessories.Keys)
                {
                    if (HidDevices.Enumerate(0x3F0, new[] { productId }) != null)
                    {
                        IEnumerable<HidDevice> devices = HidDevices.Enumerate(0x3F0, new[] { productId });
                        foreach (HidDevice hidDevice in devices.ToList())
                        {
                            // Each device is opened before the check. It is kept only if opening
                            // succeeded and its path names one of three interface collections;
                            // every other device is closed again. The registry value for the
                            // product travels with the accessory.
                            hidDevice.OpenDevice();
                            string devicePath = hidDevice.DevicePath;
                            if (hidDevice.IsOpen && (devicePath.Contains ("mi_01&col02") || devicePath.Contains ("mi_01&col03") || devicePath.Contains("mi_01&col04")))
                            {
                                ActiveAccessories.Add(new Accessory(hidDevice, 0x3F0, productId, HPSupportAccessories[productId]));
                            }
                            else
                            {
                                hidDevice.CloseDevice();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan but keeps the accessories already added.
                Global.LogException(ex);
            }
        }

    }
}

/*
 * Holds one HID accessory together with its vendor and product ids and two flags, and closes the
 * device if it is still open when the object is finalized. IsF10Support is derived from the
 * product id and is the flag read by the function-key handler's control-panel check.
 */
using HidLibrary;
using QualaLio;
using UCCNotify.UCCUtilities;

namespace UCCNotify.UCCIO
{
    public class Accessory
    {
        private bool isUCCKeyboard;
        private bool isF10Support;
        private int vendorID;
        private int productID;
        private HidDevice hidDevice;
         
        public Accessory(HidDevice hidDev, int vid, int pid, bool isUCC)
        {
            this.Hiddevice = hidDev;
            this.VendorID = vid;
            this.ProductID = pid;
            this.IsUCCKeyboard = isUCC;
            // Computed once here and true only for product id 0x1441; later changes to ProductID
            // do not update it.
            this.IsF10Support = (this.ProductID == 0x1441);
        }

        /// <summary>
        /// Runs on the finalizer thread, at a time the garbage collector chooses.
        /// </summary>
        ~Accessory()
        {
            // the destructor that closes the accessory.
            if (this.Hiddevice.IsOpen)
            {
                this.Hiddevice.CloseDevice();
            }
        }

        public bool IsUCCKeyboard
        {
            get { return isUCCKeyboard; }
            set { isUCCKeyboard = value; }
        }
        public bool IsF10Support
        {
            get { return isF10Support; }
            set { isF10Support = value; }
        }
        public int VendorID
        {
            get { return vendorID; }
            set { vendorID = value; }
        }
        public int ProductID
        {
            get { return productID; }
            set { productID = value; }
        }
        public HidDevice Hiddevice
        {
            get { return hidDevice; }
            set { hidDevice = value; }
        }
    }
}

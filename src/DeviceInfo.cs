using System;
using System.Collections.Generic;
using System.Net;

namespace XL5Dash
{
    /// <summary>
    /// A bag of the key/value pairs from a device's beacons. Keys match the text beacon line names,
    /// e.g. "GUID:..." is stored under GUID.
    /// </summary>
    public class DeviceInfo
    {
        // Constants used for lookup of device broadcast values
        public const string GUID_KEY = "GUID";
        public const string PRODUCT_NAME_KEY = "PRODUCT_NAME";
        public const string PRODUCT_TYPE_KEY = "PRODUCT_TYPE";
        public const string SERIAL_NUMBER_KEY = "SERIAL_NUMBER";
        public const string USER_KEY = "USER";
        public const string DEVICE_NAME_KEY = "DEVICE_NAME";
        public const string PROTOCOL_VERSION_KEY = "PROTOCOL_VERSION";
        public const string PROTOCOL_VERSION_OLDEST_KEY = "PROTOCOL_VERSION_OLDEST";
        public const string RESPOND_ALL_KEY = "RESPOND_ALL";
        public const string RESPOND_XL5_KEY = "RESPOND_XL5";
        public const string NETWORK_NAME_KEY = "NETWORK_NAME";

        // This dictionary contains all the broadcast values given to us
        private Dictionary<string, string> mDeviceInfo = new Dictionary<string, string>();

        // Accessors

        public DeviceInfo()
        {
            // These make us know that there is no valid data
            mDeviceInfo[PRODUCT_NAME_KEY] = "Unknown";
            mDeviceInfo[SERIAL_NUMBER_KEY] = "";
        }

        // Device IP address
        public IPEndPoint IpAddress
        {
            get;
            set;
        }

        // Time of last heard
        public DateTime TimeReceived
        {
            get;
            set;
        }

        // The index of this device relative to its discovery order
        public int Index
        {
            get;
            set;
        }

        // Product name
        public string ProductName
        {
            get { return this[PRODUCT_NAME_KEY]; }
        }

        // Serial number
        public string SerialNumber
        {
            get { return this[SERIAL_NUMBER_KEY]; }
        }

        // Indicates of this device is in recovery/diags mode
        public bool InRecovery
        {
            get;
            set;
        }

        // Allows the caller to look up device properties
        public string this[string property]
        {
            get
            {
                // Missing keys read as an empty string instead of throwing. The setter adds a key
                // or overwrites it.
                if (!mDeviceInfo.ContainsKey(property))
                {
                    return "";
                }
                return mDeviceInfo[property];
            }
            set
            {
                mDeviceInfo[property] = value;
            }
        }

        // Debug helper for displaying the device
        public override string ToString()
        {
            // Both keys are seeded by the constructor, so these direct lookups do not throw.
            return "Product=" + mDeviceInfo[PRODUCT_NAME_KEY] + ", S/N=" + mDeviceInfo[SERIAL_NUMBER_KEY];
        }
    }
}

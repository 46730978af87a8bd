/*
 * Wraps the phone's network status flags and its change event, and reads two device facts: a hex
 * form of the unique device ID and the free space left in the application's isolated storage.
 */
using System;
using Microsoft.Phone.Info;
using System.Text;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Net.NetworkInformation;

namespace Obritia.Utilities
{
    public static class NetworkHelper
    {
        //网络是否可用
        public static bool IsNetworkAvailable()
        {
            return DeviceNetworkInformation.IsNetworkAvailable;
        }
        //wifi是否可用
        public static bool IsWifiEnabled()
        {
            return DeviceNetworkInformation.IsWiFiEnabled;
        }
        //蜂窝网络是否可用
        public static bool IsCellularDataEnabled()
        {
            return DeviceNetworkInformation.IsCellularDataEnabled;
        }

        //网络状态发生变化事件
        public static void RegisterNetworkAvailabilityChangedEvent(EventHandler<NetworkNotificationEventArgs> delegateEvent)
        {
            // The handler is added to the platform event, and nothing here removes it again.
            DeviceNetworkInformation.NetworkAvailabilityChanged += delegateEvent;
        }
    }

    public class DeviceInformation
    {
        //获取手机唯一编号
        public static string GetDeviceUniqueId()
        {
            byte[] deviceIdBytes = DeviceExtendedProperties.GetValue("DeviceUniqueId") as byte[];
            // A fixed placeholder is returned when the property is missing or is not a byte array.
            if (deviceIdBytes == null)
            { 
                return "UnknownDevice";
            }
            StringBuilder builder = new StringBuilder();
            foreach (byte b in deviceIdBytes)
            {
                // Each byte becomes two uppercase hex digits, so bytes 0x0A and 0xFF give "0AFF".
                builder.AppendFormat("{0:X2}", b);
            }
            return builder.ToString();
        }
        //获取手机可用空间
        public static long GetDeviceAvailableSpace()
        {
            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return iso.AvailableFreeSpace;
            }
        }
    }
}

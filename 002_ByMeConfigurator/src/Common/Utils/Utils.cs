using ByMeConfigurator.Common.Model;

namespace ByMeConfigurator.Common.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Phones are not offered the Bluetooth (BLEG) gateways.
        /// </summary>
        public static bool PhoneCanConnectToDevice(ByMeGateway device)
        {
            return device?.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth;
        }
    }
}

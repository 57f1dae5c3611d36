using Android.Content;
using AndroidX.LocalBroadcastManager.Content;

namespace ByMeConfigurator.Droid.Service
{
    /// <summary>
    /// Tells the open lists that the stores or the gateway connection changed; the actions are
    /// the ones the lists' receivers register.
    /// </summary>
    public static class BroadcastEventManager
    {
        public const string ActionPlantRepositoryUpdated = "BroadcastEventManager.Action.REPOSITORY_UPDATED_PLANT";
        public const string ActionGatewayRepositoryUpdated = "BroadcastEventManager.Action.REPOSITORY_UPDATED_GATEWAY";
        public const string ActionConnectionUpdated = "BroadcastEventManager.Action.CONNECTION_UPDATED";

        public static void SendPlantRepositoryUpdatedBroadcast(Context context) => Send(context, ActionPlantRepositoryUpdated);

        public static void SendGatewayRepositoryUpdatedBroadcast(Context context) => Send(context, ActionGatewayRepositoryUpdated);

        public static void SendConnectionStatusUpdatedBroadcast(Context context) => Send(context, ActionConnectionUpdated);

        private static void Send(Context context, string action)
        {
            LocalBroadcastManager.GetInstance(context).SendBroadcast(new Intent(action));
        }
    }
}

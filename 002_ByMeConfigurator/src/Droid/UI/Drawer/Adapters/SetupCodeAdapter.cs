/*
 * Turns a third-party client setup code into four untitled information rows. The rows are the code
 * value, its expiry, the client's display name and the owning vendor's name. The expiry reads as
 * "does not expire" unless a positive Unix expiration time is set.
 */
using System;
using System.Collections.Generic;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.Model;
using Android.Content;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class SetupCodeAdapter : BaseInfoListAdapter
    {
        public SetupCodeAdapter(Context context, ThirdPartyClientSetupCode setupCode, ThirdPartyVendor vendor) : base(context, MakeList(context, setupCode, vendor))
        {
        }

        static List<InfoItem> MakeList(Context context, ThirdPartyClientSetupCode setupCode, ThirdPartyVendor vendor)
        {
            List<InfoItem> list = new List<InfoItem>();

            list.Add(new InfoItem(Resource.String.setup_code, setupCode.Value, InfoItem.InfoSection.NoTitle));

            string expire = context.GetString(Resource.String.setup_code_not_expire);
            // A value of zero or below keeps the "does not expire" text. Only a positive value is
            // formatted in local time.
            if (setupCode.UnixExpirationTime > 0)
            {
                expire = setupCode.GetPrintFriendlyLocalExpirationTime();
            }

            list.Add(new InfoItem(Resource.String.setup_code_expiration_date, expire, InfoItem.InfoSection.NoTitle));
            list.Add(new InfoItem(Resource.String.client_name, setupCode.DisplayName, InfoItem.InfoSection.NoTitle));
            list.Add(new InfoItem(Resource.String.client_plant_owner, vendor.Name, InfoItem.InfoSection.NoTitle));
            return list;
        }
    }
}

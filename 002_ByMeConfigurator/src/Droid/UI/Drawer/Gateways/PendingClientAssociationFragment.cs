/*
 * Shows the details of a third-party client setup code that is still waiting to be associated, and
 * lets the user cancel that association. The setup code and its vendor travel as JSON strings in
 * the fragment arguments. The setup code feeds the list adapter once at bind time, while the
 * vendor is read again from the arguments whenever an adapter is built or the remove button is
 * clicked. SetupCodeChanged lets the host swap in a newer setup code, or close the screen once the
 * code is no longer enabled.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics.Drawables;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    #region PendingClientAssociationFragment

    public class PendingClientAssociationFragment : BaseDrawerFragment
    {
        // Constants

        #region Constants

        protected const string ArgumentVendor = "ByMeConfigurator.Droid.UI.PendingClientAssociationFragment.Arguments.ArgumentVendor";
        protected const string ArgumentSetupCode = "ByMeConfigurator.Droid.UI.PendingClientAssociationFragment.Arguments.ArgumentSetupCode";
        #endregion

        // Members

        #region Private members

        private Button removePendingAssociationButton;
        private ListView listView;
        private LinearLayout loadingView;
        #endregion

        // Methods

        #region ctor/lifecycle

        public static PendingClientAssociationFragment NewInstance(ThirdPartyClientSetupCode setupCode, ThirdPartyVendor vendor)
        {
            var fragment = new PendingClientAssociationFragment();

            var args = new Bundle();
            // Both objects are stored as JSON because a Bundle holds only simple values; each
            // reader deserializes its own copy.
            args.PutString(ArgumentSetupCode, JsonConvert.SerializeObject(setupCode));
            args.PutString(ArgumentVendor, JsonConvert.SerializeObject(vendor));

            fragment.Arguments = args;

            return fragment;
        }
        #endregion

        #region Base implementation

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.RemovePendingAssociation;
        }
        protected override string GetTitle()
        {
            return GetString(Resource.String.thirdparty_pendingassociation);
        }

        protected override void AttachEventHandlers()
        {
            removePendingAssociationButton.Click += RemovePendingAssociationButton_Click;
        }
        protected override void DetachEventHandlers()
        {
            removePendingAssociationButton.Click -= RemovePendingAssociationButton_Click;
        }

        protected override void BindSubviews(View view)
        {
            removePendingAssociationButton = view.FindViewById<Button>(Resource.Id.RemovePendingAssociationButton);
            listView = view.FindViewById<ListView>(Resource.Id.ListView);
            loadingView = view.FindViewById<LinearLayout>(Resource.Id.ProgressBarLayout);

            var setupCode = JsonConvert.DeserializeObject<ThirdPartyClientSetupCode>(Arguments.GetString(ArgumentSetupCode));
            // Posted to the list's queue so the adapter is assigned on the UI thread.
            listView.Post(() => listView.Adapter = CreateListAdapter(setupCode));
        }
        #endregion

        #region Event handlers
        
        private void RemovePendingAssociationButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The host needs the vendor's SFId to cancel the pending association for that
                // vendor.
                var vendor = JsonConvert.DeserializeObject<ThirdPartyVendor>(Arguments.GetString(ArgumentVendor));
                (Activity as ThirdPartyClientsActivity).RemovePendingAssociation(vendor.SFId);
            }
            catch(Exception ex)
            {
                // Any failure, such as unreadable JSON in the arguments or a host activity of
                // another type, is logged rather than thrown.
                PCLLogger.Error("Error during removing of pending association ", ex);
            }
            finally
            {
                // Runs on success and failure alike, so the screen always closes after the button
                // is pressed.
                PopFragment();
            }
        }
        #endregion

        #region Private methods

        protected IListAdapter CreateListAdapter(ThirdPartyClientSetupCode setupCode)
        {
            // Deserialized again on each call rather than cached, so every adapter gets its own
            // vendor object.
            var vendor = JsonConvert.DeserializeObject<ThirdPartyVendor>(Arguments.GetString(ArgumentVendor));
            var adapter = new SetupCodeAdapter(Context, setupCode, vendor);

            return adapter;
        }

        public void SetupCodeChanged(ThirdPartyClientSetupCode newSetupCode)
        {
            listView.Post(() =>
            {
                // The loading view stays visible on the disabled path, because the fragment is
                // popped instead.
                loadingView.Visibility = ViewStates.Visible;

                // Example: an update with IsEnabled true rebuilds the list with the new code and
                // hides the loader. IsEnabled false means the code is no longer pending, so the
                // screen closes.
                if (newSetupCode.IsEnabled)
                {
                    listView.Adapter = CreateListAdapter(newSetupCode);
                    loadingView.Visibility = ViewStates.Gone;
                }
                else
                {
                    PopFragment();
                }
            });
        }

        #endregion
    }

    #endregion
}

/*
 * Lets the user name a new third-party client and pick its vendor, then hands both to the hosting
 * ThirdPartyClientsActivity. The vendor list arrives as JSON in the fragment arguments and is read
 * back in OnCreate. Its names fill both the picker dialog and the vendor label, and the label's
 * text is later the key used to find the chosen vendor. Typed input passes through this class's
 * own input filter, and AddClient checks the name before it shows the spinner and pops the
 * fragment.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics.Drawables;
using ByMeConfigurator.Common.Model;
using System.Collections.Generic;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Common.Service;
using System.Linq;
using ByMeConfigurator.Droid.UI.Common;
using Newtonsoft.Json;
using Android.Text;
using Java.Lang;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    #region AddThirdPartyClientFragment

    public class AddThirdPartyClientFragment : BaseDrawerFragment, IInputFilter
    {
        // Constants

        #region Constants

        protected const string ArgumentVendorsList = "ByMeConfigurator.Droid.UI.AddThirdPartyClientFragment.Arguments.ArgumentVendorsList";
        #endregion

        // Members

        #region Private members

        private LinearLayout loadingView;
        private EditText clientNameET;
        private Button saveButton;
        private TextView vendorsTV;

        /// <summary>
        /// Filled in OnCreate from the arguments; the empty lists only cover the time before that.
        /// </summary>
        private List<ThirdPartyVendor> vendors = new List<ThirdPartyVendor>();
        /// <summary>
        /// Kept in the same order as vendors, so index 0 here is the default label and the same
        /// list backs the picker.
        /// </summary>
        private List<string> vendorsNames = new List<string>();
        #endregion

        // Methods

        #region ctor/lifecycle
        public static AddThirdPartyClientFragment NewInstance(List<ThirdPartyVendor> vendors)
        {
            var fragment = new AddThirdPartyClientFragment();

            var args = new Bundle();
            // A Bundle cannot hold the list as objects, so it goes in as a JSON string that
            // OnCreate reverses.
            args.PutString(ArgumentVendorsList, JsonConvert.SerializeObject(vendors));

            fragment.Arguments = args;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var strVendors = Arguments.GetString(ArgumentVendorsList);
            vendors = JsonConvert.DeserializeObject<List<ThirdPartyVendor>>(strVendors);
            // Names are derived once here; the label and the picker show only these strings.
            vendorsNames = vendors.Select(v => v.Name).ToList();
        }
        #endregion

        #region Base implementation

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.AddThirdPartyClient;
        }
        protected override string GetTitle()
        {
            return GetString(Resource.String.thirdparty_addclient);
        }

        protected override void BindSubviews(View view)
        {
            loadingView = view.FindViewById<LinearLayout>(Resource.Id.ProgressBarLayout);
            vendorsTV = view.FindViewById<TextView>(Resource.Id.VendorsTV);
            saveButton = view.FindViewById<Button>(Resource.Id.SaveButton);
            clientNameET = view.FindViewById<EditText>(Resource.Id.ClientNameET);

            // Registers this fragment as the only filter, so FilterFormatted sees every insertion
            // into the name field.
            clientNameET.SetFilters(new IInputFilter[] { this });

            // Preselects the first vendor; with no vendors the label keeps whatever text the
            // layout gives it.
            if (vendorsNames != null && vendorsNames.Count > 0) vendorsTV.Text = vendorsNames[0];
        }
        protected override void AttachEventHandlers()
        {
            clientNameET.EditorAction += ClientNameET_EditorAction;
            saveButton.Click += SaveButton_Click;
            vendorsTV.Click += VendorsTV_Click;
        }
        protected override void DetachEventHandlers()
        {
            clientNameET.EditorAction -= ClientNameET_EditorAction;
            saveButton.Click -= SaveButton_Click;
            vendorsTV.Click -= VendorsTV_Click;
        }
        #endregion

        #region Not permitted characters
        
        /// <summary>
        /// Android InputFilter contract: returning null accepts the change as typed, and returning
        /// an empty string drops the whole inserted range. Any character of Unicode category
        /// surrogate (half of a pair, as most emoji use) or other symbol rejects the entire
        /// insertion, so pasting "ab☺" inserts nothing, not just "ab".
        /// </summary>
        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            for (int i = start; i < end; i++)
            {
                var type = Character.GetType(source.CharAt(i));
                if (type == Character.Surrogate || type == Character.OtherSymbol) return new Java.Lang.String("");
            }

            return null;
        }

        #endregion

        #region Event handlers

        
        private void ClientNameET_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // Only the Done action submits; other editor actions have no effect here.
            if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Done)
            {
                DismissKeyboard();
                AddClient();
            }
        }

        void SaveButton_Click(object sender, EventArgs e)
        {
            AddClient();
        }
        void VendorsTV_Click(object sender, EventArgs e)
        {
            ShowVendorsPicker();
        }

        private void ShowVendorsPicker()
        {
            var f = new ListDialogFragment();
            f.adapter = new StringArrayAdapter(Activity, vendorsNames);
            // Passes the current label so the dialog can mark the vendor already chosen.
            f.selectedItem = vendorsTV.Text;
            f.OnItemClick += VendorsPicker_OnItemClick;
            f.Show(FragmentManager, typeof(ListDialogFragment).ToString());
        }

        void VendorsPicker_OnItemClick(string item, int position)
        {
            // Posted to the label's queue so the text is set on the UI thread, whichever thread
            // raises the callback.
            vendorsTV.Post(() => vendorsTV.Text = item);
        }
        #endregion

        #region Private methods

        private void AddClient()
        {
            var clientName = clientNameET.Text;
            // An empty or whitespace-only name fails the first test. A name for which the helper
            // returns more than 32 bytes fails the second.
            if (string.IsNullOrWhiteSpace(clientName) || BaseByMeHelper.NumberOfBytesForUtf8String(clientName) > 32)
            {
                // Error
                var error = string.IsNullOrWhiteSpace(clientName) ? Activity.GetString(Resource.String.thirdparty_invalidclientname) : Activity.GetString(Resource.String.thirdparty_clientnametolong);

                // Shows the message on the field and returns before the spinner or the activity
                // call, so the fragment stays open for correction.
                clientNameET.Error = error;
                return;
            }

            loadingView.Visibility = ViewStates.Visible;
            // The vendor is found by matching its name to the label text; if two vendors share a
            // name, the first in the list is used.
            var vendor = vendors.First(v => v.Name == vendorsTV.Text);

            (Activity as ThirdPartyClientsActivity).AddThirdPartyClient(clientName, vendor.SFId);

            // No result is awaited here; the fragment closes right after the request is handed to
            // the activity.
            PopFragment();
        }
        #endregion
    }

    #endregion
}

/*
 * Lets the user rename one third-party client. NewInstance stores the client and its vendor as
 * JSON in the arguments, and both the view binding and the save step read them back from there.
 * The name field rejects symbol and surrogate characters through this fragment's own input filter,
 * and a save, from the button or the keyboard's Done action, checks the name before handing it to
 * the host ThirdPartyClientsActivity and popping back.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class EditThirdPartyClientFragment : BaseDrawerFragment, Android.Text.IInputFilter
    {
        protected const string ArgumentVendor = "ByMeConfigurator.Droid.UI.AddThirdPartyClientFragment.Arguments.ArgumentVendor";
        protected const string ArgumentClient = "ByMeConfigurator.Droid.UI.AddThirdPartyClientFragment.Arguments.ArgumentClient";

        private LinearLayout loadingView;

        private EditText clientNameET;
        private Button saveButton;
        private TextView vendorTV;

        public static EditThirdPartyClientFragment NewInstance(ThirdPartyClient client, ThirdPartyVendor clientVendor)
        {
            var fragment = new EditThirdPartyClientFragment();

            var arguments = new Bundle();
            // Stored as JSON strings so both objects can be rebuilt from the arguments alone.
            arguments.PutString(ArgumentVendor, JsonConvert.SerializeObject(clientVendor));
            arguments.PutString(ArgumentClient, JsonConvert.SerializeObject(client));
            fragment.Arguments = arguments;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_rename_third_party_client;
        }

        protected override string GetTitle()
        {
            return GetString(Resource.String.Rename_Third_Party_Client_Fragment_Title);
        }

        //Components related comands
        protected override void BindSubviews(View view)
        {
            loadingView = view.FindViewById<LinearLayout>(Resource.Id.progress_layout);
            vendorTV = view.FindViewById<TextView>(Resource.Id.tv_third_party_vendor);

            saveButton = view.FindViewById<Button>(Resource.Id.button_add_third_party_client);

            clientNameET = view.FindViewById<EditText>(Resource.Id.et_thirdPartyClientName);
            // SetFilters replaces any filters the field had, so this fragment's FilterFormatted is
            // the only one applied.
            clientNameET.SetFilters(new Android.Text.IInputFilter[] { this });


            var vendor = JsonConvert.DeserializeObject<ThirdPartyVendor>(Arguments.GetString(ArgumentVendor));
            var client = JsonConvert.DeserializeObject<ThirdPartyClient>(Arguments.GetString(ArgumentClient));

            vendorTV.Text = vendor.Name;
            clientNameET.Text = client.DisplayName;
        }

        protected override void AttachEventHandlers()
        {
            clientNameET.EditorAction += ClientNameET_EditorAction;
            saveButton.Click += SaveButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            clientNameET.EditorAction -= ClientNameET_EditorAction;
            saveButton.Click -= SaveButton_Click;
        }

        //Filters un allowed characters on name of the client
        //http://stackoverflow.com/questions/7333466/how-to-restrict-edittext-to-alphanumeric-and-space-and-session-no-emoji
        public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, Android.Text.ISpanned dest, int dstart, int dend)
        {
            // If any inserted character is a surrogate or other symbol, the whole insertion is
            // replaced by an empty string; returning null keeps the input as typed. Pasting "ab"
            // followed by an emoji is therefore dropped in full, since the emoji arrives as
            // surrogate chars.
            for (var i = start; i < end; i++)
            {
                var type = Java.Lang.Character.GetType(source.CharAt(i));
                if (type == Java.Lang.Character.Surrogate ||
                    type == Java.Lang.Character.OtherSymbol)
                {
                    return new Java.Lang.String("");
                }
            }
            return null;
        }

        private void ClientNameET_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // Only the Done action hides the keyboard and saves.
            if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
            {
                DismissKeyboard();
                EditClientName();
            }
        }


        private void SaveButton_Click(object sender, System.EventArgs e)
        {
            EditClientName();
        }

        private void EditClientName()
        {
            var clientName = clientNameET.Text;

            // A blank name, or one whose NumberOfBytesForUtf8String count is over 32, is refused
            // with an error on the field; for example 16 "è" characters take 32 bytes and pass,
            // while 17 take 34 and fail.
            if (string.IsNullOrWhiteSpace(clientName) || BaseByMeHelper.NumberOfBytesForUtf8String(clientName) > MAX_BYTES_SHOWN_AS_ERROR)
            {
                var errorMessage = string.IsNullOrWhiteSpace(clientName)
                    ? Activity.GetString(Resource.String.Error_Exterior_Name_Empty)
                    : Activity.GetString(Resource.String.Error_Exterior_Name_Size);
                clientNameET.Error = errorMessage;
                return;
            }

            loadingView.Visibility = ViewStates.Visible;

            // Client and vendor are decoded again from the arguments to get the client ID and
            // vendor SFId for the rename.
            var vendor = JsonConvert.DeserializeObject<ThirdPartyVendor>(Arguments.GetString(ArgumentVendor));
            var client = JsonConvert.DeserializeObject<ThirdPartyClient>(Arguments.GetString(ArgumentClient));

            (this.Activity as ThirdPartyClientsActivity).RenameClient(client.ClientID, clientName, vendor.SFId);
            // The fragment pops straight after the rename is handed to the host activity, which
            // must be a ThirdPartyClientsActivity, without checking any result.
            PopFragment();
        }

        #region Private fields
        /// <summary>
        /// Byte limit for client names, checked in EditClientName.
        /// </summary>
        const int MAX_BYTES_SHOWN_AS_ERROR = 32;
        List<string> vendorsNames = new List<string>();
        #endregion
    }
}

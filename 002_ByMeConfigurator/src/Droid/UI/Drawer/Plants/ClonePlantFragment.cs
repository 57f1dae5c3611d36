/*
 * Clones an existing plant under a new name. OnCreate loads the plant by UID from the plant
 * repository and derives the cloneable copy whose UID is displayed. The user types a name, and
 * either the Create button or the keyboard's Done action runs DoSave. DoSave validates the name,
 * asks the ByMe helper to clone, and broadcasts the repository change. It then opens a message
 * screen with the outcome and finishes the activity. The fragment also acts as the name field's
 * input filter, rejecting surrogate characters and "other symbol" characters.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Service;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Java.Lang;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class ClonePlantFragment : BaseDrawerFragment, IInputFilter
    {
        /// <summary>
        /// Key of the fragment argument holding the UID of the plant to clone.
        /// </summary>
        const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.ClonePlantFragment.Arguments.PlantUID";
        /// <summary>
        /// Key under which the UID survives re-creation in the saved instance state.
        /// </summary>
        const string RestorePlantUID = "plantUID";

        string plantUID = null;
        Plant originalPlant = null;
        Plant newPlant = null;

        TextView plantUIDTextView = null;
        TextView originalPlantUIDTextView = null;
        TextView originalPlantNameTextView = null;
        EditText plantNameEditText = null;
        Button createButton = null;
        LinearLayout loadingView = null;

        ByMeHelper bymeHelper;

        /// <summary>
        /// With no UID, no argument is stored, so OnCreate reads a null UID from the arguments.
        /// </summary>
        public static ClonePlantFragment NewInstance()
        {
            return NewInstance(null);
        }

        public static ClonePlantFragment NewInstance(string plantUID)
        {
            var fragment = new ClonePlantFragment();
            var arguments = new Bundle();
            if (plantUID != null)
            {
                arguments.PutString(ArgumentPlantUID, plantUID);
            }
            fragment.Arguments = arguments;
            return fragment;
        }

        /// <summary>
        /// A saved UID takes precedence over the original argument. Both plants are loaded before
        /// base.OnCreate, so they exist when BindSubviews fills the view.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            if (savedInstanceState != null)
            {
                plantUID = savedInstanceState.GetString(RestorePlantUID);
            }
            else
            {
                plantUID = base.Arguments.GetString(ArgumentPlantUID);
            }

            originalPlant = (Context.ApplicationContext as ByMeApplication).PlantRepository.GetPlant(AuthenticationManager.User, plantUID);
            // The clone source's UID and name are shown as the original, and newPlant's UID as the
            // new one; only newPlant is renamed and saved.
            newPlant = originalPlant.GetCloneablePlant();

            base.OnCreate(savedInstanceState);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // DoSave uses this helper, so a save can only work after the activity is created.
            bymeHelper = new ByMeHelper((Context.ApplicationContext as ByMeApplication));
        }


        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // Keeps the UID so OnCreate can reload the same plant after re-creation.
            outState.PutString(RestorePlantUID, plantUID);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_clone_plant;
        }

        protected override string GetTitle()
        {

            return Activity.GetString(Resource.String.title_activity_clone_plant);
        }

        protected override bool ShouldShowBackButton()
        {
            return false;
        }

        protected override void BindSubviews(View view)
        {
            plantUIDTextView = view.FindViewById<TextView>(Resource.Id.plantuid_textview);
            plantNameEditText = view.FindViewById<EditText>(Resource.Id.plantname_edittext);
            originalPlantUIDTextView = view.FindViewById<TextView>(Resource.Id.original_plantuid_textview);
            originalPlantNameTextView = view.FindViewById<TextView>(Resource.Id.original_plantname_textview);
            createButton = view.FindViewById<Button>(Resource.Id.create_button);
            loadingView = view.FindViewById<LinearLayout>(Resource.Id.loading_view);

            plantUIDTextView.Text = newPlant.PlantUID;
            originalPlantUIDTextView.Text = originalPlant.PlantUID;
            originalPlantNameTextView.Text = originalPlant.PlantName;
            createButton.SetText(Resource.String.create);
            // This fragment's FilterFormatted screens every edit of the name.
            plantNameEditText.SetFilters(new IInputFilter[] { this });

        }

        protected override void AttachEventHandlers()
        {
            plantNameEditText.EditorAction += PlantNameEditText_EditorAction;
            createButton.Click += SaveButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            plantNameEditText.EditorAction -= PlantNameEditText_EditorAction;
            createButton.Click -= SaveButton_Click;
        }

        /// <summary>
        /// async void: exceptions from the clone are caught here, and the fragment may be detached
        /// while it awaits.
        /// </summary>
        private async void DoSave()
        {
            var plantName = plantNameEditText.Text;
            // The name must be non-blank and at most 35 bytes in UTF-8. For example, 18 two-byte
            // letters make 36 bytes and are rejected, while 35 ASCII letters pass.
            if (string.IsNullOrWhiteSpace(plantName) || BaseByMeHelper.NumberOfBytesForUtf8String(plantName) > 35)
            {
                var message = (string.IsNullOrWhiteSpace(plantName) ? this.Activity.GetString(Resource.String.PlantManager_PlantCreation_ErrorEmpty) : this.Activity.GetString(Resource.String.PlantManager_PlantCreation_ErrorLimits));
                plantNameEditText.Error = message;
                return;
            }
          
            // The loading view is shown and the close button hidden before the await, so the
            // wizard cannot be closed mid-clone.
            loadingView.Visibility = ViewStates.Visible;
            (Activity as ClonePlantActivity).IsCloseButtonVisible = false;
            newPlant.PlantName = plantName;
            bool success = false;

            try
            {
                success = await bymeHelper.ClonePlant(newPlant);
                // The repository-updated broadcast is reached only when ClonePlant did not throw,
                // including when it returned false.
                BroadcastEventManager.SendPlantRepositoryUpdatedBroadcast(Context);
            }
            catch (System.Exception e) {
                // Activity is null if the fragment was detached during the await.
                if (Activity == null)
                {
                    return;
                }

                var messageToBeTranslated = e.Message;
                try
                {
                    // The exception message is tried as a string resource name. An unknown name
                    // gives identifier 0, GetString then throws, and the raw message is kept.
                    messageToBeTranslated = this.Resources.GetString(this.Resources.GetIdentifier(e.Message, "string", Activity.PackageName));
                }
                catch
                {
                    //exception gets thrown because it can not find a valid translation key from the exception message, in this case just do nothing and show az a string the original message
                }

                // On an exception the error screen opens and the activity finishes without setting
                // a result.
                var intent = new Intent(Activity, typeof(ErrorMessageActivity));
                intent.PutExtra(MessageActivity.ExtraTitle, GetString(Resource.String.error));
                intent.PutExtra(MessageActivity.ExtraText, messageToBeTranslated);
                StartActivity(intent);
                Activity.Finish();
                return;
            }

            // Checked again because the fragment can be detached during the await without an
            // exception.
            if (Activity == null)
            {
                return;
            }

            // A false result from ClonePlant picks the generic save error text and title instead
            // of the success ones.
            var resultMessage = success ? GetString(Resource.String.PlantManager_PlantCreation_Success) : GetString(Resource.String.error_saving_changes);
            var title = success ? GetString(Resource.String.PlantManager_PlantCreation_Title) : GetString(Resource.String.error);

            var resultIntent = new Intent(Activity, typeof(MessageActivity));
            resultIntent.PutExtra(MessageActivity.ExtraTitle, title);
            resultIntent.PutExtra(MessageActivity.ExtraText, resultMessage);
            resultIntent.PutExtra(MessageActivity.ExtraButtonLabel, GetString(Resource.String.close));
            StartActivity(resultIntent);

            // Result Ok is set whenever ClonePlant returned, whether true or false.
            Activity.SetResult(Android.App.Result.Ok);
            Activity.Finish();
        }

        private void PlantNameEditText_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // Only the Done action saves; other editor actions are ignored.
            if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
            {
                DismissKeyboard();
                DoSave();
            }
        }

        void SaveButton_Click(object sender, EventArgs e)
        {
            DoSave();
        }

        //Objects implementing the IInputFilter interface can be used to constrain the changes that will be made to an Editable object.
        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            // Any surrogate or "other symbol" character in the inserted range makes the whole
            // insertion become empty. For example, pasting "ab" plus an emoji inserts nothing.
            // Returning null accepts the text unchanged.
            for (int i = start; i < end; i++)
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
    }
}

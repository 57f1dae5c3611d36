/*
 * Edits the name of an existing plant, or creates a new PRO or SMART plant, and saves it through
 * ByMeHelper. The factory methods store the optional plant UID and the type name in the fragment
 * arguments. OnCreate reads them back and either loads the stored plant (edit mode) or generates
 * or restores a UID (add mode); whether plant is null then decides the title, back button, button
 * text and save path. DoSave validates the name, creates or updates the plant on the service,
 * configures new SMART plants, then shows an error panel or ends the flow.
 */
using System;
using System.Net;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using AuthenticationManager = ByMeConfigurator.Common.Service.AuthenticationManager;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Batch;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class EditPlantFragment : BaseDrawerFragment, IInputFilter
    {
        /// <summary>
        /// Argument keys for the factory bundle. The UID key is absent for a new plant, which is
        /// how OnCreate tells add mode from edit mode.
        /// </summary>
        const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.EditPlantFragment.Arguments.PlantUID";
        const string ArgumentPlantType = "ByMeConfigurator.Droid.UI.EditPlantFragment.Arguments.PlantType";

        /// <summary>
        /// Keys for saved instance state, read only in add mode so a recreated fragment keeps its
        /// generated UID instead of making a new one.
        /// </summary>
        const string RestorePlantUID = "plantUID";
        const string RestorePlantType = "plantType";

        string plantUID;
        string plantTypeString;
        Plant plant;

        TextView plantUIDTextView;
        EditText plantNameEditText;
        Button saveButton;
        Button closeButton;
        LinearLayout progressView;
        FrameLayout messageView;

        ByMeConfigurator.Common.Service.ByMeHelper bymeHelper;

        /// <summary>
        /// Set to true once BindSubviews has filled the form from an existing plant; DoSave uses it
        /// to skip SMART configuration on edits.
        /// </summary>
        bool IsEditing = false;

        public static EditPlantFragment NewInstance(Plant.PlantType plantType)
        {
            return NewInstance(null, plantType);
        }

        /// <summary>
        /// The type is stored as its enum name string, e.g. "PRO", and DoSave compares against that
        /// text to rebuild the enum.
        /// </summary>
        public static EditPlantFragment NewInstance(string plantUID, Plant.PlantType plantType = Plant.PlantType.PRO)
        {
            EditPlantFragment nextFragment = new EditPlantFragment();
            var args = new Bundle();
            if (plantUID != null)
            {
                args.PutString(ArgumentPlantUID, plantUID);
            }
            args.PutString(ArgumentPlantType, plantType.ToString());
            nextFragment.Arguments = args;

            return nextFragment;
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            plantUID = Arguments.GetString(ArgumentPlantUID);
            plantTypeString = Arguments.GetString(ArgumentPlantType);

            if (plantUID == null)
            {
                if (savedInstanceState == null)
                {
                    plantUID = Plant.GetNewStringGuid();
                }
                else
                {
                    // On recreation the saved UID and type replace the argument values, so the UID
                    // shown and later saved stays the same.
                    plantUID = savedInstanceState.GetString(RestorePlantUID);
                    plantTypeString = savedInstanceState.GetString(RestorePlantType);
                }
            }
            else
            {
                // Edit mode: setting plant here makes GetTitle, ShouldShowBackButton and
                // BindSubviews take their edit branches.
                plant = ((ByMeApplication)Context.ApplicationContext).PlantRepository.GetPlant(AuthenticationManager.User, plantUID).GetCopy();
            }
            base.OnCreate(savedInstanceState);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            this.bymeHelper = new ByMeConfigurator.Common.Service.ByMeHelper((ByMeApplication)Context.ApplicationContext);
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString(RestorePlantUID, plantUID);
            outState.PutString(RestorePlantType, plantTypeString);
        }

        protected override int GetLayoutResourceId() { return Resource.Layout.fragment_edit_plant; }

        protected override string GetTitle()
        {
            if (plant == null)
                return Activity.GetString(Resource.String.title_add_plant);
            else
                return Activity.GetString(Resource.String.title_edit_plant);
        }

        protected override bool ShouldShowBackButton()
        {
            return plant == null;
        }

        protected override void BindSubviews(View view)
        {
            plantUIDTextView = view.FindViewById<TextView>(Resource.Id.plantUIDTextView);
            plantNameEditText = view.FindViewById<EditText>(Resource.Id.plantNameEditText);
            this.saveButton = view.FindViewById<Button>(Resource.Id.saveButton);
            this.closeButton = view.FindViewById<Button>(Resource.Id.closeButton);
            this.progressView = view.FindViewById<LinearLayout>(Resource.Id.progressView);
            this.messageView = view.FindViewById<FrameLayout>(Resource.Id.messageView);
            if (plant == null)
            {
                plantUIDTextView.Text = plantUID;
                this.saveButton.SetText(Resource.String.add_buttonTitle);
            }
            else
            {
                this.plantUIDTextView.Text = plant.PlantUID;
                this.plantNameEditText.Text = plant.PlantName;
                this.saveButton.SetText(Resource.String.save);
                IsEditing = true;
            }
            // The fragment itself is the input filter, so FilterFormatted runs on every change to
            // the name field.
            this.plantNameEditText.SetFilters(new IInputFilter[] { this });
        }

        protected override void AttachEventHandlers()
        {
            this.plantNameEditText.EditorAction += PlantNameEditText_EditorAction;
            this.saveButton.Click += SaveButton_Click;
            this.closeButton.Click += CloseButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            this.plantNameEditText.EditorAction -= PlantNameEditText_EditorAction;
            this.saveButton.Click -= SaveButton_Click;
            this.closeButton.Click -= CloseButton_Click;
        }

        /// <summary>
        /// Runs from the save button and from the keyboard's Done action. The limit counts UTF-8
        /// bytes, not characters: 35 ASCII letters are 35 bytes and pass, while twelve characters
        /// of three bytes each make 36 bytes and are rejected.
        /// </summary>
        async void DoSave()
        {

            var plantName = this.plantNameEditText.Text;
            if (string.IsNullOrWhiteSpace(plantName) || BaseByMeHelper.NumberOfBytesForUtf8String(plantName) > 35)
            {
                string nameErrorMessage = string.IsNullOrWhiteSpace(plantName) ? Activity.GetString(Resource.String.choose_plant_name_error) : Activity.GetString(Resource.String.plant_name_too_long);
                this.plantNameEditText.Error = nameErrorMessage;
                return;
            }

            // The progress panel, navigation lock and disabled save button stay in place until a
            // successful finish, or until the close button on the error panel resets them. This
            // keeps a second save from starting while the first is awaited.
            this.progressView.Visibility = ViewStates.Visible;
            this.NavigationLocked = true;
            this.saveButton.Enabled = false;
            if (plant == null)
            {
                // A new plant gets the UID chosen in OnCreate and a new secret. Any type string
                // other than the PRO name becomes SMART, for both Type and UserValidationRules.
                plant = new Plant() { PlantUID = plantUID, PlantSecret = Plant.GetNewStringGuid(), Type = plantTypeString == Plant.PlantType.PRO.ToString() ? Plant.PlantType.PRO : Plant.PlantType.SMART, UserValidationRules = plantTypeString == Plant.PlantType.PRO.ToString() ? Plant.PlantType.PRO : Plant.PlantType.SMART };
            }

            plant.PlantName = plantName;
            var statusCode = await bymeHelper.CreateOrUpdatePlant(plant);
            var statusCodeInt = (int)statusCode;
            bool updateSucessful = statusCode == HttpStatusCode.OK;
            string errorMessage = "";

            // Any 4xx status is shown as an error: 403 Forbidden maps to the
            // maximum-plant-associations message, and any other 4xx, e.g. 404, maps to the generic
            // cannot-create message. For a SMART plant, a non-OK status outside 4xx, e.g. 503,
            // gives the offline message.
            if (statusCodeInt >= 400 && statusCodeInt < 500)
            {
                if (statusCode == HttpStatusCode.Forbidden)
                {
                    errorMessage = this.GetString(Resource.String.max_plant_associations_number);
                }
                else
                {
                    errorMessage = this.GetString(Resource.String.cannot_create_plant);
                }
            }
            else if (statusCode != HttpStatusCode.OK && plant.Type == Plant.PlantType.SMART)
            {
                errorMessage = this.GetString(Resource.String.smart_plant_offline_message);
            }


            // SMART configuration runs only after a successful save of a newly added SMART plant;
            // a false result becomes the configuration error below.
            if (updateSucessful && plant.Type == Plant.PlantType.SMART && !IsEditing)
            {
                updateSucessful = await bymeHelper.ConfigureSmartPlant(plant);
                if (!updateSucessful)
                {
                    errorMessage = this.GetString(Resource.String.smart_plant_config_error);
                }
            }

            // On error the message panel is shown and the method returns with the progress state
            // still set. CloseButton_Click clears that state so the user can try again.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var textView = this.messageView.FindViewById<TextView>(Resource.Id.messageTextView);
                textView.Text = errorMessage;

                this.messageView.Visibility = ViewStates.Visible;
                return;
            }

            // After the awaits the fragment may no longer be attached, so Activity is checked. The
            // OK result lets the plant list reload when this activity returns. If the plant
            // already has gateways the flow continues to the batch rename screen; otherwise the
            // activity closes.
            if (Activity != null)
            {
                Activity.SetResult(Result.Ok);
                var gateways = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateways(AuthenticationManager.User, this.plantUID);
                if (gateways.Count > 0)
                    PushFragment(PlantRenameBatchFragment.NewInstance(plantUID));
                else
                    Activity.Finish();
            }
        }

        void PlantNameEditText_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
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
        /// <summary>
        /// Only resets the screen after an error: it hides the progress and message panels, unlocks
        /// navigation and re-enables save, without leaving the screen.
        /// </summary>
        void CloseButton_Click(object sender, EventArgs e)
        {

            this.progressView.Visibility = ViewStates.Gone;
            this.NavigationLocked = false;
            this.saveButton.Enabled = true;
            this.messageView.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Under the Android input filter contract, returning null accepts the inserted text as is
        /// and returning an empty string drops it. If any character in the range is an other-symbol
        /// or a surrogate (half of a pair encoding a character outside the Basic Multilingual
        /// Plane), the whole insertion is rejected, not just that character.
        /// </summary>
        public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, Android.Text.ISpanned dest, int dstart, int dend)
        {
            for (int i = start; i < end; i++)
            {
                var type = Java.Lang.Character.GetType(source.CharAt(i));
                if (type == (int)Java.Lang.CharacterType.OtherSymbol || type == (int)Java.Lang.CharacterType.Surrogate)
                {
                    return new Java.Lang.String("");
                }
            }

            return null;
        }
    }
}

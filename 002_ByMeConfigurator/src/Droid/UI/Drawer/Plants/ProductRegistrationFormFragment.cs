/*
 * Shows and submits the address form that registers a plant as a product, or edits the
 * registration of a plant that is already registered. BindSubviews loads the plant, picks texts by
 * its state, locks navigation and starts InitData. InitData fetches the countries and, for a
 * registered plant, the stored registration, then fills the fields and unlocks navigation. The
 * chosen country lives in selectedCountry and changes through a list picker. ContinueButton_Click
 * reads the fields back, validates them and sends the request. On success it pushes the report
 * fragment; on failure it shows an error overlay whose close button handles recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using AuthenticationManager = ByMeConfigurator.Common.Service.AuthenticationManager;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Other;
namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class ProductRegistrationFormFragment : BaseDrawerFragment
    {

        /// <summary>
        /// Bundle key for the plant UID given to NewInstance. BindSubviews, GetTitle and InitData
        /// read it back, and it is forwarded to the report fragment on success.
        /// </summary>
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.ProductRegistrationFormFragment.Arguments.PlantUID";
        /// <summary>
        /// Localized names shown by the country picker, kept in the same order as _countries by the
        /// Countries setter.
        /// </summary>
        private List<string> countryNames = new List<string>();
        private List<Country> _countries = new List<Country>();
        /// <summary>
        /// Country that will be submitted. GetProductRegistrationData sends its Code, or null when
        /// none is selected, and null then fails the mandatory country check.
        /// </summary>
        private Country selectedCountry;
        private ProductRegistration pr;
        private Plant plant;

        private LabelAndPencilEdittext streetAddressFormField, addressNumberFormField, floorFormField, cityFormField, provinceFormField,
                                       stateFormField, postalCodeFormField, buildingFormField;
        private MultilineLabelAndPencilEditText descriptionFormField, notesFormField;
        private TextView errorMessageTV, instructionsTV, plantNameFormField, countryFormField;
        private LinearLayout progressView;
        private FrameLayout errorOverlay;
        private Button registerButton, closeMessageButton;

        public static ProductRegistrationFormFragment NewInstance(string plantUID)
        {
            var fragment = new ProductRegistrationFormFragment();
            var args = new Bundle();
            args.PutString(ProductRegistrationFormFragment.ArgumentPlantUID, plantUID);
            fragment.Arguments = args;
            return fragment;
        }

        /// <summary>
        /// Assigning this property also rebuilds countryNames, so the picker rows stay aligned with
        /// the country list. Assigning _countries directly would leave the names stale.
        /// </summary>
        private List<Country> Countries
        {
            get { return _countries; }
            set
            {
                _countries = value;
                countryNames = _countries.Select(c => c.LocalizedName).ToList();
            }
        }

        protected override void AttachEventHandlers()
        {
            // Must subscribe the same three handlers that DetachEventHandlers removes, so each
            // subscription is paired with a removal.
            registerButton.Click += ContinueButton_Click;
            closeMessageButton.Click += CloseMessageButton_Click;
            countryFormField.Click += this.CountryTV_Click;
        }

        protected override void DetachEventHandlers()
        {
            registerButton.Click -= ContinueButton_Click;
            closeMessageButton.Click -= CloseMessageButton_Click;
            countryFormField.Click -= this.CountryTV_Click;
        }

        protected override void BindSubviews(View view)
        {
            streetAddressFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.streetAddressFormField);
            addressNumberFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.addressNumberFormField);
            floorFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.floorFormField);
            cityFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.cityFormField);
            provinceFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.provinceFormField);
            stateFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.stateFormField);
            postalCodeFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.postalCodeFormField);
            buildingFormField = view.FindViewById<LabelAndPencilEdittext>(Resource.Id.buildingFormField);

            plantNameFormField = view.FindViewById<TextView>(Resource.Id.plantNameFormField);
            descriptionFormField = view.FindViewById<MultilineLabelAndPencilEditText>(Resource.Id.descriptionFormField);
            notesFormField = view.FindViewById<MultilineLabelAndPencilEditText>(Resource.Id.notesFormField);

            registerButton = view.FindViewById<Button>(Resource.Id.registerButton);
            instructionsTV = view.FindViewById<TextView>(Resource.Id.instructionsTV);
            errorMessageTV = view.FindViewById<TextView>(Resource.Id.errorMessageTV);
            progressView = view.FindViewById<LinearLayout>(Resource.Id.progressView);
            errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.errorOverlay);
            closeMessageButton = view.FindViewById<Button>(Resource.Id.closeMessageButton);

            countryFormField = view.FindViewById<TextView>(Resource.Id.countryFormField);

            // Looks up the plant in the application's repository for the current user by the UID
            // argument. The rest of the fragment dereferences it without a null check.
            plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
            // IsRegistered is nullable, and null counts as not registered. That gives four
            // instruction texts: registered SMART, registered other, unregistered SMART and
            // unregistered other. Registered plants get a Save button; the others get a Continue
            // button.
            if (plant.IsRegistered.HasValue && plant.IsRegistered.Value)
            {
                if (plant.Type == Plant.PlantType.SMART)
                {
                    instructionsTV.Text = GetString(Resource.String.register_product_smart_instructions);
                }
                else
                {
                    instructionsTV.Text = GetString(Resource.String.register_product_instructions);
                }

                registerButton.Text = GetString(Resource.String.save);
            }
            else
            {
                if (plant.Type == Plant.PlantType.SMART)
                {
                    instructionsTV.Text = GetString(Resource.String.register_product_smart_instructions_I);
                }
                else
                {
                    instructionsTV.Text = GetString(Resource.String.register_product_instructions_I);
                }

                registerButton.Text = GetString(Resource.String.register_continue);
            }
            // Navigation stays locked until InitData succeeds. If loading fails it stays locked,
            // and the error overlay's close button is the way out.
            NavigationLocked = true;
            // InitData is async void, so BindSubviews returns before the countries and the
            // registration arrive.
            this.InitData();
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_product_registration_form;
        }

        protected override string GetTitle()
        {
            // GetTitle can run while plant is still null, so it loads the plant the same way
            // BindSubviews does instead of relying on that field.
            if (plant == null)
                plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
            if (plant.IsRegistered.HasValue && plant.IsRegistered.Value)
            {
                return Activity.GetString(Resource.String.modify_product_registration_title);
            }
            else
            {
                return Activity.GetString(Resource.String.register_product_title_alt);
            }
        }

        private async void ContinueButton_Click(object sender, EventArgs e)
        {
            pr = GetProductRegistrationData();

            List<string> errorFields = new List<string>();

            // Mandatory fields are checked first: city, zip code and country. If any is blank, the
            // dialog lists those fields and the method returns before the length checks run.
            if (string.IsNullOrWhiteSpace(pr.City)) errorFields.Add(GetString(Resource.String.product_registration_city));
            if (string.IsNullOrWhiteSpace(pr.ZipCode)) errorFields.Add(GetString(Resource.String.product_registration_zip));
            if (string.IsNullOrWhiteSpace(pr.Country)) errorFields.Add(GetString(Resource.String.product_registration_country));
            if (errorFields.Count > 0)
            {
                string message = GetString(Resource.String.product_registration_error_empty_mandatory_fields);
                foreach (string field in errorFields)
                    message += System.Environment.NewLine + field;

                showFormEditingError(message);
                return;
            }

            // Length limits are 100 characters for the address fields and 1000 for description and
            // notes. For example, a 101-character street address adds that field's label, and the
            // invalid-fields dialog lists it without sending any request.
            if (pr.StreetAddress.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_street_address));
            if (pr.AddressNumber.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_address_number));
            if (pr.Floor.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_floor));
            if (pr.City.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_city));
            if (pr.Province.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_province));
            if (pr.State.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_state));
            if (pr.ZipCode.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_zip));
            if (pr.Building.Length > 100) errorFields.Add(GetString(Resource.String.product_registration_building_site));
            if (pr.Description.Length > 1000) errorFields.Add(GetString(Resource.String.product_registration_description));
            if (pr.Notes.Length > 1000) errorFields.Add(GetString(Resource.String.product_registration_notes));
            if (errorFields.Count == 0)
            {
                // The progress view and the navigation lock stay in place through the request. On
                // failure they are cleared only later, by CloseMessageButton_Click.
                progressView.Visibility = ViewStates.Visible;
                NavigationLocked = true;
                ByMeHelper helper = new ByMeHelper((ByMeApplication)Activity.Application);
                HttpStatusCode response = HttpStatusCode.OK;
                // Registered plants are updated with EditRegisteredProduct, and the others are
                // created with RegisterProduct. Both return just an HTTP status code.
                if (plant.IsRegistered.HasValue && plant.IsRegistered.Value)
                {
                    response = await helper.EditRegisteredProduct(pr);
                }
                else
                {
                    response = await helper.RegisterProduct(pr);
                }
                if (BaseByMeHelper.IsSuccessStatusCode(response))
                {
                    ProductRegistrationReportFragment fragment = ProductRegistrationReportFragment.NewInstance(Arguments.GetString(ArgumentPlantUID));
                    PushFragment(fragment);
                }
                else
                {
                    string faultMessage = GetString(Resource.String.something_went_wrong);
                    // The message depends on the status. 504, or any status from 500 to 599, gives
                    // the network error; for example 503 falls in that range. 422 gives the
                    // invalid-registration text only for a first registration. Anything else, such
                    // as 400 or a 422 on edit, keeps the generic text.
                    if (response == HttpStatusCode.GatewayTimeout ||
                        ((int)response >= 500 && (int)response < 600)) // status code 5xx --> server error
                    {
                        faultMessage = GetString(Resource.String.network_error);
                    }
                    else if (response == HttpStatusCode.UnprocessableEntity && !(plant.IsRegistered.HasValue && plant.IsRegistered.Value))
                    {
                        faultMessage = GetString(Resource.String.product_registration_invalid_registration);
                    }
                    NavigationLocked = true;
                    this.errorMessageTV.Text = faultMessage;
                    errorOverlay.Visibility = ViewStates.Visible;
                }
            }
            else
            {
                string message = GetString(Resource.String.product_registration_error_invalid_fields);
                foreach (string field in errorFields)
                    message += System.Environment.NewLine + field;

                showFormEditingError(message);
            }
        }
        /// <summary>
        /// Called only for validation errors. The dialog's OK button has no listener attached, and
        /// the form keeps what the user typed.
        /// </summary>
        private void showFormEditingError(string message)
        {
            ByMeAlertDialog alert = new ByMeAlertDialog(Activity, false);
            alert.SetMessage(message);
            alert.SetNeutralButton(GetString(Resource.String.ok), null);
            alert.Show();
        }

        private void CloseMessageButton_Click(object sender, EventArgs e)
        {
            // Countries stays at its initial empty list when InitData failed to load it, so
            // closing the error then finishes the whole activity. Otherwise the overlay and
            // progress view are hidden and the form is unlocked for another try.
            if (Countries == null || Countries.Count == 0)
            {
                Activity.Finish();
                return;
            }
            progressView.Visibility = ViewStates.Gone;
            errorOverlay.Visibility = ViewStates.Gone;
            NavigationLocked = false;
        }

        private void CountryTV_Click(object sender, EventArgs e)
        {
            this.ShowCountryPicker();
        }   

        private async void InitData()
        {
            try
            {
                // Countries are loaded first, in the application's language code, because both the
                // default country and the lookup of a stored country code need the list.
                Countries = await VCloudDataService.Instance.GetCountries(((ByMeApplication)Activity.Application).ViewProApplicationInfo.LanguageCode);

                // Starts from a registration built from the plant, with the selected country
                // defaulting to code "IT", or to the first country when that code is absent.
                pr = new ProductRegistration(plant);

                selectedCountry = Countries[indexForCountryCode("IT")];

                if (plant.IsRegistered.HasValue && plant.IsRegistered.Value)
                {
                    ByMeHelper helper = new ByMeHelper((ByMeApplication)Activity.Application);
                    // For a registered plant, the stored registration replaces the one built
                    // above. Its plant UID and name are overwritten with the local plant's values.
                    pr = await helper.GetRegisteredProduct(Arguments.GetString(ArgumentPlantUID));
                    pr.PlantUID = plant.PlantUID;
                    pr.PlantName = plant.PlantName;

                    // Find returns null when the stored code is not in the list; the country is
                    // then left blank for the user to choose.
                    selectedCountry = Countries.Find(c => c.Code == pr.Country);
                }

                ReloadData(pr);
                // Navigation is unlocked only on this success path.
                NavigationLocked = false;
                return;
            }
            catch (Exception ex)
            {
                string message = GetString(Resource.String.something_went_wrong);
                // A DataServiceException that should be treated as a failure shows the network
                // error; any other exception shows the generic text. Navigation stays locked in
                // both cases.
                if (ex != null && ex is DataServiceException && ((DataServiceException)ex).ShouldBeTreatedAsFailure())
                {
                    message = GetString(Resource.String.network_error);
                }

                errorMessageTV.Text = message;
                errorOverlay.Visibility = ViewStates.Visible;
            }
            finally
            {
                // The progress view is hidden whether loading succeeded or failed.
                progressView.Visibility = ViewStates.Gone;
            }
        }

        private void ShowCountryPicker()
        {
            var dialog = new ListDialogFragment();
            // The dialog lists countryNames and preselects whatever name the country field
            // currently shows.
            dialog.adapter = new StringArrayAdapter(Activity, countryNames);
            dialog.selectedItem = countryFormField.Text;
            dialog.OnItemClick += CountryPicker_OnItemClick;
            dialog.Show(FragmentManager, typeof(ListDialogFragment).ToString());
        }

        private void CountryPicker_OnItemClick(string item, int position)
        {
            // Maps the picked name back to a Country by its localized name. If two countries share
            // a name, the first match wins.
            selectedCountry = Countries.Find(c => c.LocalizedName == item);

            // The text is set through Post, so it runs from the view's message queue after this
            // callback returns.
            countryFormField.Post(() =>
            {
                countryFormField.Text = selectedCountry.LocalizedName;
            });
        }

        private int indexForCountryCode(string countryCode)
        {
            // Codes are compared case-insensitively, so "it" matches "IT". A missing code gives
            // -1, which becomes 0, the first country. Callers index Countries with the result, so
            // the list must not be empty.
            int index = Countries.FindIndex(c => c.Code.ToLowerInvariant() == countryCode.ToLowerInvariant());
            if (index < 0 || index > Countries.Count)
            {
                index = 0;
            }
            return index;
        }

        private ProductRegistration GetProductRegistrationData()
        {
            // Builds a new registration from the current field values rather than updating the pr
            // field. Plant name and UID come from the plant, and the country comes from
            // selectedCountry.
            ProductRegistration pr = new ProductRegistration();

            pr.AddressNumber = addressNumberFormField.GetInputText();
            pr.Building = buildingFormField.GetInputText();
            pr.City = cityFormField.GetInputText();
            pr.Country = selectedCountry?.Code;
            pr.Floor = floorFormField.GetInputText();
            pr.PlantName = plant.PlantName;
            pr.PlantUID = plant.PlantUID;
            pr.Province = provinceFormField.GetInputText();
            pr.State = stateFormField.GetInputText();
            pr.StreetAddress = streetAddressFormField.GetInputText();
            pr.ZipCode = postalCodeFormField.GetInputText();
            pr.Description = descriptionFormField.GetInputText();
            pr.Notes = notesFormField.GetInputText();

            return pr;
        }

        private void ReloadData(ProductRegistration pr)
        {
            addressNumberFormField.SetInputText(pr.AddressNumber);
            buildingFormField.SetInputText(pr.Building);
            cityFormField.SetInputText(pr.City);

            // A registration without a country shows the name of the "IT" default, or the first
            // country when that code is absent.
            if (string.IsNullOrWhiteSpace(pr.Country))
            {
                countryFormField.Text = Countries[indexForCountryCode("IT")].LocalizedName;
            }
            else
            {
                // Left blank when the stored country code is not in the loaded list.
                countryFormField.Text = Countries.Find(c => c.Code == pr.Country)?.LocalizedName;
            }
            floorFormField.SetInputText(pr.Floor);
            plantNameFormField.Text = plant.PlantName;
            provinceFormField.SetInputText(pr.Province);
            stateFormField.SetInputText(pr.State);
            streetAddressFormField.SetInputText(pr.StreetAddress);
            postalCodeFormField.SetInputText(pr.ZipCode);
            descriptionFormField.SetInputText(pr.Description);
            notesFormField.SetInputText(pr.Notes);
        }
    }
}

/*
 * Confirmation screen pushed after a product registration was sent or edited. BindSubviews looks
 * up the plant by the UID argument, sets the title and instruction texts, locks navigation and
 * starts CheckProductRegistrationStatus. That method refreshes the plant list from the cloud
 * service and stores it in the repository for the current user. It then hides the progress view
 * and unlocks navigation.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class ProductRegistrationReportFragment : BaseDrawerFragment
    {

        /// <summary>
        /// Bundle key for the plant UID set by NewInstance and read back in BindSubviews.
        /// </summary>
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.ProductRegistrationReportFragment.Arguments.PlantUID";

        private TextView instructionsTV;
        private LinearLayout progressView;
        public static ProductRegistrationReportFragment NewInstance(string plantUID)
        {
            var fragment = new ProductRegistrationReportFragment();
            var args = new Bundle();
            args.PutString(ProductRegistrationReportFragment.ArgumentPlantUID, plantUID);
            fragment.Arguments = args;
            return fragment;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.register_product_summary_title);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_product_registration_report;
        }

        protected override void BindSubviews(View view)
        {
            instructionsTV = view.FindViewById<TextView>(Resource.Id.instructionsTV);
            progressView = view.FindViewById<LinearLayout>(Resource.Id.progressView);

            Plant plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
            // The registered flag is read before CheckProductRegistrationStatus refreshes the
            // repository. Null counts as not registered, which selects the "do" texts; a true
            // value selects the "modify" texts. Within each branch, SMART plants get their own
            // instructions.
            if (plant.IsRegistered.HasValue && plant.IsRegistered.Value)
            {
                view.FindViewById<TextView>(Android.Resource.Id.Title).Text = GetString(Resource.String.modify_product_registration_confirmation);
                if (plant.Type == Plant.PlantType.SMART)
                {
                    this.instructionsTV.Text = GetString(Resource.String.modify_product_registration_smart_instructions);
                }
                else
                {
                    this.instructionsTV.Text = GetString(Resource.String.modify_product_registration_instructions);
                }
				
            }
            else
            {
                view.FindViewById<TextView>(Android.Resource.Id.Title).Text = GetString(Resource.String.do_product_registration_confirmation);
                if (plant.Type == Plant.PlantType.SMART)
                {
                    this.instructionsTV.Text = GetString(Resource.String.do_product_registration_smart_instructions);
                }
                else
                {
                    this.instructionsTV.Text = GetString(Resource.String.do_product_registration_instructions);
                }
            }
            NavigationLocked = true;
            CheckProductRegistrationStatus();
        }

        protected override void AttachEventHandlers()
        {
        }

        protected override void DetachEventHandlers()
        {
        }

        private void LinkTV_Click(object sender, EventArgs e)
        {
            // Opens the account-info link string resource in whichever app handles a view intent
            // for that URI.
            Android.Content.Intent browserIntent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(GetString(Resource.String.mybyme_account_info_link)));
            StartActivity(browserIntent);
        }

        /// <summary>
        /// This method is async void, and any failure while fetching or storing plants is
        /// swallowed. The progress view is hidden and navigation unlocked either way, and after a
        /// failure the repository keeps its previous plants.
        /// </summary>
        protected async void CheckProductRegistrationStatus()
        {
            try
            {
                List<Plant> updatedPlants = await VCloudDataService.Instance.GetPlants(false);
                await ((ByMeApplication)Activity.Application).PlantRepository.Update(AuthenticationManager.User, updatedPlants);
            }
            catch (Exception) { }
            progressView.Visibility = ViewStates.Gone;
            NavigationLocked = false;
        }
    }
}

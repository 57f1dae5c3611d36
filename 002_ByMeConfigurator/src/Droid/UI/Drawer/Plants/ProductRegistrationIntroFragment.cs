/*
 * Runs the first screen of product registration for one plant. Binding the views underlines the
 * link label, picks the instructions for the plant's type, locks navigation and starts an
 * asynchronous refresh of the plant list from the cloud service. The refresh result decides the
 * screen: an already registered plant jumps straight to the form, an unregistered one hides the
 * progress view and unlocks navigation, and an unknown state or a failure shows the error overlay.
 * The continue button pushes the form only when ByMeHelper reports registration as supported for
 * the plant, and shows an error otherwise. The close message button finishes the activity.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using Button = Android.Widget.Button;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
  public class ProductRegistrationIntroFragment : BaseDrawerFragment
  {
      const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.ProductRegistrationIntroFragment.Arguments.PlantUID";

      Button continueButton;
      Button closeMessageButton;
      TextView linkTV;
      TextView instructionsTV;
      TextView errorMessageTV;
      LinearLayout progressView;
      FrameLayout errorOverlay;

      /// <summary>
      /// Created in BindSubviews and used by the continue button to test whether registration is
      /// supported.
      /// </summary>
      ByMeHelper byMeHelper;

      public static ProductRegistrationIntroFragment NewInstance(string plantUID)
      {
          var fragment = new ProductRegistrationIntroFragment();

          Bundle args = new Bundle();
          args.PutString(ArgumentPlantUID, plantUID);
          fragment.Arguments = args;

          return fragment;
      }
      
      protected override string GetTitle()
      {
          return Activity.GetString(Resource.String.actionbar_title_register_product);
      }

      protected override int GetLayoutResourceId()
      {
          return Resource.Layout.plant_registration_start;
      }

      protected override void BindSubviews(View view)
      {
          continueButton = view.FindViewById<Button>(Resource.Id.continueButton);
          linkTV = view.FindViewById<TextView>(Resource.Id.linkTV);
          instructionsTV = view.FindViewById<TextView>(Resource.Id.instructionsTV);
          errorMessageTV = view.FindViewById<TextView>(Resource.Id.errorMessageTV);
          progressView = view.FindViewById<LinearLayout>(Resource.Id.progressView);
          errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.errorOverlay);
          closeMessageButton = view.FindViewById<Button>(Resource.Id.close_message_button);

          linkTV.Text = Activity.GetString(Resource.String.plant_registration_intro_qr_label);
          // Underlines the label from index 0 to its full length; a 12-character label, for
          // example, gets a span covering 0 to 12.
          SpannableString spanText = new SpannableString(linkTV.Text);
          spanText.SetSpan(new UnderlineSpan(), 0, linkTV.Text.Length, 0);
          linkTV.TextFormatted = spanText;

          // The plant is read without a null check, so the UID must name a plant already in the
          // local repository. SMART plants get their own instructions, and every other type shares
          // one text.
          Plant plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
          if(plant.Type == Plant.PlantType.SMART)
              instructionsTV.Text = GetString(Resource.String.plant_registration_intro_by_me_smart_instructions);
          else
              instructionsTV.Text = GetString(Resource.String.plant_registration_intro_by_me_instructions);

          byMeHelper = new ByMeHelper((ByMeApplication)Context.ApplicationContext);

          // Navigation stays locked while the status check runs. The check is async void, so it
          // hands control back at its first await and BindSubviews does not wait for it.
          NavigationLocked = true;
          CheckProductRegistrationStatus();
      }

      protected override void AttachEventHandlers()
      {
          continueButton.Click += ContinueButton_Click;
          linkTV.Click += LinkTV_Click;
          closeMessageButton.Click += CloseMessageButton_Click;
      }

      protected override void DetachEventHandlers()
      {
          continueButton.Click -= ContinueButton_Click;
          linkTV.Click -= LinkTV_Click;
          closeMessageButton.Click -= CloseMessageButton_Click;
      }

      void LinkTV_Click(object sender, EventArgs e)
      {
          // Opens the URL held in a string resource with whatever app handles ACTION_VIEW for it.
          var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(GetString(Resource.String.plant_registration_intro_qr_link)));
          StartActivity(intent);
      }

      void ContinueButton_Click(object sender, EventArgs e)
      {
          // This opens the same form that CheckProductRegistrationStatus opens for registered
          // plants, but only if the helper allows registration for this plant.
          if(byMeHelper.IsProductRegistrationSupported(Arguments.GetString(ArgumentPlantUID)))
          {
              var fragment = ProductRegistrationFormFragment.NewInstance(Arguments.GetString(ArgumentPlantUID));
              PushFragment(fragment);
          }
          else
          {
              errorMessageTV.Text = GetString(Resource.String.product_registration_network_unsupported_error_message);
              errorOverlay.Visibility = ViewStates.Visible;
          }
      }
      
      void CloseMessageButton_Click(object sender, EventArgs e)
      {
          // Finishes the whole wizard activity, not only this fragment.
          Activity.Finish();
      }

      /// <summary>
      /// No caller can await this method. Exceptions inside the try are caught, and the outcome
      /// shows only as navigation, visibility or an error message.
      /// </summary>
      protected async void CheckProductRegistrationStatus()
      {
          string errorMessage = null;
          
          try
          {
              var plants = await VCloudDataService.Instance.GetPlants(false);
              // The repository is updated before the plant is read again, so IsRegistered below
              // reflects the fresh cloud data rather than the copy read in BindSubviews.
              await ((ByMeApplication)Activity.Application).PlantRepository.Update(AuthenticationManager.User, plants);

              Plant plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
              // IsRegistered has three states: null means the status is unknown and gives a
              // generic warning, true skips to the form, and false leaves the intro in place.
              if (plant.IsRegistered == null)
              {
                  errorMessage = GetString(Resource.String.error_message_generic_warn);
              }
              else if (plant.IsRegistered.Value)
              {
                  // Navigation is unlocked only in the true and false branches; with a null status
                  // or a failure it stays locked while the overlay shows.
                  NavigationLocked = false;
                  var fragment = ProductRegistrationFormFragment.NewInstance(Arguments.GetString(ArgumentPlantUID));
                  PushFragment(fragment);
              }
              else
              {
                  progressView.Visibility = ViewStates.Gone;
                  NavigationLocked = false;
              }
          }
          catch (Exception e)
          {
              // Detached while the refresh was awaited: no screen is left to show the error on.
              if (Activity == null)
              {
                  return;
              }

              // The generic message is the default; it switches to the connection-lost text only
              // for a DataServiceException whose ShouldBeTreatedAsFailure returns true.
              errorMessage = GetString(Resource.String.error_message_generic_warn);

              if (e != null && e is DataServiceException && (e as DataServiceException).ShouldBeTreatedAsFailure())
              {
                  errorMessage = GetString(Resource.String.error_message_connection_lost);
              }
          }
        
          // errorMessage is set only for an unknown status or a caught exception, so the overlay
          // appears only in those cases.
          if(!string.IsNullOrWhiteSpace(errorMessage))
          {
              errorMessageTV.Text = errorMessage;
              errorOverlay.Visibility = ViewStates.Visible;
          }
      }
    }
}

/*
 * Offers three ways to start a plant: create a new PRO plant, create a new SMART plant, or pick an
 * existing plant. Each choice pushes the matching fragment onto the drawer stack. The base drawer
 * fragment drives the sequence: it inflates the layout, BindSubviews looks up the buttons, and
 * AttachEventHandlers subscribes them. DetachEventHandlers removes the same three handlers.
 */
using System;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class CreatePlantMainFragment : BaseDrawerFragment
    {
        Button createPlantButton;
        Button createSmartPlantButton;
        Button addExistingPlantButton;

        protected override int GetLayoutResourceId() { return Resource.Layout.fragment_create_plant_main; }

        protected override string GetTitle()
        {
            return null;
        }

        protected override void BindSubviews(View view)
        {
            createPlantButton = view.FindViewById<Button>(Resource.Id.createPlantButton);
            addExistingPlantButton = view.FindViewById<Button>(Resource.Id.addExistingPlantButton);
            createSmartPlantButton = view.FindViewById<Button>(Resource.Id.createSmartPlantButton);
        }

        protected override void AttachEventHandlers()
        {
            createPlantButton.Click += CreatePlantButton_Click;
            addExistingPlantButton.Click += AddExistingPlantButton_Click;
            createSmartPlantButton.Click += CreateSmartPlantButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            createPlantButton.Click -= CreatePlantButton_Click;
            addExistingPlantButton.Click -= AddExistingPlantButton_Click;
            createSmartPlantButton.Click -= CreateSmartPlantButton_Click;
        }

        /// <summary>
        /// Calling EditPlantFragment.NewInstance without a UID opens it in add mode, so its
        /// OnCreate generates a fresh UID for the new plant.
        /// </summary>
        void CreatePlantButton_Click(object sender, EventArgs e)
        {
            PushFragment(EditPlantFragment.NewInstance(Plant.PlantType.PRO));
        }

        void AddExistingPlantButton_Click(object sender, EventArgs e)
        {
            PushFragment(new ChoosePlantFragment());
        }

        /// <summary>
        /// A SMART plant cannot be started while the data service is in offline mode. The user gets
        /// an OK-only dialog and no fragment is pushed, whereas the PRO and existing-plant paths
        /// have no such check.
        /// </summary>
        void CreateSmartPlantButton_Click(object sender, EventArgs e)
        {
            if (VCloudDataService.Instance.OfflineMode)
            {
                ByMeAlertDialog dialog = new ByMeAlertDialog(this.Activity, false);
                dialog.SetMessage(GetString(Resource.String.smart_plant_offline_message));
                dialog.SetNeutralButton(GetString(Resource.String.ok), null);
                dialog.Show();
                return;
            }
            PushFragment(EditPlantFragment.NewInstance(Plant.PlantType.SMART));
        }
    }
}

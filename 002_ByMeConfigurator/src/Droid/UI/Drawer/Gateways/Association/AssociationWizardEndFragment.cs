/*
 * Closes the association wizard: the screen marks the host activity's result as OK, locks
 * navigation while it is started, and offers two ways on. The add button pops all fragments so
 * another gateway can be associated, and the finish button closes the activity.
 */
using System;
using Android.OS;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using Android.Widget;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways.Association
{
    public class AssociationWizardEndFragment : BaseDrawerFragment
    {
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.AssociationWizardEndFragment.Arguments.PlantUID";

        private string plantUID;

        private Button addButton;
        private Button finishButton;

        public static AssociationWizardEndFragment NewInstance(string plantUID)
        {
            var fragment = new AssociationWizardEndFragment();

            var arguments = new Bundle();
            arguments.PutString(ArgumentPlantUID, plantUID);
            fragment.Arguments = arguments;

            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            plantUID = Arguments.GetString(ArgumentPlantUID);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // Set as soon as the activity exists, so whichever button ends the wizard, the caller
            // receives Result.Ok.
            Activity.SetResult(Android.App.Result.Ok);
        }

        public override void OnStart()
        {
            // The lock is set before base.OnStart and cleared only after base.OnStop, so it covers
            // the whole started period.
            NavigationLocked = true;
            base.OnStart();
        }

        public override void OnStop()
        {
            base.OnStop();
            NavigationLocked = false;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_association_wizard_end;
        }

        protected override string GetTitle()
        {
            return null;
        }

        protected override void BindSubviews(View view)
        {
            addButton = view.FindViewById<Button>(Resource.Id.add_button);
            finishButton = view.FindViewById<Button>(Resource.Id.finish_button);
        }

        protected override void AttachEventHandlers()
        {
            addButton.Click += AddButton_Click;
            finishButton.Click += FinishButton_Click;
        }

        protected override void DetachEventHandlers()
        {
            addButton.Click -= AddButton_Click;
            finishButton.Click -= FinishButton_Click;
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            // Pops all fragments from the stack so another gateway can be added.
            PopAllFragments();
        }

        private void FinishButton_Click(object sender, EventArgs e)
        {
            // Activity can be null once the fragment is detached; the tap then does nothing.
            if (Activity != null)
                Activity.Finish();
        }
    }
}

/*
 * Runs a single server-backed operation for a plant inside a wizard screen, showing either a
 * loading text or a message. BaseInstallerOperationFragment reads the plant UID from its arguments
 * in OnCreate. It builds the helper and repository source in OnActivityCreated and starts
 * PerformOperation straight away, while subclasses supply the operation and its success and
 * failure handling. PlantRemoveAssociationFragment refreshes the plant list from the cloud service
 * into the local repository. It then either shows a completion message or moves on to the batch
 * disassociation fragment.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Drawer.Batch;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public abstract class BaseInstallerOperationFragment : BaseDrawerFragment
    {
        #region Constants
        
        /// <summary>
        /// One key is shared by every subclass: their NewInstance methods write it and the base
        /// OnCreate reads it back into PlantUID.
        /// </summary>
        protected const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI." + nameof(BaseInstallerOperationFragment) + ".Arguments.PlantUID";

        #endregion

        #region Attributes

        /// <summary>
        /// Null when the arguments lack the key.
        /// </summary>
        protected string PlantUID { get; private set; }
        
        protected ByMeHelper ByMeHelper { get; private set; }
        /// <summary>
        /// Set together with ByMeHelper just before PerformOperation. Subclasses can use both from
        /// the operation onward, but not in OnCreate.
        /// </summary>
        protected IRepositorySource RepositorySourceInstance { get; private set; }

        #endregion

        #region UI vars

        private LinearLayout loadingView;
        private FrameLayout messageView;

        private TextView loadingViewTV;
        private TextView messageViewTV;

        private Button bottomButton;

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Called from OnActivityCreated. Each implementation decides whether and when to call
        /// OnOperationSuccess or OnOperationFailed.
        /// </summary>
        protected abstract void PerformOperation();

        protected abstract void OnOperationSuccess();

        protected abstract void OnOperationFailed(Exception e);

        #endregion

        /// <summary>
        /// Unlike the subclasses' NewInstance methods, this stores the key even when the UID is
        /// null.
        /// </summary>
        protected static Bundle CreateArguments(string plantUID)
        {
            var arguments = new Bundle();

            arguments.PutString(ArgumentPlantUID, plantUID);

            return arguments;
        }

        #region BaseDrawerFragment

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.PlantInstallOperationsFragment;
        }

        protected override void BindSubviews(View view)
        {
            loadingView = view.FindViewById<LinearLayout>(Resource.Id.loadingLayout);
            messageView = view.FindViewById<FrameLayout>(Resource.Id.messageLayout);

            loadingViewTV = view.FindViewById<TextView>(Resource.Id.loadingTextView);
            messageViewTV = view.FindViewById<TextView>(Resource.Id.messageTextView);

            bottomButton = view.FindViewById<Button>(Resource.Id.bottomButton);
        }

        protected override string GetTitle()
        {
            // The wizard screen shows an empty title.
            return "";
        }

        protected override void AttachEventHandlers()
        {
            // The null check lets the fragment bind even when the layout has no bottomButton.
            if (bottomButton != null)
            {
                bottomButton.Click += BottomButton_Click;
            }
        }

        protected override void DetachEventHandlers()
        {
            if (bottomButton != null)
            {
                bottomButton.Click -= BottomButton_Click;
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            PlantUID = Arguments.GetString(ArgumentPlantUID);
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            ByMeHelper = new ByMeHelper((ByMeApplication) Context.ApplicationContext);
            // The application object itself is used as the repository source through an implicit
            // conversion.
            RepositorySourceInstance = (ByMeApplication) Context.ApplicationContext;

            // Runs only after both properties are set; starting it earlier would hand the
            // operation null references.
            PerformOperation();
        }

        #endregion

        #region ProgressBarPresenter

        /// <summary>
        /// The loading view and the message view exclude each other: showing one hides the other.
        /// </summary>
        protected void ShowLoading(string message = null)
        {
            loadingViewTV.Text = message;
            loadingView.Visibility = ViewStates.Visible;

            HideMessage();
        }

        protected void HideLoading()
        {
            loadingView.Visibility = ViewStates.Gone;
        }

        protected void ShowMessage(string message)
        {
            messageViewTV.Text = message;
            messageView.Visibility = ViewStates.Visible;

            HideLoading();
        }

        protected void HideMessage()
        {
            messageView.Visibility = ViewStates.Gone;
        }

        #endregion

        #region Event Handlers

        private void BottomButton_Click(object sender, EventArgs e)
        {
            // Canceled makes PlantMaintainanceFragment skip its Ok branches and pass the result on
            // to its base handler.
            this.Activity.SetResult(Result.Canceled);
            this.Activity.Finish();
        }

        #endregion
    }
    
    public class PlantRemoveAssociationFragment : BaseInstallerOperationFragment
    {
        public static PlantRemoveAssociationFragment NewInstance(string plantUID)
        {
            var fragment = new PlantRemoveAssociationFragment();

            var arguments = new Bundle();
            if (plantUID != null)
            {
                arguments.PutString(ArgumentPlantUID, plantUID);
            }

            fragment.Arguments = arguments;
            return fragment;
        }

        #region BaseInstallerOperationFragment

        protected override void OnOperationFailed(Exception e)
        {
            ShowMessage(Activity.GetString(Resource.String.default_request_error));
        }

        protected override void OnOperationSuccess()
        {
            // Read after the repository update, so it reflects the refreshed plant list.
            var plant = RepositorySourceInstance.PlantRepository.GetPlant(AuthenticationManager.User, PlantUID);

            // A UserValidationRules value of SMART ends the flow with a message on this screen.
            // Any other value pushes the batch disassociation fragment for the same plant.
            if (plant.UserValidationRules == Plant.PlantType.SMART)
            {
                ShowMessage(Activity.GetString(Resource.String.plant_remove_association_message));
            }
            else
            {
                PushFragment(PlantRemoveAssociationBatchFragment.NewInstance(PlantUID));
            }
        }

        protected override async void PerformOperation()
        {
            try
            {
                // The remote plants are fetched and then written to the repository for the current
                // user. Both steps must succeed before OnOperationSuccess runs.
                var remotePlants = await VCloudDataService.Instance.GetPlants(false);
                await RepositorySourceInstance.PlantRepository.Update(AuthenticationManager.User, remotePlants);
                OnOperationSuccess();
            }
            catch (Exception e)
            {
                // The error is logged even when the fragment has detached.
                PCLLogger.Error(nameof(PlantRemoveAssociationFragment) + ".PerformOperation()", e);
                // Detached while the fetch was awaited: no screen is left to show the failure on.
                if (Activity != null)
                {
                    OnOperationFailed(e);
                }
            }
        }
        #endregion
    }
}

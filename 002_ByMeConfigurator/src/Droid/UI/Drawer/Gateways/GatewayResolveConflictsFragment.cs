/*
 * Shows which logical programs on a gateway are disabled and offers to change their status through
 * the gateway API. BindSubviews reads the device, API address and token from the fragment
 * arguments, locks navigation, then fetches the logical program list and the application list. It
 * joins the two by Id and keeps only disabled entries as conflicts. That list feeds the list view
 * and decides whether the check button is enabled. The check button walks the conflict list, calls
 * SetLogicalProgramStatus for matching entries, reports the result and finishes the hosting
 * activity. Undo pops this fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Newtonsoft.Json;
using static Android.Views.View;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class GatewayResolveConflictsFragment : BaseDrawerFragment
    {
        // Bundle args constants
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.GatewayResolveConflictsFragment.Arguments.DeviceUID";
        /// <summary>
        /// Key for the root gateway API address passed to every GatewayDataService call in this
        /// fragment.
        /// </summary>
        protected const string ArgumentApiAddress = "ByMeConfigurator.Droid.UI.GatewayResolveConflictsFragment.Arguments.ApiAddress";
        /// <summary>
        /// Key for the authentication token sent with each gateway API call.
        /// </summary>
        protected const string ArgumentToken = "ByMeConfigurator.Droid.UI.GatewayResolveConflictsFragment.Arguments.Token";

        // Send configuration views
        private Button buttonCheckConflicts;
        private Button closeOverlayButton;
        private Button undoButton;
        private LinearLayout progressView;
        private LinearLayout errorOverlay;
        private ListView listView;
        /// <summary>
        /// Filled only after both gateway requests in BindSubviews complete; until then it is null.
        /// The check button is kept disabled until the list is built.
        /// </summary>
        private List<Conflict> conflicts;
        private TextView txtCaption;

        // Required Bundle arguments
        private ByMeGateway device;
        private string rootApiAddress;
        private string token;

        /// <summary>
        /// Stores all three values as strings in the arguments bundle; BindSubviews reads them back
        /// under the same keys.
        /// </summary>
        public static GatewayResolveConflictsFragment NewInstance(string deviceUID, string rootApiAddress, string token)
        {
            var fragment = new GatewayResolveConflictsFragment();
            var args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            args.PutString(GatewayResolveConflictsFragment.ArgumentApiAddress, rootApiAddress);
            args.PutString(GatewayResolveConflictsFragment.ArgumentToken, token);
            fragment.Arguments = args;
            return fragment;
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_logical_programs_check;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.fragment_config_menu_title);
        }

        protected override void AttachEventHandlers()
        {
            buttonCheckConflicts.Click += this.ButtonCheckConflicts_Click;
            closeOverlayButton.Click += this.CloseOverlayButton_Click;
            undoButton.Click += this.UndoButton_Click;
        }

        /// <summary>
        /// Wraps the conflicts in ConflictsListAdapter for the list view.
        /// </summary>
        IListAdapter CreateListAdapter(IList<ByMeConfigurator.Droid.Model.Conflict> objects)
        {
            return new ConflictsListAdapter(this.Context, objects);
        }

        protected override void DetachEventHandlers()
        {
            buttonCheckConflicts.Click -= this.ButtonCheckConflicts_Click;
            closeOverlayButton.Click -= this.CloseOverlayButton_Click;
            undoButton.Click -= this.UndoButton_Click;
        }

        protected override void BindSubviews(View view)
        {
            // Find the views we want to work with
            this.buttonCheckConflicts = view.FindViewById<Button>(Resource.Id.execute_button);
            // Both action buttons start disabled. They are enabled only after the gateway requests
            // finish.
            this.buttonCheckConflicts.Enabled = false;
            this.undoButton = view.FindViewById<Button>(Resource.Id.fragment_join_device_cancel_button);
            this.undoButton.Enabled = false;
            this.txtCaption = view.FindViewById<TextView>(Resource.Id.title_text_view);
            this.closeOverlayButton = view.FindViewById<Button>(Resource.Id.close_overlay_button);
            this.progressView = view.FindViewById<LinearLayout>(Resource.Id.fragment_logical_programs_overlay_progress);
            this.errorOverlay = view.FindViewById<LinearLayout>(Resource.Id.fragment_logical_programs_overlay_check);
            this.listView = view.FindViewById<ListView>(Resource.Id.list_view);

            // Get Bundle args
            this.device = ((ByMeApplication)Activity.Application).GatewayRepository.GetGateway(AuthenticationManager.User, this.Arguments.GetString(ArgumentDeviceUID));
            this.rootApiAddress = this.Arguments.GetString(ArgumentApiAddress);
            this.token = this.Arguments.GetString(ArgumentToken);

            // Configure Views
            this.txtCaption.Text = this.Context.GetString(Resource.String.fragment_logical_programs_conflicts_check_caption).ToUpperInvariant();
            // Navigation stays locked while the requests run and is released in the finally block
            // of the continuation.
            NavigationLocked = true;

            // Localization
            var pLang = ((Activity.Application as ByMeApplication)).ViewProApplicationInfo.LanguageCode.ToLower();

            // The continuation runs on the UI synchronization context, so it can update views
            // directly.
            GatewayDataService.Instance((ByMeApplication.GetInstance(this.Activity))).GetLogicalProgramsList(rootApiAddress, token, pLang)
                .ContinueWith(async (t) => {
                    // Remove progress
                    this.progressView.Visibility = ViewStates.Gone;
                    try {
                        // The application list is fetched only after the logical program list has
                        // finished, using the same address, token and language.
                        var applications = await GatewayDataService.Instance((ByMeApplication.GetInstance(this.Activity))).GetApplications(rootApiAddress, token, pLang);
                        // Accessing t.Result here, inside the try, means a failed program-list
                        // request throws into the catch below instead of escaping. The inner join
                        // drops applications with no program of the same Id. For example,
                        // applications {1, 2, 3} with programs {2 enabled, 3 disabled} give one
                        // conflict, Id 3.
                        this.conflicts = applications.Join(t.Result,
                            o => o.Id,
                            i => i.Id,
                            (application, program) => {
                                return new Conflict()
                                {
                                    Id = application.Id,
                                    Name = application.Name,
                                    Source = program.Source,
                                    IsEnabled = program.IsEnabled
                                };
                            }).Where((i) => !i.IsEnabled).ToList();
                        // Build list of corresponding object
                        // Set adapter
                        this.listView.Adapter = this.CreateListAdapter(this.conflicts);
                        // With at least one conflict the caption switches to the conflicts title
                        // and the check button is enabled. Otherwise the no-conflicts caption is
                        // shown and the button stays disabled.
                        if (this.conflicts.Count > 0)
                        {
                            this.txtCaption.Text = this.Context.GetString(Resource.String.fragment_logical_programs_conflicts_title).ToUpperInvariant();
                            this.buttonCheckConflicts.Enabled = true;
                        }
                        else
                        {
                            this.txtCaption.Text = this.Context.GetString(Resource.String.fragment_logical_programs_conflicts_no_conflicts).ToUpperInvariant();
                        }

                    } catch (Exception exc)
                    {
                        var message = this.LogException("Error Checking conflicts backup", exc);
                        ShowMessageFragment(GetString(Resource.String.error_title).ToUpperInvariant(), message);
                    }
                    finally
                    {
                        // Runs on success or failure, so the user can always leave the screen once
                        // the requests end.
                        this.undoButton.Enabled = true;
                        NavigationLocked = false;
                    }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Starts MessageActivity with the title and text as intent extras.
        /// </summary>
        protected void ShowMessageFragment(string title, string text)
        {
            var i = new Intent(this.Activity, typeof(MessageActivity));
            i.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraTitle", title);
            i.PutExtra("ByMeConfigurator.Droid.UI.MessageActivity.Extra.ExtraText", text);
            this.StartActivity(i);
        }

        /// <summary>
        /// The progress overlay is shown and the close-overlay button hidden while the status
        /// requests run. Calls are awaited one at a time, in list order.
        /// </summary>
        async void ButtonCheckConflicts_Click(object sender, EventArgs e)
        {
            this.progressView.Visibility = ViewStates.Visible;
            this.closeOverlayButton.Visibility = ViewStates.Gone;
            try
            {
                foreach (var conflict in this.conflicts.Where(c => c.IsEnabled))
                {
                    await GatewayDataService.Instance((ByMeApplication.GetInstance(this.Activity))).SetLogicalProgramStatus(rootApiAddress, conflict.Source, conflict.Id, token);
                }

                ShowMessageFragment(GetString(Resource.String.fragment_logical_programs_conflicts_title).ToUpperInvariant(), this.Context.GetString(Resource.String.fragment_logical_programs_conflicts_title).ToUpperInvariant());
                // After success the message is shown and the hosting activity is finished. If any
                // call throws, the activity stays open with an error message.
                this.Activity.Finish();
            }
            catch (Exception exc)
            {
                var message = this.LogException("Error Checking conflicts", exc);
                ShowMessageFragment(GetString(Resource.String.error_title).ToUpperInvariant(), message);
            }
            finally
            {
                this.progressView.Visibility = ViewStates.Gone;
            }
        }

        void CloseOverlayButton_Click(object sender, EventArgs e)
        {
            // Posted to the overlay's message queue, so the visibility change runs on the UI
            // thread after the current event.
            this.errorOverlay.Post(() => this.errorOverlay.Visibility = ViewStates.Gone);
        }

        void UndoButton_Click(object sender, EventArgs e)
        {
            // Undo only pops this fragment, returning to the previous screen without calling the
            // gateway.
            PopFragment();
        }
    }
}

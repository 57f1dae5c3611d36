/*
 * Menu that passes one gateway's UID, read from the arguments in OnCreate, to one of three
 * sub-screens. Each button pushes a new fragment built with NewInstance(deviceUid): the gateway
 * logics screen, the LME menu or the update menu. Handlers are attached and detached in matching
 * pairs, so any button added here needs both.
 */
using Android.OS;
using Android.Widget;
using ByMeConfigurator.Common;
using Android.Views;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using System;
using System.Security.Authentication;
using System.IO;
using System.Text;
using ByMeConfigurator.Droid.UI.Common;
using Path = System.IO.Path;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
    public class LogicalProgramsMenuFragment : BaseDrawerFragment
    {
        protected const string ArgumentDeviceUID = "ByMeConfigurator.Droid.UI.LogicalProgramsMenuFragment.Arguments.DeviceUID";

        Button buttonGatewayLogics;
        Button buttonLogicsEditor;
        Button buttonLogicsGateway;
     
        string deviceUid;

        /// <summary>
        /// Only the UID is kept, so each pushed screen resolves the gateway on its own.
        /// </summary>
        public static LogicalProgramsMenuFragment NewInstance(string deviceUID)
        {
            LogicalProgramsMenuFragment fragment = new LogicalProgramsMenuFragment();

            Bundle args = new Bundle();
            args.PutString(ArgumentDeviceUID, deviceUID);
            fragment.Arguments = args;
            return fragment;
        }
        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_logical_menu;
        }
        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.connect_title_logicals);
        }
        protected override void AttachEventHandlers()
        {
            // buttonGatewayLogics opens GatewayLogicsMenuFragment, buttonLogicsEditor opens
            // GatewayLmeMenuFragment, and buttonLogicsGateway opens GatewayUpdateMenuFragment.
            buttonGatewayLogics.Click += ButtonGatewayLogics_Click;
            buttonLogicsEditor.Click += ButtonLogicsEditor_Click;
            buttonLogicsGateway.Click += ButtonLogicsGateway_Click;
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Read once here; every button passes this same value on unchanged.
            deviceUid = Arguments.GetString(ArgumentDeviceUID);
        }
        private void ButtonLogicsGateway_Click(object sender, EventArgs e)
        {
            PushFragment(GatewayUpdateMenuFragment.NewInstance(deviceUid));
        }

        private void ButtonLogicsEditor_Click(object sender, EventArgs e)
        {
            PushFragment(GatewayLmeMenuFragment.NewInstance(deviceUid));
        }

        private void ButtonGatewayLogics_Click(object sender, EventArgs e)
        {
            PushFragment(GatewayLogicsMenuFragment.NewInstance(deviceUid));
        }

        protected override void DetachEventHandlers()
        {
            buttonGatewayLogics.Click -= ButtonGatewayLogics_Click;
            buttonLogicsEditor.Click -= ButtonLogicsEditor_Click;
            buttonLogicsGateway.Click -= ButtonLogicsGateway_Click;
        }

        protected override void BindSubviews(View view)
        {
            // The views must be bound before AttachEventHandlers subscribes to them; otherwise the
            // Click subscriptions would hit null fields.
            buttonGatewayLogics = view.FindViewById<Button>(Resource.Id.buttonGatewayLogics);
            buttonLogicsEditor = view.FindViewById<Button>(Resource.Id.buttonLogicsEditor);
            buttonLogicsGateway = view.FindViewById<Button>(Resource.Id.buttonLogicsGateway);
        }

    }
}

/*
 * Edits a locally discovered gateway before associating it with a plant. NewInstance stores the
 * device UID through the base arguments and the plant UID under its own key, and OnCreate reads
 * the plant UID back, so the fragment must be built through NewInstance. On save, a SMART plant
 * first gets a fresh plant list from the cloud and must allow installer access before the flow
 * moves on to AssociateGatewayFragment.
 */
using System;
using System.Linq;

using Android.OS;
using Android.Views;

using AndroidX.Core.Content;

using LibIpConnector.Model;

using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways.Association {
	public class AssociateEditGatewayFragment : BaseEditGatewayFragment {
		
		private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.AssociateEditGatewayFragment.Arguments.PlantUID";


		private string plantUID;


		public static AssociateEditGatewayFragment NewInstance(BaseByMeGateway gateway, string plantUID){
			AssociateEditGatewayFragment f = new AssociateEditGatewayFragment();
			Bundle args = BaseEditGatewayFragment.CreateArguments(gateway.DeviceUID);
			args.PutString(ArgumentPlantUID, plantUID);
			
			f.Arguments = args;

			return f;
		}

		public override void OnCreate(Bundle savedInstanceState) {
			base.OnCreate(savedInstanceState);

			plantUID = Arguments.GetString(ArgumentPlantUID);
		}

		protected override BaseByMeGateway RetrieveGateway(string deviceUID){
			// Only a gateway currently discovered on the local network can be edited here;
			// otherwise null is returned.
			LocalIpConnectorDevice discoveredDevice = IpConnectorManager.Instance.GetDiscoveredDevice(deviceUID);

			if(discoveredDevice != null) {
				return new UnassociatedByMeGateway(discoveredDevice);
			} else {
				return null;
			}
		}

		protected override string GetTitle() {
			return Activity.GetString(Resource.String.associate_with_plant_title);
		}

		protected override int GetSaveButtonTextResourceId(){
			return Resource.String.associate_with_plant_button;
		}

		protected async override void DoSave(string deviceUID, string deviceName) {
			try {
				Plant plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, plantUID);
				// Non-SMART plants skip the cloud check and go straight to the association step.
				if(plant.Type == Plant.PlantType.SMART){
					topBar.Visibility = ViewStates.Invisible;
					loadingView.Visibility = ViewStates.Visible;
					System.Collections.Generic.List<Plant> plants = await VCloudDataService.Instance.GetPlants(false);
					// The refreshed plants are stored before the permission check, so the
					// repository is updated even when access is refused.
					await ((ByMeApplication)Activity.Application).PlantRepository.Update(AuthenticationManager.User, plants);
					bool hasInstallerPermissions = plants.Any((p) => p.PlantUID == plantUID && p.IsInstallerAccessAllowed);
					if(!hasInstallerPermissions) {
						PCLLogger.Error(Activity.GetString(Resource.String.no_rights_to_associate), false);
						errorOverlayMessageTV.SetText(Resource.String.no_rights_to_associate);
						messageView.Visibility = ViewStates.Visible;
						// Returning here still runs the finally block, which restores the top bar
						// and hides the loading view.
						return;
					}
				}
				PushFragment(AssociateGatewayFragment.NewInstance(deviceUID, deviceName, plantUID));
			} catch(Exception e) {
				//Error checking for permissions
				PCLLogger.Error("Exception while checking for permissions", e, false);
				// Any failure, such as a failed cloud request, shows the generic save error in
				// place of the permission message.
				errorOverlayMessageTV.SetText(Resource.String.error_saving_gateway);
				messageView.Visibility = ViewStates.Visible;
			} finally {
				topBar.Visibility = ViewStates.Visible;
				loadingView.Visibility = ViewStates.Gone;
			}
		}
	}
}

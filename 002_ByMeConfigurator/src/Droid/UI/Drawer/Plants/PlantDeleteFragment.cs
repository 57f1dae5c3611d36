/*
 * Removes a plant on the server as soon as the hosting activity exists, and maps the HTTP status
 * to success or an error text. The base class reads the plant UID in OnCreate and calls
 * PerformOperation from OnActivityCreated. This class looks the plant up, awaits the removal, and
 * then either finishes the activity with Result.Ok or shows a message in the base class's message
 * view.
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
using ByMeConfigurator.Common.UI.Drawer;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    public class PlantDeleteFragment : BaseInstallerOperationFragment
    {
        public static PlantDeleteFragment NewInstance(string plantUID)
        {
            var fragment = new PlantDeleteFragment();
            
            var arguments = new Bundle();
            // Leaving the key out makes the base class's GetString read back null as PlantUID.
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
        }

        protected override void OnOperationSuccess()
        {
            // PlantMaintainanceFragment waits for this Ok under its no-batch delete request code,
            // then broadcasts the update and pops its fragments.
            Activity.SetResult(Result.Ok);
            Activity.Finish();
        }

        protected override async void PerformOperation()
        {
            var plant = RepositorySourceInstance.PlantRepository.GetPlant(AuthenticationManager.User, PlantUID);
            var statusCode = await ByMeHelper.RemovePlant(plant);
            
            // NotFound also counts as success: a plant the server no longer has is treated as
            // already deleted. For example, 200 and 404 both finish with Ok.
            if(statusCode == System.Net.HttpStatusCode.OK || statusCode == System.Net.HttpStatusCode.NotFound)
                OnOperationSuccess();
            else
            {
                string errorText = Activity.GetString(Resource.String.default_request_error);
                // This is tested before the 4xx range check because 403 also lies in 400–499. For
                // example, 409 gets request_error and 500 keeps the default text.
                if (statusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    errorText = Activity.GetString(Resource.String.delete_plant_forbidden_error);
                }
                else if (statusCode >= System.Net.HttpStatusCode.BadRequest && statusCode < System.Net.HttpStatusCode.InternalServerError)
                {
                    errorText = Activity.GetString(Resource.String.request_error);
                }
                PCLLogger.Info(errorText);
                // Checked only after the text is chosen and logged. A 504 for a SMART plant is
                // logged and then handled as success. A 504 for any other plant shows the default
                // text.
                if(statusCode == System.Net.HttpStatusCode.GatewayTimeout && plant.Type == Plant.PlantType.SMART)
                {
                    OnOperationSuccess();
                    return;
                }
                ShowMessage(errorText);
            }
        }
        #endregion
    }
}

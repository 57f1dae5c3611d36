/*
 * Lists a plant's name, identifier and type, all in the General section. These rows can be edited
 * only while the plant reports a ready state. The type row shows the basic label for PRO plants
 * and the smart label otherwise. Both labels come from the global application context rather than
 * the context argument.
 */
using System.Collections.Generic;
using Android.Content;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class PlantInfoListAdapter : BaseInfoListAdapter
    {
        private bool isSmartPlant;
        private bool isPlantReady = true;

        public PlantInfoListAdapter(Context context, Plant plant) : base(context, MakeList(plant, context))
        {
            // Set after the base constructor has run with the finished list; any earlier
            // IsEditableSection call would see the default true.
            isPlantReady = plant.IsStateReady;
            isSmartPlant = plant.Type == Plant.PlantType.SMART;
        }

        internal static List<InfoItem> MakeList(Plant plant, Context context)
        {
            List <InfoItem> list = new List<InfoItem>();
            list.Add(new InfoItem(Resource.String.info_plant_name, plant.PlantName, InfoItem.InfoSection.General));

            list.Add(new InfoItem(Resource.String.info_plant_id, plant.PlantUID, InfoItem.InfoSection.General));
            // Any type other than PRO is labelled as smart.
            list.Add(new InfoItem(Resource.String.info_plant_type, plant.Type == Plant.PlantType.PRO ? Android.App.Application.Context.GetString(Resource.String.info_plant_type_basic) : Android.App.Application.Context.GetString(Resource.String.info_plant_type_smart), InfoItem.InfoSection.General));
            return list;
        }

        protected override bool IsEditableSection(InfoItem.InfoSection section)
        {
            // Both conditions must hold; a plant that is not ready makes every row read-only.
            if (section == InfoItem.InfoSection.General && isPlantReady)
            {
                return true;
            }
            return false;
        }
    }
}

using System.Collections.Generic;
using ByMeConfigurator.Common.Model;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.WebappSupport
{
    /// <summary>
    /// Builds the JavaScript the app runs in the gateway's web app to answer its requests.
    /// </summary>
    public static class ByMeJavascriptCaller
    {
        /// <summary>
        /// Calls the page's setDiscoveredPlantsList with the plants as an array, or as a JSON
        /// string when asJsonString is set.
        /// </summary>
        public static string BuildSetDiscoveredPlantsListJavascriptCall(List<Plant> discoveredPlants, bool asJsonString)
        {
            string json = JsonConvert.SerializeObject(discoveredPlants);
            return "setDiscoveredPlantsList(" + (asJsonString ? JsonConvert.ToString(json) : json) + ");";
        }
    }
}

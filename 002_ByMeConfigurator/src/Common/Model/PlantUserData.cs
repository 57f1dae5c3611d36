/*
 * Stores a user's plants keyed by PlantUID; a null plant gives a null key, which Set skips.
 */
using System.Collections.Generic;

namespace ByMeConfigurator.Common.Model
{
    public class PlantUserData : UserData<Plant>
    {
        protected override string GetItemKey(Plant item)
        {
            return item?.PlantUID;
        }

        internal bool Contains(string plantUID)
        {
            return this.data != null && this.data.ContainsKey(plantUID);
        }

        internal List<Plant> GetPlants()
        {
            if (this.data != null)
            {
                // Returns a copy of the value list, so callers may reorder it freely.
                return new List<Plant>(this.data.Values);
            }
            else
            {
                return new List<Plant>();
            }
        }

        internal Plant GetPlant(string plantUID)
        {
            // A missing or null plantUID makes the indexer throw, and the catch turns that into
            // null.
            try
            {
                if (this.data != null)
                {
                    return this.data[plantUID];
                }
            }
            catch
            {
            }
            return null;
        }
    }
}

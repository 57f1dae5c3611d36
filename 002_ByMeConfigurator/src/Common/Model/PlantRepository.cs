/*
 * Gives encrypted, per-user access to the plants in plants.json through a lazily created singleton
 * that reloads the file on every GetInstanceAsync call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ByMeConfigurator.Common.Model
{
    public class PlantRepository : BaseRepository<Plant, PlantUserData>
    {
        private static PlantRepository _instance;

        private static readonly SemaphoreSlim singletonLock = new SemaphoreSlim(1, 1);

        protected override bool IsPrivate => true;

        protected override string StorageFile => "plants.json";

        public static async Task<PlantRepository> GetInstanceAsync(string password)
        {
            await singletonLock.WaitAsync();
            if (_instance == null)
            {
                _instance = new PlantRepository();
            }
            try
            {
                await _instance.Load(password);
            }
            finally
            {
                singletonLock.Release();
            }
            return _instance;
        }

        /// <summary>
        /// A null user or a blank UserUID yields an empty list. Otherwise the result is a new list
        /// of the stored plants, sorted by Plant.CompareTo, so sorting leaves the stored dictionary
        /// untouched, though the Plant objects themselves are shared.
        /// </summary>
        public List<Plant> GetPlants(ApplicationUser user)
        {
            List<Plant> plants = new List<Plant>();
            PlantUserData userData = GetUserData(user);
            if (userData != null)
            {
                plants = userData.GetPlants();
                plants.Sort();
            }
            return plants;
        }

        public Plant GetPlant(ApplicationUser user, string plantUID)
        {
            PlantUserData plantUserData = GetUserData(user);
            // For a known user with no such plant, PlantUserData.GetPlant returns null.
            return plantUserData?.GetPlant(plantUID);
        }

        public bool Contains(ApplicationUser user, string plantUID)
        {
            PlantUserData plantUserData = GetUserData(user);
            // False for a null user; checking an unseen user creates an empty entry for them.
            return plantUserData != null && plantUserData.Contains(plantUID);
        }
    }
}

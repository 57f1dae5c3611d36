using Newtonsoft.Json;
using System.Collections.Generic;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// One user's items, keyed by GetItemKey. The "data" JSON name is the persisted format, so
    /// renaming it breaks existing files.
    /// </summary>
    public abstract class UserData<DataType>
    {
        [JsonProperty(PropertyName = "data")]
        protected Dictionary<string, DataType> data = new Dictionary<string, DataType>();

        protected abstract string GetItemKey(DataType item);

        /// <summary>
        /// Called by deserializer after deserialization
        /// </summary>
        internal virtual void Init()
        {
        }

        protected virtual void Set(DataType item)
        {
            string itemKey = this.GetItemKey(item);

            // Items with a null or blank key are dropped silently.
            if (this.data == null || string.IsNullOrWhiteSpace(itemKey))
            {
                return;
            }
            if (this.data.ContainsKey(itemKey))
            {
                this.data[itemKey] = item;
            }
            else
            {
                this.data.Add(itemKey, item);
            }
        }

        protected virtual void Unset(string itemKey)
        {
            if (this.data.ContainsKey(itemKey))
            {
                this.data.Remove(itemKey);
            }
        }

        /// <summary>
        /// Replaces the user's items with the given list. For example, with local keys {A,B,C} and
        /// items [B,D], the result is {B,D} after A and C are removed, unless PrepareRemainingKeys
        /// takes them out of the remaining list.
        /// </summary>
        internal virtual void UpdateData(List<DataType> items)
        {
            // We want remainingKeys to be data keys that we have locally, the ones we just need to remove at the end of this method
            // The ones that we do not want to remove may be moved into the new items list
            List<string> remainingKeys = new List<string>(this.data.Keys);
            foreach (DataType item in items)
            {
                Set(item);
                // GetItemKey runs twice per item, so keys must be deterministic.
                remainingKeys.Remove(this.GetItemKey(item));
            }

            // Allow actions on the remaining keys based on child object behaviors
            this.PrepareRemainingKeys(remainingKeys);

            // Remove everything that has not been updated (deleted since the last fetch)
            foreach (string itemKey in remainingKeys)
            {
                this.data.Remove(itemKey);
            }
        }

        /// <summary>
        /// Allow items within the data object to react on operations marked for synchronization
        /// </summary>
        /// <param name="remainingKeys">Keys that don't exist in the updated items list</param>
        protected virtual void PrepareRemainingKeys(List<string> remainingKeys)
        {
        }

        internal virtual void UpdateData(DataType item)
        {
            this.Set(item);
        }

        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        internal virtual void RemoveData(string dataKey)
        {
            this.Unset(dataKey);
        }

        internal virtual void RemoveData(DataType item)
        {
            this.RemoveData(this.GetItemKey(item));
        }

        internal virtual void RemoveAllData()
        {
            this.data.Clear();
        }
    }
}

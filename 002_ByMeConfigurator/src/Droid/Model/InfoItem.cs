/*
 * Holds one row of an info list: a label given as a string resource id, its value and its section,
 * all fixed when it is built, while the label colour and button flags can be set afterwards.
 */
namespace ByMeConfigurator.Droid.Model
{
    /// <summary>
    /// One labelled value in an info list; the label is a string resource.
    /// </summary>
    public class InfoItem
    {
        public enum InfoSection
        {
            None,
            General,
            Network,
            Versions,
            Customer,
            NoTitle
        }

        public InfoItem(int labelResourceId, string value, InfoSection section)
        {
            LabelResourceId = labelResourceId;
            Value = value;
            Section = section;
        }

        public int LabelResourceId { get; }
        public string Value { get; }
        public InfoSection Section { get; }
        /// <summary>
        /// Stays 0 until set, as the two button flags stay false.
        /// </summary>
        public int LabelColorResourceId { get; set; }
        public bool HasButton { get; set; }
        public bool HasTwoButtons { get; set; }
    }
}

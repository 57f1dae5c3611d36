namespace ByMeConfigurator.Droid.Model
{
    /// <summary>
    /// A logical program of the gateway that the user may enable again.
    /// </summary>
    public class Conflict
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public bool IsEnabled { get; set; }
    }
}

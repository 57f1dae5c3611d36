namespace ByMeConfigurator.Droid.Model
{
    /// <summary>
    /// A file shown in a list; Tag carries what the list needs to act on it.
    /// </summary>
    public class FileItem
    {
        public FileItem(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; }
        public string Tag { get; set; }
    }
}

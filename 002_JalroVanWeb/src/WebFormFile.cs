namespace JalroVan.Web
{
    /// <summary>
    /// A file input's name and the path of the file sent under it.
    /// </summary>
    public class WebFormFile
    {
        public WebFormFile(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; private set; }
        public string Path { get; private set; }
    }
}

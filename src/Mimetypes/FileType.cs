namespace QuaraNo.Common.Mimetypes
{
    public class FileType
    {
        public FileType(string mimetype)
        {
            Mimetype = mimetype;
        }

        public string Mimetype { get; }
    }

    public static class Application
    {
        public static readonly FileType OctetStream = new FileType("application/octet-stream");
    }
}

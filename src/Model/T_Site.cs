namespace Model
{
    /// <summary>
    /// A site: its image root path, the bucket and image sub-path the service watches, whether
    /// acceleration is on ("true"/"false") and its status text.
    /// </summary>
    public class T_Site
    {
        public int id { get; set; }
        public string sitepath { get; set; }
        public string bucketname { get; set; }
        public string wpath { get; set; }
        public string isicc { get; set; }
        public string iccs { get; set; }
    }
}

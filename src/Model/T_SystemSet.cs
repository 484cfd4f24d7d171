namespace Model
{
    /// <summary>
    /// The bound cloud account: access key, secret and user name.
    /// </summary>
    public class T_SystemSet
    {
        public string id { get; set; }
        public string sys_access { get; set; }
        public string sys_secret { get; set; }
        public string clouduname { get; set; }
    }
}

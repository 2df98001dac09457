namespace JalveVo
{
    /// <summary>
    /// The add-in versions the server names: the lowest it still accepts and the newest there is.
    /// </summary>
    public class AppVersion
    {
        public string MinVersion { get; set; }
        public string LatestVersion { get; set; }
    }
}

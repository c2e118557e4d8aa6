namespace GeocodeAddin.Services
{
    /// <summary>
    /// One geocoding server from the server list: where it is, how to sign in to it and how long
    /// to wait for it.
    /// </summary>
    public class GeoCodeServerInfo
    {
        public string ServiceName { get; set; }
        public string ServerUrl { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Kept as text because the list stores it so; "2" marks the cloud and server services.
        /// </summary>
        public string ServiceType { get; set; }

        public int ConnectTimeOut { get; set; }
        public int SendTimeOut { get; set; }
        public int ReceiveTimeOut { get; set; }
    }
}

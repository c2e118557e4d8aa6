using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace GeocodeAddin.Services
{
    /// <summary>
    /// Reads the geocoding server list shipped beside the add-in in
    /// Preferences\GeocodeServerList.xml. The file is read on every call, so an edit made in the
    /// servers dialog is seen the next time.
    /// </summary>
    public static class ServerListProvider
    {
        /// <summary>
        /// The server marked with this preference (the list marks one "default"), or null when none
        /// is.
        /// </summary>
        public static GeoCodeServerInfo GetPreferredServerInfo(string preference)
        {
            return ReadServers()
                .Where(s => string.Equals((string)s.Attribute("Preferred"), preference, StringComparison.OrdinalIgnoreCase))
                .Select(ToServerInfo)
                .FirstOrDefault();
        }

        public static IEnumerable<GeoCodeServerInfo> GetServers()
        {
            return ReadServers().Select(ToServerInfo).ToList();
        }

        /// <summary>
        /// True for the cloud geocoding service, which is named, not typed, in the list.
        /// </summary>
        public static bool IsServiceLiApi(string serviceName)
        {
            return serviceName != null &&
                   serviceName.Trim().Equals(Constants.LiApiGeocodingServiceName, StringComparison.InvariantCultureIgnoreCase);
        }

        private static IEnumerable<XElement> ReadServers()
        {
            FileInfo f = new FileInfo(Assembly.GetExecutingAssembly().Location);
            return XDocument.Load(f.Directory.FullName + "\\Preferences\\GeocodeServerList.xml").Root.Elements("Server");
        }

        /// <summary>
        /// A cloud entry's Url is relative to the cloud service's base address, so it follows that
        /// address wherever it points.
        /// </summary>
        private static GeoCodeServerInfo ToServerInfo(XElement server)
        {
            var serviceName = (string)server.Attribute("ServiceName");
            var url = (string)server.Attribute("Url");
            return new GeoCodeServerInfo
            {
                ServiceName = serviceName,
                ServerUrl = IsServiceLiApi(serviceName) ? GeocodeAddInUtility.BaseUrl + url : url,
                UserId = (string)server.Attribute("UserId"),
                Password = (string)server.Attribute("Password"),
                Description = (string)server.Attribute("Description") ?? string.Empty,
                ServiceType = (string)server.Attribute("ServiceType"),
                ConnectTimeOut = (int)server.Attribute("ConnectTimeOut"),
                SendTimeOut = (int)server.Attribute("SendTimeOut"),
                ReceiveTimeOut = (int)server.Attribute("ReceiveTimeOut")
            };
        }
    }
}

// Replacement for the Q42.HueApi package, which the registry does not serve: the two ways of
// finding bridges, SSDP over UDP and the bridge-discovery web service over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Models.Bridge;

namespace Q42.HueApi
{
    /// <summary>
    /// Reads the discovery service at the setting HUE_DISCOVERY_URL.
    /// </summary>
    public class HttpBridgeLocator
    {
        public async Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout)
        {
            // Q42.HueApi always queries the public discovery service. Here the setting can point
            // elsewhere, and that service is only the fallback.
            string url = Environment.GetEnvironmentVariable("HUE_DISCOVERY_URL") ?? "https://discovery.meethue.com/";
            using (var http = new HttpClient { Timeout = timeout })
            {
                string answer = await http.GetStringAsync(url).ConfigureAwait(false);
                // Only the address is read, and the id is dropped. Q42.HueApi's LocatedBridge also
                // carries it as BridgeId.
                return JArray.Parse(answer).Select(bridge => new LocatedBridge { IpAddress = (string)bridge["internalipaddress"] }).ToList();
            }
        }
    }
}

namespace Q42.HueApi.NET
{
    /// <summary>
    /// Sends an M-SEARCH to the setting HUE_SSDP_ENDPOINT (host:port) and waits out the timeout;
    /// gives one bridge per LOCATION host, with :port where the port is not 80.
    /// </summary>
    public class SSDPBridgeLocator
    {
        const string SEARCH = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: ssdp:all\r\n\r\n";

        public Task<IEnumerable<LocatedBridge>> LocateBridgesAsync(TimeSpan timeout)
        {
            return Task.Run(() => Locate(timeout));
        }

        static IEnumerable<LocatedBridge> Locate(TimeSpan timeout)
        {
            string setting = Environment.GetEnvironmentVariable("HUE_SSDP_ENDPOINT") ?? "239.255.255.250:1900";
            int colon = setting.LastIndexOf(':');
            var endpoint = new IPEndPoint(IPAddress.Parse(setting.Remove(colon)), int.Parse(setting.Substring(colon + 1)));
            var hosts = new List<string>();
            using (var udp = new UdpClient(0))
            {
                byte[] search = Encoding.ASCII.GetBytes(SEARCH);
                udp.Send(search, search.Length, endpoint);
                DateTime end = DateTime.UtcNow + timeout;
                for (int left; (left = (int)(end - DateTime.UtcNow).TotalMilliseconds) > 0; )
                {
                    udp.Client.ReceiveTimeout = left;
                    IPEndPoint sender = null;
                    string answer;
                    try
                    {
                        answer = Encoding.ASCII.GetString(udp.Receive(ref sender));
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    Match location = Regex.Match(answer, @"^LOCATION:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    if (!location.Success || !Regex.IsMatch(answer, "^hue-bridgeid:", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        continue;
                    var uri = new Uri(location.Groups[1].Value);
                    string host = uri.Port == 80 ? uri.Host : uri.Host + ":" + uri.Port;
                    if (!hosts.Contains(host))
                        hosts.Add(host);
                }
            }
            return hosts.Select(host => new LocatedBridge { IpAddress = host }).ToList();
        }
    }
}

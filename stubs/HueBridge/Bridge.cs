// Stand-in for the Hue bridge device and the bridge-discovery web service, so that AuraHue can run
// on a machine with no bridge. It serves the bridge's REST API on http://127.0.0.1:PORT/api, answers
// SSDP M-SEARCH on UDP 127.0.0.1:PORT and serves GET /discovery; lights live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HueBridge
{
    public class Bridge
    {
        int m_port;
        HttpListener m_listener = new HttpListener();
        UdpClient m_ssdp;
        DateTime m_linkPressed = DateTime.MinValue;
        HashSet<string> m_users = new HashSet<string>();
        JObject m_lights = new JObject();

        /// <summary>
        /// Usage: HueBridge PORT [REACHABLE]; each line on standard input presses the link button.
        /// </summary>
        static void Main(string[] args)
        {
            var bridge = new Bridge(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 2);
            bridge.Start();
            Console.WriteLine("Hue bridge stand-in on http://127.0.0.1:{0}/api, SSDP on UDP 127.0.0.1:{0}, discovery at http://127.0.0.1:{0}/discovery", args[0]);
            Console.WriteLine("Press Enter to press the link button.");
            while (Console.ReadLine() != null)
                bridge.PressLinkButton();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// REACHABLE reachable lights, then one unreachable light.
        /// </summary>
        public Bridge(int port, int reachable)
        {
            m_port = port;
            for (int i = 1; i <= reachable + 1; i++)
            {
                m_lights[i.ToString()] = JObject.FromObject(new
                {
                    state = new { on = true, bri = 254, hue = 8000, sat = 100, xy = new[] { 0.45, 0.41 }, alert = "none", effect = "none", reachable = i <= reachable },
                    type = "Extended color light",
                    name = "Light " + i,
                    modelid = "LCT001"
                });
            }
        }

        /// <summary>
        /// Each light by its number, with its state.
        /// </summary>
        public JObject Lights
        {
            get { return m_lights; }
        }

        public void Start()
        {
            m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
            m_listener.Start();
            m_ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, m_port));
            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(ServeSsdp) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Pairing is allowed for 30 seconds after a press.
        /// </summary>
        public void PressLinkButton()
        {
            m_linkPressed = DateTime.UtcNow;
            Console.WriteLine("Link button pressed: pairing is open for 30 seconds.");
        }

        void ServeSsdp()
        {
            string answer = "HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.1:" + m_port + "/description.xml\r\n" +
                "SERVER: Linux/3.14.0 UPnP/1.0 IpBridge/1.41.0\r\nhue-bridgeid: 001788FFFE000001\r\nST: upnp:rootdevice\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(answer);
            while (true)
            {
                IPEndPoint sender = null;
                if (Encoding.ASCII.GetString(m_ssdp.Receive(ref sender)).StartsWith("M-SEARCH"))
                {
                    Console.WriteLine("SSDP M-SEARCH from " + sender);
                    m_ssdp.Send(bytes, bytes.Length, sender);
                }
            }
        }

        void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context = m_listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine(context.Request.HttpMethod + " " + path + " " + body);
                byte[] answer = Encoding.UTF8.GetBytes(Answer(context.Request.HttpMethod, path, body).ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        JToken Answer(string method, string path, string body)
        {
            if (method == "GET" && path == "/discovery")
                return JArray.FromObject(new[] { new { id = "001788fffe000001", internalipaddress = "127.0.0.1:" + m_port } });
            if (method == "POST" && path == "/api")
            {
                if (DateTime.UtcNow - m_linkPressed > TimeSpan.FromSeconds(30))
                    return Error(101, "", "link button not pressed");
                // The request body, and with it devicetype, is ignored. A real bridge requires
                // devicetype and answers an error without it.
                string username = Guid.NewGuid().ToString("N");
                m_users.Add(username);
                return new JArray(new JObject { ["success"] = new JObject { ["username"] = username } });
            }

            string[] parts = path.Split('/');
            if (parts.Length < 3 || parts[1] != "api")
                return Error(3, path, "resource, " + path + ", not available");
            string resource = path.Substring(parts[2].Length + 5);
            if (!m_users.Contains(parts[2]))
                return Error(1, resource, "unauthorized user");
            if (method == "GET" && resource == "/lights")
                return m_lights;
            if (method == "PUT" && resource == "/groups/0/action")
                return Apply(resource, body);
            return Error(3, resource, "resource, " + resource + ", not available");
        }

        /// <summary>
        /// Applies each attribute to every reachable light: one success or error per attribute.
        /// </summary>
        JToken Apply(string resource, string body)
        {
            JObject command;
            try
            {
                command = JObject.Parse(body);
            }
            catch (JsonReaderException)
            {
                return Error(2, resource, "body contains invalid json");
            }

            var results = new JArray();
            foreach (var attribute in command.Properties())
            {
                int max = attribute.Name == "hue" ? 65535 : 254;
                // Only bri, sat and hue are checked. Any other attribute, such as on or xy, is
                // stored as sent, whereas a real bridge answers error 7 for a value of the wrong
                // type.
                if ((attribute.Name == "bri" || attribute.Name == "sat" || attribute.Name == "hue") &&
                    (attribute.Value.Type != JTokenType.Integer || (long)attribute.Value < 0 || (long)attribute.Value > max))
                {
                    results.Add(Error(7, resource + "/" + attribute.Name, "invalid value, " + attribute.Value + ", for parameter, " + attribute.Name)[0]);
                    continue;
                }
                foreach (var light in m_lights.Properties().Select(p => p.Value["state"]).Where(s => (bool)s["reachable"]))
                {
                    // Attributes that a light's state lacks, such as transitiontime, still count
                    // as successes but change nothing, so values jump at once. A real bridge fades
                    // over transitiontime.
                    if (light[attribute.Name] != null)
                        light[attribute.Name] = attribute.Value;
                }
                results.Add(new JObject { ["success"] = new JObject { [resource + "/" + attribute.Name] = attribute.Value } });
            }
            foreach (var light in m_lights.Properties())
                Console.WriteLine("  light " + light.Name + ": " + light.Value["state"].ToString(Formatting.None));
            return results;
        }

        static JArray Error(int type, string address, string description)
        {
            return new JArray(new JObject { ["error"] = new JObject { ["type"] = type, ["address"] = address, ["description"] = description } });
        }
    }
}

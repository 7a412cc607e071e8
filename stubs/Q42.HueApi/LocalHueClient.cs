// Replacement for the Q42.HueApi package, which the registry does not serve: a client of the Hue
// bridge's REST API at http://{ip}/api, where ip may carry :port, with only the calls that
// AuraHueService makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Groups;

namespace Q42.HueApi.Interfaces
{
    public interface ILocalHueClient
    {
        void Initialize(string appKey);
        Task<string> RegisterAsync(string applicationName, string deviceName);
        Task<HueResults> SendCommandAsync(LightCommand command);
        Task<IEnumerable<Light>> GetLightsAsync();
    }
}

namespace Q42.HueApi
{
    public class LocalHueClient : ILocalHueClient
    {
        static readonly HttpClient m_http = new HttpClient();
        static readonly string[] m_alerts = { "none", "select", "lselect" };
        readonly string m_api;
        string m_appKey;

        public LocalHueClient(string ip)
        {
            m_api = "http://" + ip + "/api";
        }

        public LocalHueClient(string ip, string appKey) : this(ip)
        {
            Initialize(appKey);
        }

        public void Initialize(string appKey)
        {
            m_appKey = appKey;
        }

        /// <summary>
        /// Returns the new username; throws with the bridge's description when it answers an error,
        /// such as 101 while the link button is not pressed.
        /// </summary>
        public async Task<string> RegisterAsync(string applicationName, string deviceName)
        {
            var body = new JObject { ["devicetype"] = applicationName + "#" + deviceName };
            JToken answer = await SendAsync(HttpMethod.Post, m_api, body).ConfigureAwait(false);
            return (string)answer[0]["success"]["username"];
        }

        /// <summary>
        /// Sends the command to every light (group 0).
        /// </summary>
        public async Task<HueResults> SendCommandAsync(LightCommand command)
        {
            var body = new JObject();
            if (command.On.HasValue)
                body["on"] = command.On.Value;
            if (command.Brightness.HasValue)
                body["bri"] = command.Brightness.Value;
            if (command.Hue.HasValue)
                body["hue"] = command.Hue.Value;
            if (command.Saturation.HasValue)
                body["sat"] = command.Saturation.Value;
            if (command.ColorCoordinates != null)
                body["xy"] = JArray.FromObject(command.ColorCoordinates);
            if (command.Alert.HasValue)
                body["alert"] = m_alerts[(int)command.Alert.Value];
            if (command.Effect.HasValue)
                body["effect"] = command.Effect.Value == Effect.ColorLoop ? "colorloop" : "none";
            if (command.TransitionTime.HasValue)
                body["transitiontime"] = (int)(command.TransitionTime.Value.TotalMilliseconds / 100);

            string url = m_api + "/" + m_appKey + "/groups/0/action";
            JToken answer = await SendAsync(HttpMethod.Put, url, body, true).ConfigureAwait(false);
            return answer.ToObject<HueResults>();
        }

        public async Task<IEnumerable<Light>> GetLightsAsync()
        {
            JToken answer = await SendAsync(HttpMethod.Get, m_api + "/" + m_appKey + "/lights", null).ConfigureAwait(false);
            // The light numbers that key the answer are dropped, so no Light knows its id.
            // Q42.HueApi's Light carries it in Id.
            return ((JObject)answer).Properties().Select(light => light.Value.ToObject<Light>()).ToList();
        }

        /// <summary>
        /// Reads the bridge's JSON answer; unless errorsAllowed, an error in it is thrown.
        /// </summary>
        static async Task<JToken> SendAsync(HttpMethod method, string url, JObject body, bool errorsAllowed = false)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using (var response = await m_http.SendAsync(request).ConfigureAwait(false))
            {
                JToken answer = JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                var error = answer is JArray ? answer.First?["error"] : null;
                if (error != null && !errorsAllowed)
                    throw new InvalidOperationException((string)error["description"]);
                return answer;
            }
        }
    }
}

// Replacement for the Q42.HueApi package, which the registry does not serve: the light command,
// light and result types that AuraHueService uses, with only the members it calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Q42.HueApi
{
    public enum Alert
    {
        None,
        Once,
        Multiple
    }

    public enum Effect
    {
        None,
        ColorLoop
    }

    /// <summary>
    /// A state change for lights; members left null are not sent.
    /// </summary>
    public class LightCommand
    {
        public bool? On { get; set; }
        public byte? Brightness { get; set; }
        public int? Hue { get; set; }
        public int? Saturation { get; set; }
        /// <summary>
        /// CIE xy colour, filled by SetColor.
        /// </summary>
        public double[] ColorCoordinates { get; set; }
        public Alert? Alert { get; set; }
        public Effect? Effect { get; set; }
        public TimeSpan? TransitionTime { get; set; }
    }

    public class Light
    {
        [JsonProperty("state")]
        public State State { get; set; }
    }

    public class State
    {
        [JsonProperty("reachable")]
        public bool IsReachable { get; set; }
    }
}

namespace Q42.HueApi.Models.Bridge
{
    public class LocatedBridge
    {
        public string IpAddress { get; set; }
    }
}

namespace Q42.HueApi.Models.Groups
{
    /// <summary>
    /// The bridge's answer to a command: one result per attribute, each a success or an error.
    /// </summary>
    public class HueResults : List<HueResult>
    {
    }

    public class HueResult
    {
        /// <summary>
        /// Null on success; else the bridge's error (type, address, description).
        /// </summary>
        [JsonProperty("error")]
        public JObject Error { get; set; }
    }
}

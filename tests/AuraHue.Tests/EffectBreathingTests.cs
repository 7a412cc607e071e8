using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AuraHueService;
using Q42.HueApi;
using Q42.HueApi.Interfaces;
using Q42.HueApi.Models.Groups;
using Xunit;

namespace AuraHueTests
{
    public class EffectBreathingTests
    {
        /// <summary>
        /// Records the commands that an effect sends.
        /// </summary>
        class RecordingClient : ILocalHueClient
        {
            public List<LightCommand> m_sent = new List<LightCommand>();

            public void Initialize(string appKey)
            {
            }

            public Task<string> RegisterAsync(string applicationName, string deviceName)
            {
                throw new NotSupportedException();
            }

            public Task<HueResults> SendCommandAsync(LightCommand command)
            {
                m_sent.Add(command);
                return Task.FromResult(new HueResults());
            }

            public Task<IEnumerable<Light>> GetLightsAsync()
            {
                throw new NotSupportedException();
            }
        }

        static void Tick(EffectBreathing effect, int times)
        {
            for (int i = 0; i < times; i++)
                effect.timerhook_100ms();
        }

        static void AssertFade(LightCommand command, byte brightness)
        {
            Assert.Equal(brightness, command.Brightness);
            Assert.Equal(TimeSpan.FromMilliseconds(1900), command.TransitionTime);
        }

        [Fact]
        public void Breathing_SendsOneFadePerHalfCycle_AndSetFrameMovesThePhase()
        {
            var client = new RecordingClient();
            var breathing = new EffectBreathing(client);

            // Steps 2-27: awake, asleep from step 19; step 28 fades up, timed to end at step 47.
            Tick(breathing, 26);
            Assert.Empty(client.m_sent);
            Tick(breathing, 1);
            AssertFade(Assert.Single(client.m_sent), 254);

            // Steps 29-56 send nothing; the wrap to step 0 fades down, timed to end at step 19.
            Tick(breathing, 28);
            Assert.Single(client.m_sent);
            Tick(breathing, 1);
            AssertFade(client.m_sent[1], 0);

            // Frame 63 is step 18: the next fade up comes 10 ticks later, not 28.
            breathing.SetFrame(63);
            Tick(breathing, 9);
            Assert.Equal(2, client.m_sent.Count);
            Tick(breathing, 1);
            AssertFade(client.m_sent[2], 254);
        }
    }
}

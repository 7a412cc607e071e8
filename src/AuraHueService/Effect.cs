/*
 * Base for timer-driven light effects: holds the bridge client and requires a 100 ms tick hook and
 * a frame-sync method.
 */
using Q42.HueApi.Interfaces;

namespace AuraHueService
{
    abstract class Effect
    {
        protected ILocalHueClient m_client;

        public abstract void timerhook_100ms();
        public abstract void SetFrame(int frame);

        public Effect(ILocalHueClient client)
        {
            m_client = client;
        }
    }
}

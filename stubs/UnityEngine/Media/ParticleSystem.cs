// Stand-in for UnityEngine.ParticleSystem: plays from the start and emits nothing; a looping system runs until stopped, a one-shot one has nothing left to play.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        bool m_loop = true, m_stopped;

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
        }

        public MainModule main => new MainModule(this);
        public bool isStopped => m_stopped || !m_loop;
        public bool IsAlive() => !isStopped;

        public void Stop(bool withChildren = true)
        {
            m_stopped = true;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.m_stopped = true;
        }
    }
}

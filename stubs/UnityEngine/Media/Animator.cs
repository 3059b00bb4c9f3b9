// Stand-in for UnityEngine.Animator and its state types: keeps parameters and the current state; runs no state machine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        internal object m_value;
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateMachineEnter(Animator animator, int stateMachinePathHash) { }
    }

    public class Animator : Behaviour
    {
        // A parameter exists once something sets it (a view declares its controller's parameters that way).
        List<AnimatorControllerParameter> m_params = new List<AnimatorControllerParameter>();
        AnimatorStateInfo m_state;

        public AnimatorControllerParameter[] parameters => m_params.ToArray();

        void Set(string name, AnimatorControllerParameterType type, object value)
        {
            var p = m_params.Find(q => q.name == name);
            // Unlike Unity, where a name the controller lacks is only warned about, an unknown
            // name is added here with the setter's type.
            if (p == null) m_params.Add(p = new AnimatorControllerParameter { name = name, type = type });
            p.m_value = value;
        }
        T Get<T>(string name) => m_params.Find(q => q.name == name)?.m_value is T t ? t : default;

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(string name) => Get<bool>(name);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => Get<int>(name);
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, false);

        /// <summary>
        /// The layer is ignored and normalizedTime and length stay 0, while Unity advances the
        /// state's time and reports its clip length.
        /// </summary>
        public void Play(string stateName, int layer = -1) => m_state = new AnimatorStateInfo { shortNameHash = StringToHash(stateName) };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_state;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        // CRC-32 of the name, as Unity hashes state and parameter names.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }
    }
}

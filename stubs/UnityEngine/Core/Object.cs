// Stand-in for UnityEngine.Object and HideFlags: identity, name, Unity's null rule (a destroyed Object == null), Instantiate and Destroy.
namespace UnityEngine
{
    [System.Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = ++s_NextId;
        internal bool m_Destroyed;
        internal string m_Name = "";
        internal HideFlags m_HideFlags;

        // A component shares its GameObject's name and flags.
        public string name
        {
            get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c) c.gameObject.m_Name = value; else m_Name = value; }
        }
        public HideFlags hideFlags
        {
            get => this is Component c ? c.gameObject.m_HideFlags : m_HideFlags;
            set { if (this is Component c) c.gameObject.m_HideFlags = value; else m_HideFlags = value; }
        }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // Destroyed, or a component made with new instead of AddComponent (never attached), as in Unity.
        internal static bool IsNull(Object o) => o is null || o.m_Destroyed || o is Component c && c.m_GameObject is null;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static Object Instantiate(Object original) => Cloner.Instantiate(original);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original);
        // Destroyed at the end of the frame (or t seconds of game time later).
        public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);

        internal Object CloneAsset()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceID = ++s_NextId;
            o.m_Name = m_Name + "(Clone)";
            return o;
        }
    }
}

// Stand-in for Puppet2D's Puppet2D_HiddenBone, Puppet2D_SplineControl and Puppet2D_ParentControl (the 2D rig plug-in): plain components the game only looks for with GetComponent.
using UnityEngine;

public class Puppet2D_HiddenBone : MonoBehaviour { }

public class Puppet2D_SplineControl : MonoBehaviour { }

public class Puppet2D_ParentControl : MonoBehaviour { }

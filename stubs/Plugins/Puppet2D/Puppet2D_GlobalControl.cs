// Stand-in for Puppet2D's Puppet2D_GlobalControl (the 2D rig plug-in): the rig's root holding its flip flag; the flip counts as enacted at the end of the frame, and no IK controls are drawn.
using UnityEngine;

public class Puppet2D_GlobalControl : MonoBehaviour
{
	public bool flip;
	public bool flipEnacted;

	void LateUpdate() { flipEnacted = flip; }

	// The rig's control handles are not drawn here, so there is nothing to show or hide.
	public void SetControlsVisibility(bool visible) { }
}

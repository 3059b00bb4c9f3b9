using System;
using UnityEngine;

public struct WaaRequest
{
    public WaaRequestFlags flags;	// What type of operation is being requested
    public string waaid;			// id of WaaPool
    public Vector3 pos;				// position of object to spawn
    public int uid;					// assigned by WaaManager

	public static WaaRequest None;

	static WaaRequest()
	{
		None.flags = WaaRequestFlags.None;
		None.waaid = null;
		None.pos = Vector3.zero;
		None.uid = 0;
	}

	/// <summary>
	/// A request counts as empty when it has no pool id; flags, pos and uid are ignored.
	/// </summary>
	public bool isNone
	{
		get
		{
			return String.IsNullOrEmpty(waaid);
		}
	}

	/// <summary>
	/// Returns true if the specified flags are true.
	/// </summary>
    public bool F(WaaRequestFlags wrflags)
    {
        // Every requested bit must be set, not just one of them.
        return (flags & wrflags) == wrflags;
    }
}

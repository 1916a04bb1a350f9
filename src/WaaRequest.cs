/*
 * Value record of a request with flags, id, position and uid. None has a null waaid, so isNone is
 * true for it, and F is true only when every bit in wrflags is set.
 */
using UnityEngine;

public struct WaaRequest
{
	public WaaRequestFlags flags;

	public string waaid;

	public Vector3 pos;

	public int uid;

	public bool isNone
	{
		get
		{
			return string.IsNullOrEmpty(this.waaid);
		}
	}

	public bool F(WaaRequestFlags wrflags)
	{
		return (this.flags & wrflags) == wrflags;
	}

	public static WaaRequest None;

	static WaaRequest()
	{
		WaaRequest.None.flags = WaaRequestFlags.None;
		WaaRequest.None.waaid = null;
		WaaRequest.None.pos = Vector3.zero;
		WaaRequest.None.uid = 0;
	}
}

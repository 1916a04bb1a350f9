// Stand-in for the Puppet2D rigging plugin: its components carry no behaviour here; the game only
// looks them up, flips the global control and hides its controls, which draws nothing.
using UnityEngine;

public class Puppet2D_GlobalControl : MonoBehaviour
{
	public bool flip;

	public void SetControlsVisibility( bool visible ) {
	}
}

public class Puppet2D_HiddenBone : MonoBehaviour
{
}

public class Puppet2D_ParentControl : MonoBehaviour
{
}

public class Puppet2D_SplineControl : MonoBehaviour
{
}

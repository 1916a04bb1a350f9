/*
 * Destroys its own GameObject once the referenced particle system is missing or stopped, or after
 * 30 seconds of World clock time since Start, whichever comes first.
 */
using UnityEngine;

public class DestroyParticleSystemWhenEnded: MonoBehaviour {

    const float MAX_LINGER_TIME = 30.0f;

    public ParticleSystem particleSystemToDestroy;

    double m_tRemove = 0;

	void Start () {
        m_tRemove = ClockState.T(ClockState.Clock.World) + MAX_LINGER_TIME;
	}
	
	void Update () {
        if(particleSystemToDestroy == null || particleSystemToDestroy.isStopped || ClockState.T(ClockState.Clock.World) >= m_tRemove) {
            Destroy(gameObject);
        }
	}
}

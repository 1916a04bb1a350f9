using UnityEngine;

public class FoleyLoop : StateMachineBehaviour
{
	public bool			switchOnInterior;	// uses extra Animator parm
	public string[]		sounds;
	public string[]		interiorSounds;
	public Vector2		pitchRange;
	public float		interval;
	public float		initialDelay;
	public bool			forceStopOnExit;

	private double		m_tNext;		// time in game of the next sound
	private int			m_iStrPrev;		// index of the most recently-invoked sound

	private SoundPlayer.SoundHandle	m_sndhForceStop;
	private SoundSource m_sndsrc;
	private bool		 m_fPositional;

	///////////////////////////////////////////////////////////////////////////////////////////////
	//
	// protected
	//
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		m_fPositional = !CombatState.isActive && animator.GetComponentInParent<BodyBuilderPlayer>() == null;

		double tStart = ClockState.T(ClockState.Clock.World) + initialDelay;

		if (forceStopOnExit || tStart >= m_tNext)
		{	
			m_tNext = tStart;
		}
	}


	// schedule the next sound to occur in the loop
	//
	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (sounds == null || sounds.Length == 0) 
		{
			return;
		}
		
		double tCur = ClockState.T(ClockState.Clock.World);
		
		if (tCur >= m_tNext)
		{
			m_tNext += interval;
		

			// select sound from array, pure random for now
			//
			string[] strSounds = sounds;
			
			if (switchOnInterior)
			{
				// if extra parm is true, use the interior sounds
				if (animator.GetBool("interior"))
				{
					strSounds = interiorSounds;
				}
			}

			int cStr = strSounds.Length;
			m_iStrPrev = (m_iStrPrev + Random.Range(0, cStr)) % cStr;	
			

			// play the sound
			if (m_fPositional)
			{
				// find existing SoundSource or add a new one
				m_sndsrc = animator.GetComponentInParent<SoundSource>();
				if (m_sndsrc == null)
				{
					m_sndsrc = (SoundSource) animator.gameObject.AddComponent<SoundSource>();
				}

				m_sndsrc.PlaySoundPositional(strSounds[m_iStrPrev], pitchRange);
			}
			else if (forceStopOnExit)
			{
				// release the old forceStop Sndh
				if (m_sndhForceStop != null)
				{
					m_sndhForceStop.Release(false);
				}

				// create a new one
				m_sndhForceStop = SoundPlayer.instance.SndhCreate(strSounds[m_iStrPrev]);
#if !ELBETO_BYPASS_SOUNDPLAYER
				m_sndhForceStop.PlayShifted((1.0f + Random.Range(pitchRange.x, pitchRange.y)));
#endif
			}
			else
			{
#if !ELBETO_BYPASS_SOUNDPLAYER
				SoundPlayer.instance.PlaySoundShifted(strSounds[m_iStrPrev], (1.0f + Random.Range(pitchRange.x, pitchRange.y)));
#endif
			}
		}


	}


	// Behaviour has left the state...stop sounds
	//
	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		EndSounds();
	}


	// -------------------------------------------------------------------------------------------
	// private
	// -------------------------------------------------------------------------------------------


	// stop the sounds
	//
	private void EndSounds()
	{
		if (m_sndhForceStop != null)
		{
			m_sndhForceStop.Stop();
			m_sndhForceStop.Release(true);
			m_sndhForceStop = null;
		}

		if (forceStopOnExit && m_sndsrc != null)
		{
			m_sndsrc.StopSounds();
		}
	}

	// this object has been disabled; stop the looping sounds
	//
	void OnDisable()
	{
		EndSounds();
	}


}

using UnityEngine;

public class Foley : StateMachineBehaviour
{
	[System.Serializable]
	public struct Sound
	{
		public string 	clip;		// name of the sound
		public int		variants;	// number of variants; 0 = no variation
		public float	time;		// seconds
		public float	volumeShift;
		public float	pitchShift;
	}

	public bool		switchOnInterior;	// uses extra Animator parm
	public Sound[]	sounds;
	public Sound[]	interiorSounds;
	public bool		forceStopOnExit;

	private bool 	m_fInterior;
	private Sound[]	m_aSound;
	private int		m_iSoundNext;
	private SoundSource m_sndsrc;
	private SoundPlayer.SoundHandle[] m_aSndh;
	private bool	m_fPositional;
	private float	m_uLast;
	private int		m_refcount;		// tracks how many things called PushRef()

	// -------------------------------------------------------------------------------------------
	// protected
	// -------------------------------------------------------------------------------------------

	// Behaviour has entered a new state..update the array of sounds and reset the index to zero.
	//
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		PushRef();
		EndSounds(false);
		
		m_fPositional = !CombatState.isActive && animator.GetComponentInParent<BodyBuilderPlayer>() == null;

		Sound[] aryShuffle;

		if (switchOnInterior && animator.GetBoolSafe("interior", false) == true)
		{
			aryShuffle = interiorSounds;
		}
		else
		{
			aryShuffle = sounds;
		}


		if (aryShuffle != null)
		{
			m_aSound = new Sound[aryShuffle.Length];
			System.Array.Copy(aryShuffle, m_aSound, aryShuffle.Length);

			// sort from earliest to latest	
			System.Array.Sort(m_aSound, delegate(Sound snd0, Sound snd1)
			{
				return snd0.time.CompareTo(snd1.time);
			});

			// make sure we have an SoundHandle array of the right size
			if (!m_fPositional && forceStopOnExit)
			{
				// force a stop
				if (m_aSndh != null && m_aSndh.Length != m_aSound.Length)
				{
					EndSounds(true);
				}

				// create
				if (m_aSndh == null)
				{
					m_aSndh = new SoundPlayer.SoundHandle[m_aSound.Length];
				}

			}

		}

		m_iSoundNext = 0;
		m_uLast = 0;
	}


	// As time passes, check if we're due to play the next sound in the array.
	//
	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (m_aSound == null) 
			return;

		float u = stateInfo.normalizedTime - Mathf.Floor(stateInfo.normalizedTime);
		if (u < m_uLast) 
			m_iSoundNext = 0;
		m_uLast = u;


		float tNorm = u * stateInfo.length;

		while (m_iSoundNext < m_aSound.Length && tNorm >= m_aSound[m_iSoundNext].time)
		{
			string  strSound = m_aSound[m_iSoundNext].clip;
			int		cVariant = m_aSound[m_iSoundNext].variants;
			
			if (cVariant > 1)
			{
				int iVariant = UnityEngine.Random.Range(0, cVariant) + 1;
				strSound +=  string.Format("{0:00}", iVariant);
			}
		
			float	volume = 1.0f + m_aSound[m_iSoundNext].volumeShift;
			float	pitch = 1.0f + m_aSound[m_iSoundNext].pitchShift;

			if (m_fPositional)
			{
				// find existing SoundSource or add a new one
				m_sndsrc = animator.GetComponentInParent<SoundSource>();
				if (m_sndsrc == null)
				{
					m_sndsrc = (SoundSource) animator.gameObject.AddComponent<SoundSource>();
				}

				// play the sound on that sound source
#if !ELBETO_BYPASS_SOUNDPLAYER
				m_sndsrc.PlaySoundPositional(strSound, volume, pitch, true);
#endif
			}
			else if (forceStopOnExit)
			{
				// lazily create the SoundHandle
				if (m_aSndh[m_iSoundNext] == null)
				{
					m_aSndh[m_iSoundNext] = SoundPlayer.instance.SndhCreate(strSound);
				}
				else
				{
					m_aSndh[m_iSoundNext].Stop();
				}	
			
				// stop the retriggered sound and start it again
				m_aSndh[m_iSoundNext].volume	= volume;
#if !ELBETO_BYPASS_SOUNDPLAYER
				m_aSndh[m_iSoundNext].PlayShifted(pitch);
#endif
			}
			else
			{
#if !ELBETO_BYPASS_SOUNDPLAYER
				SoundPlayer.instance.PlaySound(strSound, volume, pitch, true);
#endif
			}

			m_iSoundNext++;
		}
	
	}


	// Behaviour has left the state...stop sounds, and clear array if stretched out
	//
	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		PopRef();
		if (m_refcount == 0)
			EndSounds(true);
	}


	// -------------------------------------------------------------------------------------------
	// private
	// -------------------------------------------------------------------------------------------

	private void PushRef()
	{
		m_refcount++;
	}

	private void PopRef()
	{
		m_refcount--;
		if (m_refcount < 0)
			m_refcount = 0;
	}


	// stop the sounds; optionally release the handles as well
	//
	private void EndSounds(bool fFree)
	{
		if (!forceStopOnExit)
			return;

		if (m_aSndh != null)
		{
			for (int i = 0; i < m_aSndh.Length; i++)
			{
				if (m_aSndh[i] == null)
					continue;

				m_aSndh[i].Stop();
				if (fFree)
				{
					m_aSndh[i].Release(true);
				}
			}

			if (fFree)
			{
				m_aSndh = null;
			}
		}

		if (m_sndsrc != null)
		{
			m_sndsrc.StopSounds();
		}
	}


	// this object has been disabled; stop the sounds
	//
	void OnDisable()
	{
		EndSounds(true);
		m_refcount = 0;
	}
}

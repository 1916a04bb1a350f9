/*
 * Keeps a static registry of enabled effect components and chains them over a camera image, each
 * effect reading the previous one's output. Enabling registers an effect, disabling removes it,
 * and subclasses override Run; the base Run is a plain copy.
 */
using UnityEngine;
using System.Collections.Generic;

public class PostProcessEffect : MonoBehaviour
{
	public int priority;

	private int m_nId;

	public static bool DEBUG_LOGGING = false;

	private static List<PostProcessEffect> s_aryPpe = new List<PostProcessEffect>();

	private static int s_nIdLast = 0;

	public static bool hasEffects
	{
		get { return (s_aryPpe.Count > 0); }
	}

	public static void PostProcess(RenderTexture rtexSrc, RenderTexture rtexDst)
	{
		if (s_aryPpe.Count == 0)
		{
			Graphics.Blit(rtexSrc, rtexDst);
			return;
		}

		if (s_aryPpe.Count == 1)
		{
			s_aryPpe[0].Run(rtexSrc, rtexDst);
			return;
		}

		// With two or more effects, passes alternate between two buffers. When a destination is
		// given, the parity of the count picks the first target so the last pass lands in rtexDst:
		// for 3 effects, passes write rtexDst, the temporary, then rtexDst.
		RenderTexture rtex0 = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, rtexSrc.format);

		RenderTexture rtex1;
		if (rtexDst == null)
		{
			rtex1 = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, rtexSrc.format);
		}
		else
		{
			if ((s_aryPpe.Count % 2) == 0)
			{
				rtex1 = rtexDst;
			}
			else
			{
				rtex1 = rtex0;
				rtex0 = rtexDst;
			}
		}

		// NOTE: If priorities change during run-time, this should be called on Update() instead
		s_aryPpe.Sort((PostProcessEffect ppe0, PostProcessEffect ppe1) => { return ppe0.sortKey.CompareTo(ppe1.sortKey); });

		s_aryPpe[0].Run(rtexSrc, rtex0);
		for (int i = 1; i < s_aryPpe.Count; ++i)
		{
			s_aryPpe[i].Run(rtex0, rtex1);
			var rt = rtex0;
			rtex0 = rtex1;
			rtex1 = rt;
		}

		// A null destination is the screen in Unity; the result sits in rtex0 after the final
		// swap, so it is copied out and both temporaries are released.
		if (rtexDst == null)
		{
			Graphics.Blit(rtex0, rtexDst);
			RenderTexture.ReleaseTemporary(rtex1);
		}

		RenderTexture.ReleaseTemporary((rtexDst == null) ? rtex0 : rtex1);
	}

	public int sortKey
	{
		// Priority dominates and the id (1 to 100) orders equal priorities: priority 2 with id 7
		// gives 207, below any priority-3 key (at least 301).
		get { return (priority * 100) + m_nId; }
	}

	void Awake()
	{
		// The counter resets once it reaches 100, so ids repeat after every hundred Awake calls.
		m_nId = s_nIdLast = (s_nIdLast + 1);
		if (s_nIdLast >= 100)
		{
			s_nIdLast = 0;
		}
	}

	public virtual void OnEnable()
	{
		isRunning = true;
	}

	public virtual void OnDisable()
	{
		isRunning = false;
	}

	protected bool isRunning
	{
		get { return s_aryPpe.Contains(this); }
		set
		{
			if (value)
			{
				if (!s_aryPpe.Contains(this))
				{
					s_aryPpe.Add(this);
				}
			}
			else if (s_aryPpe.Contains(this))
			{
				s_aryPpe.Remove(this);
			}
		}
	}

	public virtual void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
	{
		Graphics.Blit(rtexSrc, rtexDst);
	}
}

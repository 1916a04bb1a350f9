/*
 * Scales a fill transform's width by an actor's hp over maxhp every frame. Actors without
 * "animate" or without a positive maxhp hide the whole bar.
 */
using UnityEngine;

public class HPBar : MonoBehaviour
{
	public Transform fillTransform;

	MActor m_actor;
	Vector3 m_vecScaleFull;

	public MActor actor
	{
		get { return m_actor; }
		set
		{
			m_actor = value;
			if (m_actor != null && m_actor.GetBool("animate", false) && m_actor.GetInt("maxhp") > 0)
			{
				gameObject.SetActive(true);
			}
			else
			{
				gameObject.SetActive(false);
			}
		}
	}

	void Awake()
	{
		m_vecScaleFull = fillTransform.localScale;
	}

	void Update()
	{
		if (actor != null)
		{
			// Taking the max with 1 avoids dividing by zero. For example, hp 30 of 120 gives 0.25
			// of the full x scale. Negative hp clamps to 0, while hp above max is not clamped.
			int nMaxHP = Mathf.Max(1, actor.GetInt("maxhp"));
			float uHP = (float)actor.GetInt("hp") / (float)nMaxHP;
			Vector3 vecScale = m_vecScaleFull;
			vecScale.x *= Mathf.Max(0f, uHP);
			fillTransform.localScale = vecScale;
		}
	}
}

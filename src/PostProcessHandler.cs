/*
 * Turns a static list of effect keys into child effect objects under each handler before its
 * camera renders. Keys no longer listed are destroyed, and new keys are loaded from Resources and
 * instantiated. The shim is enabled only while an effect is registered.
 */
using UnityEngine;
using System.Collections.Generic;

public class PostProcessHandler : MonoBehaviour
{
	private static List<string> s_aryStrEffect = new List<string>();

	private PostProcessShim m_pps;
	private Dictionary<string, PostProcessEffect> m_mpKeyPpe = new Dictionary<string, PostProcessEffect>();

	public static void ClearEffects()
	{
		s_aryStrEffect.Clear();
	}

	public static void AddEffect(string strKey)
	{
		s_aryStrEffect.Add(strKey);
	}

	void Awake()
	{
		m_pps = GetComponent<PostProcessShim>();
		if (m_pps == null)
		{
			m_pps = gameObject.AddComponent<PostProcessShim>();
		}
	}

	void OnPreRender()
	{
		var arySZef = new List<string>();
		foreach (var szef in m_mpKeyPpe.Keys)
		{
			if (!s_aryStrEffect.Contains(szef))
			{
				arySZef.Add(szef);
			}
		}

		foreach (var szef in arySZef)
		{
			var ppe = m_mpKeyPpe[szef];
			m_mpKeyPpe.Remove(szef);
			Destroy(ppe.gameObject);
		}

		foreach (var szef in s_aryStrEffect)
		{
			if (m_mpKeyPpe.ContainsKey(szef))
			{
				continue;
			}

			// A key whose prefab is missing is not cached, so the load is tried again on every
			// render.
			PostProcessEffect prefab = Resources.Load<PostProcessEffect>("prefabs/" + szef);
			if (prefab == null)
			{
				continue;
			}
			var ppe = Instantiate<PostProcessEffect>(prefab);
			ppe.transform.SetParent(transform, false);
			m_mpKeyPpe[szef] = ppe;
		}

		m_pps.enabled = PostProcessEffect.hasEffects;
	}
}

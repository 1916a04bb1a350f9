/*
 * Keeps a static list of enabled lights and, for those with castShadows set, projects every shadow
 * caster from the light's position in each LateUpdate. LightCount and Light report no lights here
 * and are virtual for derived types.
 */
using UnityEngine;
using System.Collections.Generic;

public class LightSource : MonoBehaviour
{
	public struct LightInfo
	{
		public Texture		texture;
		public Vector2		pivot;
		public float		angle;
		public float		alpha;
		public float		width;

		public static LightInfo None = new LightInfo
		{
			texture = null,
			pivot = Vector2.zero,
			angle = 0,
			alpha = 0,
			width = 0
		};
	};

	/// <summary>
	/// Entries are added in OnEnable and removed in OnDisable and OnDestroy, so only enabled lights
	/// stay listed.
	/// </summary>
	public static List< LightSource > lights = new List<LightSource>();
	public bool				castShadows;
	public float			radius		= 150;
	public float			dither		= 1;
	public float			overlay;

	Mesh					m_mesh;
	
	public virtual int LightCount()
	{
		return 0;
	}

	public virtual LightInfo Light( int iLight )
	{
		return LightInfo.None;
	}

	private void OnEnable()
	{
		lights.Add( this );
	}
	private void OnDisable()
	{
		lights.Remove( this );
	}

	void OnDestroy()
	{
		lights.Remove(this);
	}

	void LateUpdate()
	{
		if (!castShadows)
		{
			return;
		}

		Vector3	posLight = transform.position;

		// 1) for all objects with no "shadow group", draw individually into shadow.
		for (int i = ShadowCaster.casters.Count - 1; i >= 0; --i)
		{
			ShadowCaster	caster = ShadowCaster.casters[i];

			// Casters with a group id other than -1 are left to the second pass over shadow
			// groups.
			if (caster.groupid != -1 )
			{
				continue;
			}

			caster.Project( posLight );
		}

		// 2) projected shadow mesh of all groups
		for( int i=0; i<ShadowGroup.groups.Count; ++i )
		{
			ShadowGroup		group = ShadowGroup.groups[i];
			group.Project( posLight );
		}
	}
}

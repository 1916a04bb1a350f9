/*
 * A projectile that flies from a start point to a target along a raised arc, spawns hit effects,
 * and destroys itself once those effects stop running. `Create` builds the GameObject, and `Init`
 * copies speed, arc, tumble and sprite from an `MProjectile` and queues fly and hit addons parsed
 * from its prefab and emitter strings. `Fire` stores the endpoints and enters `Fired`, which
 * resolves any transforms to positions and spawns the fly addons. `Update` then steps through
 * `Fired`, `Landed`, `WaitForParticles` and `Destroyed`. Queued addon descriptions become tracked
 * records when spawned, and those records are stopped at landing and destroyed at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
	public delegate void OnLand();

	public float speed;
	public float arcHeight;
	public bool stopAtTarget;
	public Transform tumbleTransform;
	public float tumbleRate = 1f;
	public GameObject hitPrefab;
	public GameObject flyPrefab;
	public Vector2 flyPrefabOffset;
	public float hitPrefabOffset = 5f;
	/// <summary>
	/// Invoked once on entering `Landed`, before fly effects are stopped and hit effects are
	/// spawned.
	/// </summary>
	public OnLand onLand;

	enum State { ReadyToFire, Fired, Landed, Destroyed, WaitForParticles }
	State m_state;
	double m_tState;

	/// <summary>
	/// A queued recipe for one fly or hit addon: either a particle emitter name or a prefab, plus
	/// an offset.
	/// </summary>
	struct AddonDesc
	{
		public Addon addon;
		public string strEmitter;
		public GameObject gobj;
		public Vector3 offset;
	}

	/// <summary>
	/// A spawned addon together with the offsets and rotation needed to re-place it while the
	/// projectile tumbles.
	/// </summary>
	struct AddonRecord
	{
		public GameObject gobj;
		public Vector3 dPosWorld;
		public Vector3 dPosLocal;
		public Vector3 euler;
		public ParticleSystem psys;
		public SpriteParticle spart;
		public BeamEmitter2 beam;
		public bool isLocal;
	}

	List<AddonDesc> m_aryDesc;

	Vector3 m_posFrom;
	Vector3 m_posTo;

	float m_dYArc;

	Transform m_xfmFrom;
	Transform m_xfmTo;
	Renderer[] m_aRendSelf;

	List<AddonRecord> m_aryRec;

	/// <summary>
	/// The first beam spawned. While it is set, landing waits until that beam reports `hitEnd`.
	/// </summary>
	BeamEmitter2 m_beamFirst;

	enum Addon { Fly, Hit }

	public static Projectile Create(MProjectile mproj, string strSprite = null)
	{
		if (mproj == null)
		{
			return null;
		}
		Projectile proj = Create(mproj.id);
		Init(proj, mproj, strSprite);
		return proj;
	}

	static void Init(Projectile proj, MProjectile mproj, string strSprite)
	{
		if (mproj != null)
		{
			proj.speed = mproj.speed;
			proj.arcHeight = mproj.arcHeight;
			proj.stopAtTarget = true;
			proj.tumbleTransform = proj.transform;
			// The rate is stored in turns and multiplied by 360 again in `UpdateTumbler`, so the
			// model value acts as degrees per second.
			proj.tumbleRate = mproj.tumbleRate / 360f;
			// Fly & hit prefabs
			for (int iPrefab = 0; iPrefab < 2; iPrefab++)
			{
				string strPrefab = (iPrefab == 0) ? mproj.flyPrefab : mproj.hitPrefab;
				Addon addon = (iPrefab == 0) ? Addon.Fly : Addon.Hit;
				if (!string.IsNullOrEmpty(strPrefab))
				{
					// The format is a name followed by optional integer x, y and z. For example,
					// "spark,4,-2" loads prefabs/spark with offset (4, -2, 0). A non-integer field
					// makes `int.Parse` throw, and a prefab that fails to load is skipped.
					string[] aryStrPrefab = strPrefab.Split(',');
					GameObject gobj = Resources.Load<GameObject>("prefabs/" + aryStrPrefab[0]);
					if (gobj != null)
					{
						int dPosX = (aryStrPrefab.Length <= 1) ? 0 : int.Parse(aryStrPrefab[1]);
						int dPosY = (aryStrPrefab.Length <= 2) ? 0 : int.Parse(aryStrPrefab[2]);
						int dPosZ = (aryStrPrefab.Length <= 3) ? 0 : int.Parse(aryStrPrefab[3]);
						proj.AddAddon(addon, null, gobj, dPosX, dPosY, dPosZ);
					}
				}
				string strEmitterRoot = (iPrefab == 0) ? "flyemitter" : "hitemitter";
				// Reads the unsuffixed key and then keys suffixed 1 to 10, eleven keys in all.
				// Emitters without a z value default to `hitPrefabOffset`, whereas prefabs default
				// to 0.
				for (int iEmitter = 0; iEmitter <= 10; iEmitter++)
				{
					string strEmitter = strEmitterRoot;
					if (iEmitter > 0)
					{
						strEmitter += iEmitter;
					}
					string strEmitterVal = mproj.GetString(strEmitter, null);
					if (!string.IsNullOrEmpty(strEmitterVal))
					{
						string[] aryStrEmitter = strEmitterVal.Split(',');
						float dPosX = (aryStrEmitter.Length <= 1) ? 0 : int.Parse(aryStrEmitter[1]);
						float dPosY = (aryStrEmitter.Length <= 2) ? 0 : int.Parse(aryStrEmitter[2]);
						float dPosZ = (aryStrEmitter.Length <= 3) ? proj.hitPrefabOffset : int.Parse(aryStrEmitter[3]);
						proj.AddAddon(addon, aryStrEmitter[0], null, dPosX, dPosY, dPosZ);
					}
				}
			}
		}
		SpriteRenderer rend = proj.GetComponent<SpriteRenderer>();
		// An explicit sprite name wins over the model's sprite; without a model, alpha is 1.
		string strSpriteName = string.IsNullOrEmpty(strSprite) ? ((mproj == null) ? null : mproj.sprite) : strSprite;
		rend.sprite = SpriteLoader.SpriteCenteredForName(strSpriteName, -1f);
		rend.color = rend.color.WithAlpha((mproj == null) ? 1f : mproj.alpha);
	}

	public static Projectile Create(string strName)
	{
		GameObject go = new GameObject(strName, typeof(Projectile), typeof(DepthSortingElement), typeof(SpriteRenderer));
		Projectile proj = go.GetComponent<Projectile>();
		return proj;
	}

	// Position fire
	public void Fire(Vector3 posFrom, Vector3 posTo)
	{
		m_posFrom = posFrom;
		m_posTo = posTo;
		SetState(State.Fired);
	}

	// Transform fire
	public void Fire(Transform xfmFrom, Vector3 posTo)
	{
		m_xfmFrom = xfmFrom;
		m_posTo = posTo;
		SetState(State.Fired);
	}

	// Transform fire
	public void Fire(Transform xfmFrom, Transform xfmTo)
	{
		m_xfmFrom = xfmFrom;
		m_xfmTo = xfmTo;
		SetState(State.Fired);
	}

	/// <summary>
	/// Only appends a description; nothing is spawned until `CreateAddons` runs for that addon
	/// kind.
	/// </summary>
	void AddAddon(Addon addon, string strEmitter, GameObject gobj, float x, float y, float z)
	{
		AddonDesc desc;
		desc.addon = addon;
		desc.strEmitter = strEmitter;
		desc.gobj = gobj;
		desc.offset.x = x;
		desc.offset.y = y;
		desc.offset.z = z;
		if (m_aryDesc == null)
		{
			m_aryDesc = new List<AddonDesc>();
		}
		m_aryDesc.Add(desc);
	}

	void CreateAddons(Addon addon)
	{
		if (m_aryDesc == null)
		{
			return;
		}
		for (int i = 0; i < m_aryDesc.Count; i++)
		{
			AddonDesc desc = m_aryDesc[i];
			if (desc.addon != addon)
			{
				continue;
			}
			GameObject gobj = null;
			if (!string.IsNullOrEmpty(desc.strEmitter))
			{
				// Emitter names resolve to particle definitions. Beams get a `BeamEmitter2` and
				// others a `SpriteParticle`, and both are parented here at the offset. An unknown
				// name logs an error and spawns nothing.
				MParticleSystem psys = ModelManager.GetPsys(desc.strEmitter);
				if (psys != null)
				{
					if (psys.isBeam)
					{
						gobj = new GameObject(desc.strEmitter, typeof(BeamEmitter2), typeof(DepthSortingElement));
						BeamEmitter2 beamEmitter = gobj.GetComponent<BeamEmitter2>();
						beamEmitter.Init(psys);
					}
					else
					{
						gobj = new GameObject(desc.strEmitter, typeof(SpriteParticle), typeof(DepthSortingElement));
						SpriteParticle spart = gobj.GetComponent<SpriteParticle>();
						spart.Init(psys, null);
					}
					DepthSortingElement depthSorter = gobj.GetComponent<DepthSortingElement>();
					depthSorter.depthGroup = DepthSortingElement.DepthGroup.Elements;
					gobj.transform.SetParent(transform, false);
					gobj.transform.localPosition = desc.offset;
				}
				else
				{
					MEvalContext.LogErrorStatic("Can't find particle emitter [" + desc.strEmitter + "] for particle [" + gameObject.name + "].");
				}
			}
			else if (desc.gobj != null)
			{
				gobj = Instantiate<GameObject>(desc.gobj);
			}
			if (gobj != null)
			{
				AddonRecord rec = new AddonRecord();
				rec.gobj = gobj;
				rec.psys = rec.gobj.GetComponent<ParticleSystem>();
				rec.spart = rec.gobj.GetComponent<SpriteParticle>();
				rec.beam = rec.gobj.GetComponent<BeamEmitter2>();
				rec.isLocal = (rec.spart != null) && rec.spart.simulateLocal;
				// Fly addons stay parented. Their world-space offset and rotation are recorded so
				// `UpdateTumbler` can restore them while the parent spins.
				if (addon == Addon.Fly)
				{
					rec.gobj.transform.SetParent(transform, false);
					rec.euler = rec.gobj.transform.eulerAngles;
					rec.dPosWorld = transform.TransformVector(rec.gobj.transform.localPosition);
					rec.dPosLocal = desc.offset;
				}
				else
				{
					// Hit addons are placed at the target and moved `offset.z` along the camera's
					// backward direction, or along -forward when there is no main camera.
					rec.gobj.transform.SetParent(transform, true);
					Vector3 EyeBackward = -Vector3.forward;
					if (Camera.main != null)
					{
						EyeBackward = -Camera.main.transform.forward;
					}
					// Position for beams gets overridden, but they do need to be in an appropriate, non-zero position to render.
					rec.gobj.transform.position = m_posTo + EyeBackward * desc.offset.z;
					rec.dPosWorld = Vector3.zero;
					rec.dPosLocal = rec.gobj.transform.localPosition;
					rec.euler = rec.gobj.transform.eulerAngles;
				}
				// Beams are unparented and span from the start point to the target in their own
				// local space. The first beam is remembered to gate landing.
				if (rec.beam != null)
				{
					rec.beam.transform.SetParent(null);
					rec.beam.transform.position = m_posFrom;
					rec.beam.startPosition = rec.beam.transform.InverseTransformPoint(m_posFrom);
					rec.beam.endPosition = rec.beam.transform.InverseTransformPoint(m_posTo);
					rec.beam.Trigger();
					if (m_beamFirst == null)
					{
						m_beamFirst = rec.beam;
					}
				}
				AddRecord(rec);
			}
		}
	}

	void ClearAddons()
	{
		m_aryDesc = null;
	}

	void AddRecord(AddonRecord rec)
	{
		if (m_aryRec == null)
		{
			m_aryRec = new List<AddonRecord>();
		}
		m_aryRec.Add(rec);
	}

	/// <summary>
	/// Returns true while any particle system is alive or any sprite particle or beam reports
	/// running. `WaitForParticles` polls this before destroying the projectile.
	/// </summary>
	bool FAnyRecordsActive()
	{
		if (m_aryRec == null)
		{
			return false;
		}
		for (int i = 0; i < m_aryRec.Count; i++)
		{
			AddonRecord rec = m_aryRec[i];
			ParticleSystem psys = rec.psys;
			if (psys != null && psys.IsAlive())
			{
				return true;
			}
			SpriteParticle spart = rec.spart;
			if (spart != null && spart.isRunning)
			{
				return true;
			}
			BeamEmitter2 beam = rec.beam;
			if (beam != null && beam.isRunning)
			{
				return true;
			}
		}
		return false;
	}

	void StopRecords()
	{
		if (m_aryRec == null)
		{
			return;
		}
		for (int i = 0; i < m_aryRec.Count; i++)
		{
			AddonRecord rec = m_aryRec[i];
			ParticleSystem psys = rec.psys;
			if (psys != null)
			{
				psys.Stop(true);
			}
			SpriteParticle spart = rec.spart;
			if (spart != null)
			{
				spart.Untrigger();
			}
			// Addons without an emitter component are destroyed immediately at landing, while
			// emitters are stopped and left to finish.
			if (rec.gobj != null && rec.psys == null && rec.spart == null && rec.beam == null)
			{
				Destroy(rec.gobj);
			}
		}
	}

	void DestroyRecords()
	{
		if (m_aryRec == null)
		{
			return;
		}
		// Beams are no longer children, so each record is unparented and destroyed explicitly
		// rather than relying on this object's destruction.
		for (int i = 0; i < m_aryRec.Count; i++)
		{
			AddonRecord rec = m_aryRec[i];
			GameObject gobj = rec.gobj;
			if (gobj != null)
			{
				gobj.transform.SetParent(null);
				Destroy(gobj);
			}
		}
		m_aryRec = null;
	}

	void SetState(State state)
	{
		m_state = state;
		// The entry time is used both for flight timing in `Fired` and for the wait in `Landed`.
		m_tState = ClockState.T(ClockState.Clock.World);
		switch (m_state)
		{
		case State.Fired:
			// Inspector prefabs are queued in addition to any addons queued by `Init`.
			if (flyPrefab != null)
			{
				AddAddon(Addon.Fly, null, flyPrefab, flyPrefabOffset.x, flyPrefabOffset.y, 0f);
			}
			if (hitPrefab != null)
			{
				AddAddon(Addon.Hit, null, hitPrefab, 0f, 0f, hitPrefabOffset);
			}
			// Renderers are collected before the fly addons spawn, so landing hides only this
			// object's own renderers and any children it already has.
			m_aRendSelf = GetComponentsInChildren<Renderer>();
			// Transforms are sampled only here; later movement of either transform does not affect
			// the flight.
			if (m_xfmFrom != null)
			{
				m_posFrom = m_xfmFrom.position;
			}
			if (m_xfmTo != null)
			{
				m_posTo = m_xfmTo.position;
			}
			// Arc height scales with distance: `arcHeight` 10 over 512 units lifts the midpoint by
			// 20.
			m_dYArc = arcHeight * (m_posTo - m_posFrom).magnitude / 256f;
			CreateAddons(Addon.Fly);
			UpdateFiredPosition(0f);
			break;

		case State.Landed:
			m_beamFirst = null;
			if (onLand != null)
			{
				onLand();
			}
			StopRecords();
			if (m_aRendSelf != null)
			{
				for (int iRend = 0; iRend < m_aRendSelf.Length; iRend++)
				{
					m_aRendSelf[iRend].enabled = false;
				}
			}
			CreateAddons(Addon.Hit);
			break;

		case State.Destroyed:
			m_beamFirst = null;
			DestroyRecords();
			Destroy(gameObject);
			break;
		}
	}

	void Update()
	{
		// The switch runs again whenever a pass changes state, so chained transitions finish in
		// one frame. `ReadyToFire` and `Destroyed` have no case, so the loop ends when it reaches
		// them.
		for(;;)
		{
			State statePrev = m_state;
			switch (m_state)
			{
			case State.Fired:
				// If there is no speed indicated, take the particles as their own time cue
				if (speed < 1e-6f)
				{
					// Go straight to the dest, if we're not already, when
					// we hit a beam terminus with a particle that we're attached to
					UpdateFiredPosition(1f);
					if (m_beamFirst == null || m_beamFirst.hitEnd)
					{
						SetState(State.Landed);
					}
				}
				else
				{
					float t = (float)(ClockState.T(ClockState.Clock.World) - m_tState);
					Vector3 dPos = m_posTo - m_posFrom;
					// Flight time is distance over speed: 300 units at 150 per second lands after
					// 2 s. If the first beam has not reached its end, the projectile waits at the
					// target while still in `Fired`.
					float tArrive = dPos.magnitude / speed;
					if (t >= tArrive)
					{
						UpdateFiredPosition(1f);
						if (m_beamFirst == null || m_beamFirst.hitEnd)
						{
							SetState(State.Landed);
						}
					}
					else
					{
						UpdateFiredPosition(t / tArrive);
						UpdateTumbler();
					}
				}
				break;

			case State.Landed:
				// With `stopAtTarget`, the projectile stays in `Landed` until world time moves
				// past the landing time, which can't happen within the same frame.
				if (!stopAtTarget || ClockState.T(ClockState.Clock.World) > m_tState)
				{
					SetState(State.WaitForParticles);
				}
				break;

			case State.WaitForParticles:
				if (!FAnyRecordsActive())
				{
					SetState(State.Destroyed);
				}
				break;
			}
			if (m_state == statePrev)
			{
				break;
			}
		}
	}

	void UpdateFiredPosition(float uFly)
	{
		Vector3 posCur = Vector3.Lerp(m_posFrom, m_posTo, uFly);
		// This applies a parabolic lift: `uFly` 0.5 gives the full `m_dYArc`, 0 and 1 give none,
		// and 0.25 gives 0.75 of it.
		float u = Mathf.Abs(uFly * 2f - 1f);
		u = u * u;
		posCur.y += (1f - u) * m_dYArc;
		transform.position = posCur;
	}

	void UpdateTumbler()
	{
		if (tumbleTransform == null)
		{
			return;
		}
		Vector3 vecEuler = tumbleTransform.localEulerAngles;
		vecEuler.z += tumbleRate * 360f * ClockState.Dt(ClockState.Clock.World);
		tumbleTransform.localEulerAngles = vecEuler;
		if (m_aryRec != null)
		{
			for (int i = 0; i < m_aryRec.Count; i++)
			{
				AddonRecord rec = m_aryRec[i];
				if (rec.beam != null)
				{
					continue;
				}
				// Non-local addons are reset to their recorded world rotation and offset, which
				// undoes the parent's spin. Sprite particles that simulate locally only have their
				// local offset restored.
				if (!rec.isLocal)
				{
					rec.gobj.transform.eulerAngles = rec.euler;
					rec.gobj.transform.position = transform.position + rec.dPosWorld;
				}
				else
				{
					rec.gobj.transform.localPosition = rec.dPosLocal;
				}
			}
		}
	}
}

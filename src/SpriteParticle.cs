/*
 * Runs a pooled 2D sprite particle emitter: a fixed array of Part slots, each owning a child
 * GameObject with a SpriteRenderer, is reused as slots expire. Trigger, TriggerTimed and Burst arm
 * emission and seed the spawn accumulator. LateUpdate adds the frame's share of spawns, refills
 * expired slots from that accumulator, integrates drag, acceleration and spin for live slots, and
 * then writes fade-tinted colour and transforms. Init copies settings from an MParticleSystem and
 * sizes the pool, Start resolves sprites from names and may trigger itself, and all timing uses
 * the World clock from ClockState.
 */
using System;
using UnityEngine;

public class SpriteParticle : MonoBehaviour
{
	/// <summary>
	/// Hard cap on the pool size that Init computes.
	/// </summary>
	private const int MAX_MAX_PARTICLES = 200;

	/// <summary>
	/// Scale for the drag step, which is quadratic in speed.
	/// </summary>
	private const float DRAG_RHO = 27f;

	public int maxParticles = 25;

	public Vector2 spawnRateRange = Vector2.one * 5f;

	public Vector2 lifetimeRange = Vector2.one;

	public float fadeInTime = 0.25f;

	public float fadeOutTime = 0.25f;

	public Vector3 spawnBoxMin = Vector2.one * -0.5f;

	public Vector3 spawnBoxMax = Vector2.one * 0.5f;

	/// <summary>
	/// When both components are negative, particles spawn in the box; otherwise x..y is the radius
	/// range for ring spawning.
	/// </summary>
	public Vector2 spawnRadius = -Vector2.one;

	public Vector2 startAngleRange = Vector2.up * 360f;

	public Vector2 startSpeedRange = Vector2.zero;

	public Vector2 orientationRange = Vector3.zero;

	public Vector2 startSpinRange = Vector2.zero;

	public Vector2 acceleration = Vector2.zero;

	public bool angleFromLocalPosition;

	public bool orientationFromStartAngle;

	public bool orientationFromVelocity;

	public float drag;

	public bool simulateLocal;

	public Color color = Color.white;

	public bool triggerOnSpawn = true;

	/// <summary>
	/// Negative makes Start call Trigger with no end time; zero or more makes Start call
	/// TriggerTimed for that many seconds.
	/// </summary>
	public float triggerOnSpawnTimeout = -1f;

	public bool unspawnOnUntrigger;

	public bool preloadOnTrigger;

	/// <summary>
	/// When positive, this exact count is made available to spawn on the first frame and overrides
	/// preloadOnTrigger.
	/// </summary>
	public int preloadOnTriggerCount;

	/// <summary>
	/// Particles whose y drops below this have their remaining life cut to fadeOutTime.
	/// </summary>
	public float groundY = -1000f;

	public Renderer depthReference;

	public Sprite[] sprites;

	public string[] spriteNames;

	public float spriteAnimationFrameRate = -1f;

	/// <summary>
	/// Spacing between allowed starting sprite indices; below 1 every particle starts at sprite 0.
	/// </summary>
	public int firstFrameStride = 1;

	public bool isBurst;

	public int burstCount;

	public float burstTime;

	private SpriteParticle.Part[] m_aPart;

	/// <summary>
	/// Live and newly spawned slots counted in the last LateUpdate; read by isRunning and the
	/// self-destroy check.
	/// </summary>
	private int m_cPart;

	/// <summary>
	/// World-clock time when emission stops; negative means there is no timed stop.
	/// </summary>
	private double m_tUntrigger = -1.0;

	/// <summary>
	/// Current spawn rate in particles per second, re-rolled from spawnRateRange after each spawn.
	/// </summary>
	private float m_dGSpawn;

	/// <summary>
	/// Pending spawns: each whole unit lets one expired slot respawn, and only the fraction carries
	/// to the next frame.
	/// </summary>
	private float m_gSpawnAccum;

	/// <summary>
	/// Velocity added to every new particle; only TriggerTimed sets it to something other than
	/// zero.
	/// </summary>
	private Vector2 m_vInherit = Vector3.zero;

	private bool m_fTriggered;

	/// <summary>
	/// Stays true after Untrigger, so unspawnOnUntrigger only destroys an emitter that has emitted
	/// at least once.
	/// </summary>
	private bool m_fWasTriggered;

	public bool isRunning
	{
		get
		{
			// Stays true after untriggering until the last particle expires.
			return this.m_fTriggered || this.m_cPart > 0;
		}
	}

	/// <summary>
	/// Burst emitters delegate to Burst. Preload and rate are set only when going from untriggered
	/// to triggered, so repeated calls do not refill the accumulator; this also clears any timed
	/// stop and inherited velocity.
	/// </summary>
	public void Trigger()
	{
		if (this.isBurst)
		{
			this.Burst();
			return;
		}
		if (!this.m_fTriggered)
		{
			if (this.preloadOnTriggerCount > 0)
			{
				this.m_gSpawnAccum = this.preloadOnTriggerCount;
			}
			else if (this.preloadOnTrigger)
			{
				// Preloads about a steady-state population: the rate and lifetime midpoints
				// multiplied together.
				this.m_gSpawnAccum = this.spawnRateRange.Midpoint() * this.lifetimeRange.Midpoint();
			}
			this.m_dGSpawn = this.spawnRateRange.Rand();
		}
		this.m_fTriggered = true;
		this.m_fWasTriggered = true;
		this.m_tUntrigger = -1.0;
		this.m_vInherit = Vector2.zero;
	}

	public void TriggerTimed(float dT)
	{
		this.TriggerTimed(dT, Vector2.zero);
	}

	/// <summary>
	/// Same arming as Trigger, but it schedules a stop dT seconds from now and only pushes a
	/// pending stop later, never earlier. A previously untimed emitter becomes timed.
	/// </summary>
	public void TriggerTimed(float dT, Vector2 vInherit)
	{
		if (!this.m_fTriggered)
		{
			if (this.preloadOnTriggerCount > 0)
			{
				this.m_gSpawnAccum = this.preloadOnTriggerCount;
			}
			else if (this.preloadOnTrigger)
			{
				this.m_gSpawnAccum = this.spawnRateRange.Midpoint() * this.lifetimeRange.Midpoint();
			}
			this.m_dGSpawn = this.spawnRateRange.Rand();
		}
		this.m_fTriggered = true;
		this.m_fWasTriggered = true;
		double tUntrigger = ClockState.T(ClockState.Clock.World) + dT;
		if (this.m_tUntrigger < tUntrigger)
		{
			this.m_tUntrigger = tUntrigger;
		}
		this.m_vInherit = vInherit;
	}

	/// <summary>
	/// With burstTime 0 all burstCount spawns are available on the next LateUpdate. Otherwise
	/// LateUpdate adds burstCount*dT/burstTime per frame; for example, 20 over 0.5 s at dT 0.05
	/// gives 2 per frame.
	/// </summary>
	public void Burst()
	{
		this.isBurst = true;
		this.m_gSpawnAccum = ((this.burstTime > 0f) ? 0 : this.burstCount);
		this.m_fTriggered = true;
		this.m_fWasTriggered = true;
		this.m_tUntrigger = ClockState.T(ClockState.Clock.World) + this.burstTime;
		this.m_vInherit = Vector2.zero;
	}

	/// <summary>
	/// Stops new spawns; existing particles live out their lifetimes.
	/// </summary>
	public void Untrigger()
	{
		this.m_fTriggered = false;
		this.m_tUntrigger = -1.0;
	}

	/// <summary>
	/// Ranges are sorted so x &lt;= y, which the pool sizing and Random.Range calls rely on.
	/// simulateLocal defaults to false here regardless of its previous value.
	/// </summary>
	public void Init(MParticleSystem mpsys, MWaa.MElement element = null)
	{
		this.spawnRateRange = mpsys.GetVector2("spawnRate", this.spawnRateRange).Sort();
		this.lifetimeRange = mpsys.GetVector2("lifetime", this.lifetimeRange).Sort();
		this.fadeInTime = mpsys.GetFloat("fadeInTime", this.fadeInTime, false);
		this.fadeOutTime = mpsys.GetFloat("fadeOutTime", this.fadeOutTime, false);
		this.spawnBoxMin = mpsys.SpawnBoxMin(this.spawnBoxMin);
		this.spawnBoxMax = mpsys.SpawnBoxMax(this.spawnBoxMax);
		this.spawnRadius = mpsys.spawnRadius;
		this.startAngleRange = mpsys.StartAngleRange(this.startAngleRange);
		this.startSpeedRange = mpsys.StartSpeedRange(this.startSpeedRange);
		this.orientationFromStartAngle = mpsys.GetBool("orientationFromStartAngle", this.orientationFromStartAngle, false);
		this.orientationFromVelocity = mpsys.orientationFromVelocity;
		this.orientationRange = mpsys.OrientationRange(this.orientationRange);
		this.startSpinRange = mpsys.StartSpinRange(this.startSpinRange);
		this.acceleration = mpsys.Acceleration(this.acceleration);
		this.drag = mpsys.GetFloat("drag", this.drag, false);
		this.simulateLocal = mpsys.GetBool("local", false, false);
		this.color = mpsys.Tint(this.color);
		this.triggerOnSpawn = mpsys.GetBool("triggerOnSpawn", this.triggerOnSpawn, false);
		this.triggerOnSpawnTimeout = mpsys.GetFloat("triggerOnSpawnTimeout", this.triggerOnSpawnTimeout, false);
		this.unspawnOnUntrigger = mpsys.GetBool("unspawnOnUntrigger", this.unspawnOnUntrigger, false);
		this.preloadOnTriggerCount = mpsys.GetInt("preloadOnTrigger", this.preloadOnTriggerCount, false);
		this.groundY = mpsys.GetFloat("groundY", this.groundY, false);
		this.spriteNames = mpsys.GetArray("spriteNames").ToArray();
		this.spriteAnimationFrameRate = mpsys.GetFloat("framerate", -1f, false);
		this.firstFrameStride = mpsys.GetInt("firstFrameStride", 1, false);
		this.isBurst = mpsys.isBurst;
		this.burstCount = mpsys.burstCount;
		this.burstTime = mpsys.burstTime;
		int cPartMax;
		if (this.isBurst)
		{
			cPartMax = this.burstCount;
		}
		else
		{
			// Worst-case population is the longest life times the highest rate; for example,
			// lifetime 1..3 and rate 4..6 give ceil(18) = 18 slots.
			cPartMax = Mathf.CeilToInt(this.lifetimeRange.y * this.spawnRateRange.y);
		}

		if (cPartMax > SpriteParticle.MAX_MAX_PARTICLES)
		{
			cPartMax = SpriteParticle.MAX_MAX_PARTICLES;
		}
		this.maxParticles = cPartMax;
	}

	private void Start()
	{
		// Sprites assigned directly take precedence; names are looked up only when the array is
		// empty.
		if (this.sprites == null || this.sprites.Length == 0)
		{
			if (this.spriteNames != null && this.spriteNames.Length > 0)
			{
				this.sprites = new Sprite[this.spriteNames.Length];
				for (int i = 0; i < this.spriteNames.Length; i++)
				{
					this.sprites[i] = SpriteLoader.SpriteParticleForName(this.spriteNames[i], -1f);
				}
			}
		}
		// Skipped if something already triggered this emitter before Start ran.
		if (this.triggerOnSpawn && !this.m_fWasTriggered)
		{
			if (this.triggerOnSpawnTimeout >= 0f)
			{
				this.TriggerTimed(this.triggerOnSpawnTimeout);
			}
			else
			{
				this.Trigger();
			}
		}
	}

	private void LateUpdate()
	{
		// Tears down when idle or unusable: every particle object is destroyed and the pool
		// dropped, so the next run rebuilds them.
		if (!this.isRunning || this.maxParticles <= 0 || this.sprites == null || this.sprites.Length == 0)
		{
			if (this.m_aPart != null)
			{
				for (int n = 0; n < this.m_aPart.Length; n++)
				{
					if (this.m_aPart[n].gobj != null)
					{
						UnityEngine.Object.Destroy(this.m_aPart[n].gobj);
					}
				}
			}
			this.m_aPart = null;
			this.m_cPart = 0;
			return;
		}
		// Resizing keeps existing slots up to the new size; added slots get Part.None, whose t1 of
		// negative infinity marks them expired.
		if (this.m_aPart == null || this.maxParticles != this.m_aPart.Length)
		{
			int cPartOld = (this.m_aPart == null) ? 0 : this.m_aPart.Length;
			SpriteParticle.Part[] aPartNew = new SpriteParticle.Part[this.maxParticles];
			if (cPartOld > 0)
			{
				Array.Copy(this.m_aPart, aPartNew, Mathf.Min(this.maxParticles, cPartOld));
			}
			this.m_aPart = aPartNew;
			if (cPartOld < this.maxParticles)
			{
				SpriteParticle.Part partDefault = SpriteParticle.Part.None;
				for (int i = cPartOld; i < this.maxParticles; i++)
				{
					this.m_aPart[i] = partDefault;
				}
			}
		}
		this.m_cPart = 0;
		double tNow = ClockState.T(ClockState.Clock.World);
		float dT = ClockState.Dt(ClockState.Clock.World);
		// Continuous emission stops before this frame's spawns, while a burst stops after the loop
		// so its final frame still spawns.
		if (!this.isBurst && this.m_tUntrigger >= 0.0 && tNow >= this.m_tUntrigger)
		{
			this.m_fTriggered = false;
		}
		Renderer rendDepthParent;
		int dOrder = 1;
		// With a SelfDepthSorter on the reference, particles sort against that sorter's parent at
		// its offset plus 1; otherwise they sort against the reference itself at offset 1.
		if (this.depthReference == null)
		{
			rendDepthParent = null;
			dOrder = 1;
		}
		else
		{
			SelfDepthSorter sorterRef = this.depthReference.GetComponent<SelfDepthSorter>();
			if (sorterRef != null)
			{
				rendDepthParent = sorterRef.parent;
				dOrder = 1 + sorterRef.orderOffset;
			}
			else
			{
				rendDepthParent = this.depthReference;
			}
		}

		SelfDepthSorter sorterPart;
		if (this.isBurst)
		{
			if (this.burstTime > 0f)
			{
				this.m_gSpawnAccum += this.burstCount * dT / this.burstTime;
			}
		}
		else
		{
			this.m_gSpawnAccum += this.m_dGSpawn * dT;
		}

		Vector2 dvAccel = this.acceleration * dT;
		Vector3 vecUp = Vector3.up;
		// In world mode, vertical motion follows world up with the emitter's forward component
		// removed. The vector is not normalized, so it shortens as forward tilts toward up.
		if (!this.simulateLocal)
		{
			Vector3 vecRight = Vector3.Cross(vecUp, base.transform.forward);
			vecUp = Vector3.Cross(base.transform.forward, vecRight);
		}

		for (int j = 0; j < this.m_aPart.Length; j++)
		{
			SpriteParticle.Part part = this.m_aPart[j];
			// Expired slots are hidden first and then become candidates for respawn in the same
			// pass.
			if (part.t1 < tNow && part.xfm != null)
			{
				part.xfm.gameObject.SetActive(false);
			}
			if (part.t1 < tNow)
			{
				// While untriggered, a whole unit is still consumed here, so pending spawns drain
				// without emitting.
				if (this.m_gSpawnAccum >= 1f)
				{
					this.m_gSpawnAccum -= 1f;
					this.m_dGSpawn = this.spawnRateRange.Rand();
					if (this.m_fTriggered)
					{
						this.m_cPart++;
						Vector3 posLocal;
						if (this.spawnRadius.x < 0f && this.spawnRadius.y < 0f)
						{
							posLocal.x = UnityEngine.Random.Range(this.spawnBoxMin.x, this.spawnBoxMax.x);
							posLocal.y = UnityEngine.Random.Range(this.spawnBoxMin.y, this.spawnBoxMax.y);
							posLocal.z = UnityEngine.Random.Range(this.spawnBoxMin.z, this.spawnBoxMax.z);
							// A flat box staggers depth by slot index, so slot 3 sits at max.z -
							// 0.03 and sprites do not share a depth.
							if (Mathf.Abs(this.spawnBoxMin.z - this.spawnBoxMax.z) < 0.0001f)
							{
								posLocal.z = this.spawnBoxMax.z - 0.01f * j;
							}
						}
						else
						{
							// Radius is uniform in length rather than area, so ring spawns cluster
							// toward the inner radius.
							float radRing = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI);
							float sRadius = UnityEngine.Random.Range(this.spawnRadius.x, this.spawnRadius.y);
							posLocal.x = Mathf.Cos(radRing) * sRadius;
							posLocal.y = Mathf.Sin(radRing) * sRadius;
							posLocal.z = -0.01f * j;
						}
						if (this.simulateLocal)
						{
							part.pos = posLocal;
						}
						else
						{
							part.pos = base.transform.TransformPoint(posLocal);
						}
						float radStart;
						if (this.angleFromLocalPosition)
						{
							// Direction from the box centre; this uses the box even in ring mode.
							Vector2 vecFromCenter = posLocal - (this.spawnBoxMax + this.spawnBoxMin) * 0.5f;
							radStart = Mathf.Atan2(vecFromCenter.y, vecFromCenter.x);
						}
						else
						{
							radStart = UnityEngine.Random.Range(this.startAngleRange.x, this.startAngleRange.y) * Mathf.Deg2Rad;
						}
						float speedStart = UnityEngine.Random.Range(this.startSpeedRange.x, this.startSpeedRange.y);
						part.v.x = Mathf.Cos(radStart) * speedStart;
						part.v.y = Mathf.Sin(radStart) * speedStart;
						part.v += this.m_vInherit;
						if (this.orientationFromStartAngle)
						{
							// Subtracting 90 degrees aligns the sprite's up axis with the launch
							// direction.
							part.rad = radStart - 1.57079637f;
						}
						else if (this.orientationFromVelocity)
						{
							part.rad = Mathf.Atan2(part.v.y, part.v.x);
						}
						else
						{
							part.rad = UnityEngine.Random.Range(this.orientationRange.x, this.orientationRange.y) * Mathf.Deg2Rad;
						}
						part.w = UnityEngine.Random.Range(this.startSpinRange.x, this.startSpinRange.y) * Mathf.Deg2Rad;
						part.t0 = tNow;
						part.t1 = tNow + this.lifetimeRange.Rand();
						if (this.firstFrameStride < 1)
						{
							part.iSpr0 = 0;
						}
						else
						{
							// Counts the stride positions, rounded up; for example, 10 sprites
							// with stride 3 give 4 choices: 0, 3, 6 and 9.
							int cSpr0 = (this.sprites.Length + this.firstFrameStride - 1) / this.firstFrameStride;
							part.iSpr0 = UnityEngine.Random.Range(0, cSpr0) * this.firstFrameStride;
						}
						// Objects are created lazily on a slot's first spawn and reused
						// afterwards.
						if (part.xfm == null)
						{
							GameObject gobj = new GameObject("particle_" + j, new Type[]
							{
								typeof(SpriteRenderer)
							});
							SpriteRenderer sprend = gobj.GetComponent<SpriteRenderer>();
							gobj.transform.SetParent(base.transform, false);
							part.gobj = gobj;
							part.xfm = gobj.transform;
							part.sprend = sprend;
							if (this.depthReference != null)
							{
								sorterPart = gobj.AddComponent<SelfDepthSorter>();
								sorterPart.parent = rendDepthParent;
								sorterPart.orderOffset = dOrder;
							}
						}
						part.xfm.gameObject.SetActive(true);
						part.sprend.sprite = this.sprites[part.iSpr0 % this.sprites.Length];
						this.m_aPart[j] = part;
					}
				}
			}
			else
			{
				// The drag step is -27*drag*dT*|v|*v. For example, drag 0.1, dT 0.02 and speed 10
				// scale v by 1-0.54. An overshooting step zeroes velocity instead of reversing it.
				Vector2 dvDrag = -SpriteParticle.DRAG_RHO * this.drag * dT * part.v.magnitude * part.v;
				if (dvDrag.sqrMagnitude >= part.v.sqrMagnitude)
				{
					part.v = Vector2.zero;
				}
				else
				{
					part.v += dvDrag;
				}
				part.v += dvAccel;
				Vector3 dPos = part.v.y * dT * vecUp;
				dPos.x += part.v.x * dT;
				part.pos += dPos;
				// Landing below groundY shortens life so the particle fades out over fadeOutTime.
				if (part.pos.y < this.groundY && part.t1 > tNow + this.fadeOutTime)
				{
					part.t1 = tNow + this.fadeOutTime;
				}
				if (this.orientationFromVelocity)
				{
					// Eases toward the velocity direction minus 90 degrees. dRad is wrapped into
					// [-π, π] so the turn takes the short way, and Pow(0.001, dT) leaves 0.1% of
					// the error after one second at any frame rate.
					float radVel = Mathf.Atan2(part.v.y, part.v.x) - 1.57079637f;
					float dRad = part.rad - radVel;
					if (dRad < -Mathf.PI)
					{
						dRad += 6.28318548f;
					}
					else if (dRad > Mathf.PI)
					{
						dRad -= 6.28318548f;
					}
					part.rad = radVel + Mathf.Pow(0.001f, dT) * dRad;
				}
				else
				{
					part.rad += part.w * dT;
				}
				if (this.spriteAnimationFrameRate > 9.99999917E-07f)
				{
					// For example, iSpr0 3, 0.5 s old at 12 fps gives 3+6 = 9, wrapped by the
					// sprite count.
					int iSpr = part.iSpr0 + (int)((tNow - part.t0) * this.spriteAnimationFrameRate);
					part.sprend.sprite = this.sprites[iSpr % this.sprites.Length];
				}
				this.m_cPart++;
				this.m_aPart[j] = part;
			}
		}
		// Whole units that found no free slot are discarded; only the fraction carries over.
		this.m_gSpawnAccum -= Mathf.Floor(this.m_gSpawnAccum);
		if (this.isBurst && this.m_tUntrigger >= 0.0 && tNow >= this.m_tUntrigger)
		{
			this.m_fTriggered = false;
		}
		// Self-destructs once drained, untriggered and having emitted.
		if (this.m_cPart == 0 && this.unspawnOnUntrigger && !this.m_fTriggered && this.m_fWasTriggered)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		// In world mode, sprites are tilted about x by the camera tilt from Waa.instance.
		float degTilt = (!this.simulateLocal && !(Waa.instance == null)) ? Waa.instance.cameraTilt : 0f;
		for (int k = 0; k < this.m_aPart.Length; k++)
		{
			SpriteParticle.Part part = this.m_aPart[k];
			if (part.t1 >= tNow)
			{
				Color col = this.color;
				// Fade-in and fade-out both multiply alpha, so a short-lived particle can use
				// both; for example, fadeIn 0.25 at age 0.1 gives alpha times 0.4.
				float tFade = (float)(tNow - part.t0);
				if (tFade < this.fadeInTime)
				{
					col.a *= tFade / this.fadeInTime;
				}
				tFade = (float)(part.t1 - tNow);
				if (tFade < this.fadeOutTime)
				{
					col.a *= tFade / this.fadeOutTime;
				}
				part.sprend.color = col;
				Vector3 eulerAngles = new Vector3(degTilt, 0f, part.rad * 57.29578f);
				if (this.simulateLocal)
				{
					part.xfm.localPosition = part.pos;
					part.xfm.localEulerAngles = eulerAngles;
				}
				else
				{
					part.xfm.position = part.pos;
					part.xfm.eulerAngles = eulerAngles;
				}
			}
		}
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		this.DrawGizmo();
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		this.DrawGizmo();
	}

	private void DrawGizmo()
	{
		// Draws the spawn box in the emitter's local space, grey always and yellow when selected.
		Gizmos.matrix = base.transform.localToWorldMatrix;
		Vector3 vecDiag = this.spawnBoxMax - this.spawnBoxMin;
		Vector3 center = this.spawnBoxMin + vecDiag * 0.5f;
		Gizmos.DrawWireCube(center, vecDiag);
	}

	private struct Part
	{
		public Vector3 pos;

		public Vector2 v;

		public float rad;

		public float w;

		/// <summary>
		/// Template for empty slots; infinite negative times make them always count as expired.
		/// </summary>
		public static SpriteParticle.Part None;

		public double t0;

		public double t1;

		public int iSpr0;

		public GameObject gobj;

		public Transform xfm;

		public SpriteRenderer sprend;

		static Part()
		{
			SpriteParticle.Part.None.pos = Vector3.zero;
			SpriteParticle.Part.None.v = Vector2.zero;
			SpriteParticle.Part.None.rad = 0f;
			SpriteParticle.Part.None.w = 0f;
			SpriteParticle.Part.None.t0 = double.NegativeInfinity;
			SpriteParticle.Part.None.t1 = double.NegativeInfinity;
			SpriteParticle.Part.None.iSpr0 = 0;
			SpriteParticle.Part.None.gobj = null;
			SpriteParticle.Part.None.xfm = null;
			SpriteParticle.Part.None.sprend = null;
		}
	}
}

using System;
using UnityEngine;

/// <summary>
/// Pooled sprite particle emitter. Each slot in the part array is reused: a slot whose end time has
/// passed is hidden and may respawn when the spawn accumulator holds at least one whole particle.
/// </summary>
public class SpriteParticle : MonoBehaviour
{
	/// <summary>
	/// Hard cap on the pool size that Init computes, whatever the configured rate or burst count.
	/// </summary>
	private const int MAX_MAX_PARTICLES = 200;

	private const float DRAG_RHO = 27f;

	public int maxParticles = 25;

	public Vector2 spawnRateRange = Vector2.one * 5f;

	public Vector2 lifetimeRange = Vector2.one;

	public float fadeInTime = 0.25f;

	public float fadeOutTime = 0.25f;

	public Vector3 spawnBoxMin = Vector2.one * -0.5f;

	public Vector3 spawnBoxMax = Vector2.one * 0.5f;

	/// <summary>
	/// Negative in both components selects box spawning; otherwise particles spawn on a ring
	/// between radius x and y.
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

	public float triggerOnSpawnTimeout = -1f;

	public bool unspawnOnUntrigger;

	public bool preloadOnTrigger;

	public int preloadOnTriggerCount;

	public float groundY = -1000f;

	public Renderer depthReference;

	public Sprite[] sprites;

	public string[] spriteNames;

	public float spriteAnimationFrameRate = -1f;

	public int firstFrameStride = 1;

	public bool isBurst;

	public int burstCount;

	public float burstTime;

	private SpriteParticle.Part[] m_aPart;

	private int m_cPart;

	/// <summary>
	/// World time at which a timed trigger ends; -1 means no timeout.
	/// </summary>
	private double m_tUntrigger = -1.0;

	/// <summary>
	/// Current spawn rate in particles per second, re-rolled from spawnRateRange after each spawn.
	/// </summary>
	private float m_dGSpawn;

	/// <summary>
	/// Fractional particle count owed. Whole units are consumed one per free slot, and the leftover
	/// fraction carries to the next frame.
	/// </summary>
	private float m_gSpawnAccum;

	private Vector2 m_vInherit = Vector3.zero;

	private bool m_fTriggered;

	private bool m_fWasTriggered;

	public bool isRunning
	{
		get
		{
			return this.m_fTriggered || this.m_cPart > 0;
		}
	}

	public void Trigger()
	{
		if (this.isBurst)
		{
			this.Burst();
			return;
		}
		// Preload and rate are set only on the first trigger, so repeated calls do not keep
		// refilling the accumulator.
		if (!this.m_fTriggered)
		{
			if (this.preloadOnTriggerCount > 0)
			{
				this.m_gSpawnAccum = (float)this.preloadOnTriggerCount;
			}
			else if (this.preloadOnTrigger)
			{
				// Fills the pool to its steady-state size at once, e.g. rate 5/s times lifetime 1
				// s gives 5 particles on the first frame.
				this.m_gSpawnAccum = this.spawnRateRange.Midpoint() * this.lifetimeRange.Midpoint();
			}
			this.m_dGSpawn = this.spawnRateRange.Rand();
		}
		this.m_fTriggered = true;
		this.m_fWasTriggered = true;
		// A plain trigger cancels any pending timed untrigger.
		this.m_tUntrigger = -1.0;
		this.m_vInherit = Vector2.zero;
	}

	public void TriggerTimed(float dT)
	{
		this.TriggerTimed(dT, Vector2.zero);
	}

	public void TriggerTimed(float dT, Vector2 vInherit)
	{
		if (!this.m_fTriggered)
		{
			if (this.preloadOnTriggerCount > 0)
			{
				this.m_gSpawnAccum = (float)this.preloadOnTriggerCount;
			}
			else if (this.preloadOnTrigger)
			{
				this.m_gSpawnAccum = this.spawnRateRange.Midpoint() * this.lifetimeRange.Midpoint();
			}
			this.m_dGSpawn = this.spawnRateRange.Rand();
		}
		this.m_fTriggered = true;
		this.m_fWasTriggered = true;
		double num = ClockState.T(ClockState.Clock.World) + (double)dT;
		// Only extends the timeout. A shorter call while running never shortens it.
		if (this.m_tUntrigger < num)
		{
			this.m_tUntrigger = num;
		}
		this.m_vInherit = vInherit;
	}

	public void Burst()
	{
		this.isBurst = true;
		// A timed burst accumulates burstCount over burstTime in LateUpdate; an instant burst
		// queues all of them now.
		this.m_gSpawnAccum = ((this.burstTime > 0f) ? 0 : this.burstCount);
		this.m_fTriggered = true;
		this.m_fWasTriggered = true;
		this.m_tUntrigger = ClockState.T(ClockState.Clock.World) + (double)this.burstTime;
		this.m_vInherit = Vector2.zero;
	}

	public void Untrigger()
	{
		this.m_fTriggered = false;
		this.m_tUntrigger = -1.0;
	}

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
		int num;
		if (this.isBurst)
		{
			num = this.burstCount;
		}
		else
		{
			// Pool size is the worst case alive at once: max lifetime times max rate, e.g. 1 s at
			// 5/s gives 5.
			num = Mathf.CeilToInt(this.lifetimeRange.y * this.spawnRateRange.y);
		}

		if (num > SpriteParticle.MAX_MAX_PARTICLES)
		{
			num = SpriteParticle.MAX_MAX_PARTICLES;
		}
		this.maxParticles = num;
	}

	private void Start()
	{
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
		// Idle or unusable emitters drop the pool, so a later start reallocates it.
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
		// Resizes the pool when maxParticles changes, keeping live slots that fit and marking new
		// slots as already expired.
		if (this.m_aPart == null || this.maxParticles != this.m_aPart.Length)
		{
			int num = (this.m_aPart == null) ? 0 : this.m_aPart.Length;
			SpriteParticle.Part[] array = new SpriteParticle.Part[this.maxParticles];
			if (num > 0)
			{
				Array.Copy(this.m_aPart, array, Mathf.Min(this.maxParticles, num));
			}
			this.m_aPart = array;
			if (num < this.maxParticles)
			{
				SpriteParticle.Part none = SpriteParticle.Part.None;
				for (int i = num; i < this.maxParticles; i++)
				{
					this.m_aPart[i] = none;
				}
			}
		}
		this.m_cPart = 0;
		double num2 = ClockState.T(ClockState.Clock.World);
		float num3 = ClockState.Dt(ClockState.Clock.World);
		// Non-burst timeout is applied before spawning, so no particle spawns on the frame the
		// timeout passes.
		if (!this.isBurst && this.m_tUntrigger >= 0.0 && num2 >= this.m_tUntrigger)
		{
			this.m_fTriggered = false;
		}
		Renderer renderer;
		int num4 = 1;
		if (this.depthReference == null)
		{
			renderer = null;
			num4 = 1;
		}
		else
		{
			SelfDepthSorter component = this.depthReference.GetComponent<SelfDepthSorter>();
			if (component != null)
			{
				renderer = component.parent;
				num4 = 1 + component.orderOffset;
			}
			else
			{
				renderer = this.depthReference;
			}
		}

		SelfDepthSorter selfDepthSorter;
		if (this.isBurst)
		{
			if (this.burstTime > 0f)
			{
				this.m_gSpawnAccum += (float)this.burstCount * num3 / this.burstTime;
			}
		}
		else
		{
			this.m_gSpawnAccum += this.m_dGSpawn * num3;
		}

		Vector2 a = this.acceleration * num3;
		Vector3 vector = Vector3.up;
		// In world mode, vertical motion follows the transform's up direction projected
		// perpendicular to its forward axis, so a tilted emitter still moves particles in its view
		// plane.
		if (!this.simulateLocal)
		{
			Vector3 lhs = Vector3.Cross(vector, base.transform.forward);
			vector = Vector3.Cross(base.transform.forward, lhs);
		}

		for (int j = 0; j < this.m_aPart.Length; j++)
		{
			SpriteParticle.Part part = this.m_aPart[j];
			// An expired slot is hidden first; it stays hidden unless it respawns below.
			if (part.t1 < num2 && part.xfm != null)
			{
				part.xfm.gameObject.SetActive(false);
			}
			if (part.t1 < num2)
			{
				if (this.m_gSpawnAccum >= 1f)
				{
					this.m_gSpawnAccum -= 1f;
					this.m_dGSpawn = this.spawnRateRange.Rand();
					// Accumulator units are still consumed while untriggered, so backlog does not
					// pile up for the next trigger.
					if (this.m_fTriggered)
					{
						this.m_cPart++;
						Vector3 vector2;
						if (this.spawnRadius.x < 0f && this.spawnRadius.y < 0f)
						{
							vector2.x = UnityEngine.Random.Range(this.spawnBoxMin.x, this.spawnBoxMax.x);
							vector2.y = UnityEngine.Random.Range(this.spawnBoxMin.y, this.spawnBoxMax.y);
							vector2.z = UnityEngine.Random.Range(this.spawnBoxMin.z, this.spawnBoxMax.z);
							// For a flat box, depth is staggered by slot index to give a stable
							// draw order.
							if (Mathf.Abs(this.spawnBoxMin.z - this.spawnBoxMax.z) < 0.0001f)
							{
								vector2.z = this.spawnBoxMax.z - 0.01f * (float)j;
							}
						}
						else
						{
							float num5 = UnityEngine.Random.Range(-3.14159274f, 3.14159274f);
							float d = UnityEngine.Random.Range(this.spawnRadius.x, this.spawnRadius.y);
							vector2.x = Mathf.Cos(num5) * d;
							vector2.y = Mathf.Sin(num5) * d;
							vector2.z = -0.01f * (float)j;
						}
						if (this.simulateLocal)
						{
							part.pos = vector2;
						}
						else
						{
							part.pos = base.transform.TransformPoint(vector2);
						}
						float num6;
						if (this.angleFromLocalPosition)
						{
							Vector2 vector3 = vector2 - (this.spawnBoxMax + this.spawnBoxMin) * 0.5f;
							num6 = Mathf.Atan2(vector3.y, vector3.x);
						}
						else
						{
							num6 = UnityEngine.Random.Range(this.startAngleRange.x, this.startAngleRange.y) * 0.0174532924f;
						}
						float d2 = UnityEngine.Random.Range(this.startSpeedRange.x, this.startSpeedRange.y);
						part.v.x = Mathf.Cos(num6) * d2;
						part.v.y = Mathf.Sin(num6) * d2;
						part.v += this.m_vInherit;
						if (this.orientationFromStartAngle)
						{
							// The sprite's up axis points along the start angle.
							part.rad = num6 - 1.57079637f;
						}
						else if (this.orientationFromVelocity)
						{
							part.rad = Mathf.Atan2(part.v.y, part.v.x);
						}
						else
						{
							part.rad = UnityEngine.Random.Range(this.orientationRange.x, this.orientationRange.y) * 0.0174532924f;
						}
						part.w = UnityEngine.Random.Range(this.startSpinRange.x, this.startSpinRange.y) * 0.0174532924f;
						part.t0 = num2;
						part.t1 = num2 + this.lifetimeRange.Rand();
						if (this.firstFrameStride < 1)
						{
							part.iSpr0 = 0;
						}
						else
						{
							// Number of stride-aligned start frames, rounded up: 10 sprites with
							// stride 3 give 4 choices, namely 0, 3, 6 and 9.
							int num7 = (this.sprites.Length + this.firstFrameStride - 1) / this.firstFrameStride;
							part.iSpr0 = UnityEngine.Random.Range(0, num7) * this.firstFrameStride;
						}
						if (part.xfm == null)
						{
							GameObject gameObject = new GameObject("particle_" + j, new Type[]
							{
								typeof(SpriteRenderer)
							});
							SpriteRenderer component2 = gameObject.GetComponent<SpriteRenderer>();
							Transform transform = gameObject.transform;
							transform.SetParent(base.transform, false);
							part.gobj = gameObject;
							part.xfm = gameObject.transform;
							part.sprend = component2;
							if (this.depthReference != null)
							{
								selfDepthSorter = gameObject.AddComponent<SelfDepthSorter>();
								selfDepthSorter.parent = renderer;
								selfDepthSorter.orderOffset = num4;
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
				// Quadratic drag. If one step would reverse the velocity, it is zeroed instead.
				Vector2 b = -27f * this.drag * num3 * part.v.magnitude * part.v;
				if (b.sqrMagnitude >= part.v.sqrMagnitude)
				{
					part.v = Vector2.zero;
				}
				else
				{
					part.v += b;
				}
				part.v += a;
				Vector3 rhs = part.v.y * num3 * vector;
				rhs.x += part.v.x * num3;
				part.pos += rhs;
				// Crossing below groundY shortens the remaining life to one fade-out, never
				// lengthening it.
				if (part.pos.y < this.groundY && part.t1 > num2 + (double)this.fadeOutTime)
				{
					part.t1 = num2 + (double)this.fadeOutTime;
				}
				if (this.orientationFromVelocity)
				{
					float num8 = Mathf.Atan2(part.v.y, part.v.x) - 1.57079637f;
					float num9 = part.rad - num8;
					// Wraps the angle difference into -pi..pi so the turn takes the short way
					// round.
					if (num9 < -3.14159274f)
					{
						num9 += 6.28318548f;
					}
					else if (num9 > 3.14159274f)
					{
						num9 -= 6.28318548f;
					}
					// Eases toward the velocity heading, keeping 0.001^dt of the error: about 0.1%
					// remains after one second, independent of frame rate.
					part.rad = num8 + Mathf.Pow(0.001f, num3) * num9;
				}
				else
				{
					part.rad += part.w * num3;
				}
				if (this.spriteAnimationFrameRate > 9.99999917E-07f)
				{
					int num11 = part.iSpr0 + (int)((num2 - part.t0) * (double)this.spriteAnimationFrameRate);
					part.sprend.sprite = this.sprites[num11 % this.sprites.Length];
				}
				this.m_cPart++;
				this.m_aPart[j] = part;
			}
		}
		// Drops whole units not consumed because no slot was free, so a full pool does not queue a
		// later surge.
		this.m_gSpawnAccum -= Mathf.Floor(this.m_gSpawnAccum);
		// Burst timeout is checked after spawning, so the last frame of a timed burst still emits.
		if (this.isBurst && this.m_tUntrigger >= 0.0 && num2 >= this.m_tUntrigger)
		{
			this.m_fTriggered = false;
		}
		// Self-destruct only after at least one trigger has run and every particle has died.
		if (this.m_cPart == 0 && this.unspawnOnUntrigger && !this.m_fTriggered && this.m_fWasTriggered)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		float num12 = (!this.simulateLocal && !(Waa.instance == null)) ? Waa.instance.cameraTilt : 0f;
		for (int k = 0; k < this.m_aPart.Length; k++)
		{
			SpriteParticle.Part part2 = this.m_aPart[k];
			if (part2.t1 >= num2)
			{
				Color white = this.color;
				float num13 = (float)(num2 - part2.t0);
				if (num13 < this.fadeInTime)
				{
					white.a *= num13 / this.fadeInTime;
				}
				num13 = (float)(part2.t1 - num2);
				if (num13 < this.fadeOutTime)
				{
					white.a *= num13 / this.fadeOutTime;
				}
				part2.sprend.color = white;
				// The x axis carries the camera tilt in world mode; z carries the particle's own
				// rotation.
				Vector3 eulerAngles = new Vector3(num12, 0f, part2.rad * 57.29578f);
				if (this.simulateLocal)
				{
					part2.xfm.localPosition = part2.pos;
					part2.xfm.localEulerAngles = eulerAngles;
				}
				else
				{
					part2.xfm.position = part2.pos;
					part2.xfm.eulerAngles = eulerAngles;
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
		Gizmos.matrix = base.transform.localToWorldMatrix;
		Vector3 vector = this.spawnBoxMax - this.spawnBoxMin;
		Vector3 center = this.spawnBoxMin + vector * 0.5f;
		Gizmos.DrawWireCube(center, vector);
	}

	private struct Part
	{
		public Vector3 pos;

		public Vector2 v;

		public float rad;

		public float w;

		/// <summary>
		/// Template slot: expired since negative infinity and without a game object, so it counts
		/// as free.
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

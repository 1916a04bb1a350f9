/*
 * Moves a tumbleweed rightward in hops under gravity, rolling it at an angular speed matched to
 * horizontal speed and radius. Shooting stops it, hides removeOnShoot, plays a sound and fires the
 * SpriteParticle with the weed's velocity. isDone turns true once it is stopped and the particles
 * have finished, and TumbleweedSpawner uses this to remove it.
 */
using UnityEngine;

public class Tumbleweed : MonoBehaviour
{
	public float radius = 10f;

	public Vector2 xSpeedRange = Vector2.one;

	public Vector2 bounceHeight = Vector2.one;

	public Vector2 xRange = new Vector2(0f, 1024f);

	public float gravity = 98f;

	public float angularDrag = 0.001f;

	public GameObject removeOnShoot;

	public string hitSound;

	public float particleDuration = 0.2f;

	private Vector3 m_pos0;

	private Vector2 m_v;

	private float m_av;

	private float m_uSpeed;

	private bool m_fStop;

	private SpriteParticle m_psys;

	public bool isDone
	{
		get
		{
			return this.m_fStop && (this.m_psys == null || !this.m_psys.isRunning);
		}
	}

	private void Start()
	{
		Shootable shootable = base.GetComponentInChildren<Shootable>();
		if (shootable != null)
		{
			shootable.onShoot += this.OnShoot;
		}
		this.m_psys = base.GetComponent<SpriteParticle>();
		this.m_pos0 = base.transform.position;
		// m_pos0.y is the ground line for the centre, one radius above the placed position.
		this.m_pos0.y += this.radius;
		// Runs after a spawner assigns xRange, so the weed starts at that range's left end.
		this.Wrap();
	}

	private void OnShoot(Vector3 pos)
	{
		this.m_fStop = true;
		if (this.removeOnShoot != null)
		{
			this.removeOnShoot.SetActive(false);
		}
		if (this.m_psys != null)
		{
			this.m_psys.TriggerTimed(this.particleDuration, this.m_v);
		}
		SoundPlayer.instance.PlaySound(this.hitSound);
	}

	private void Wrap()
	{
		this.m_uSpeed = UnityEngine.Random.Range(0f, 1f);
		// One random factor scales both horizontal speed and hop height.
		this.m_v.x = this.xSpeedRange.x + (this.xSpeedRange.y - this.xSpeedRange.x) * this.m_uSpeed;
		this.m_v.y = 0f;
		Vector3 pos = this.m_pos0;
		pos.x = this.xRange.x;
		pos.y += this.bounceHeight.x + UnityEngine.Random.Range(0f, this.bounceHeight.y - this.bounceHeight.x) * this.m_uSpeed;
		base.transform.position = pos;
		// Rolling without slipping: v/r in radians converted to degrees, negated so rightward
		// motion turns clockwise.
		this.m_av = -57.29578f * this.m_v.x / this.radius;
	}

	private void Update()
	{
		if (this.m_fStop)
		{
			return;
		}
		float dT = ClockState.Dt(ClockState.Clock.World);
		if (dT <= 0f)
		{
			return;
		}
		Vector3 position = base.transform.position;
		if (position.x > this.xRange.y)
		{
			// Stops after passing the right end; this frame still moves.
			this.m_fStop = true;
		}
		this.m_v.y -= this.gravity * dT;
		Vector2 dPos = this.m_v * dT;
		if (position.y + dPos.y <= this.m_pos0.y)
		{
			// uGround is the fraction of the step that reaches the ground; the rest of the step
			// runs with the new bounce velocity.
			float uGround = (this.m_pos0.y - position.y) / dPos.y;
			position += (Vector3)(dPos * uGround);
			float dTRest = dT * (1f - uGround);
			float hBounce = this.bounceHeight.x + UnityEngine.Random.Range(0f, this.bounceHeight.y - this.bounceHeight.x) * this.m_uSpeed;
			// sqrt(2gh) reaches height h; for example, g 98 and h 10 give about 44.3.
			this.m_v.y = Mathf.Sqrt(this.gravity * hBounce * 2f);
			dPos = this.m_v * dTRest;
			this.m_av = -57.29578f * this.m_v.x / this.radius;
		}
		position += (Vector3)dPos;
		base.transform.position = position;
		Vector3 eulerAngles = base.transform.eulerAngles;
		this.m_av *= 1f - this.angularDrag * dT;
		eulerAngles.z += this.m_av * dT;
		base.transform.eulerAngles = eulerAngles;
	}
}

/*
 * Drifts a row of cloud sprites rightward across xRange in world time. Any cloud that passes the
 * right edge wraps back to the left edge with a fresh random sprite. Clouds are structs in a list,
 * so edits are written back by index. When shootableClouds is set, each cloud gets a Shootable
 * whose hit schedules a delayed pop. The pop spawns particles for large clouds, plays a sound and
 * pushes the cloud past the edge so the usual wrap resets it.
 */
using System.Collections.Generic;
using UnityEngine;

public class CloudSystem : MonoBehaviour
{

	struct Cloud
	{
		public Transform xfm;
		public SpriteRenderer sprend;
		public Shootable shtable;
		public float speed;
		public bool isSmall;
		public double tProcessShot;
	}

	List<Cloud> aryCloud = new List<Cloud>();
	public Vector2 speedRange;
	public Vector2 xRange;
	public Vector2 yRange;
	public Vector2 zRange;
	public bool initSelf;
	public bool shootableClouds;
	public int cloudCountPer1024 = 5;
	public float shotDelay = 2f;
	public SpriteParticle bigCloudParticles;
	public string bigCloudHitSound;
	public string smallCloudHitSound;
	public Sprite[] spritesSmall;
	public Sprite[] spritesLarge;

	int cSprite
	{
		get
		{
			// Small sprites take the first indices and large ones follow; with 3 small, index 3 is
			// spritesLarge[0].
			return spritesSmall.Length + spritesLarge.Length;
		}
	}

	int iSpriteRandom
	{
		get
		{
			return UnityEngine.Random.Range(0, cSprite);
		}
	}

	Sprite Spr(int iSprite)
	{
		if (iSprite < 0)
			return null;
		if (iSprite < spritesSmall.Length)
			return spritesSmall[iSprite];
		if (iSprite < cSprite)
			return spritesLarge[iSprite-spritesSmall.Length];
		return null;
	}

	public void Clear()
	{
		foreach (Cloud cloud in aryCloud)
			Destroy(cloud.xfm.gameObject);
		aryCloud.Clear();
	}

	public void Init(float xMin, float xMax)
	{
		Clear();
		xRange = new Vector2(xMin, xMax);

		// There is always at least one cloud; 5 per 1024 over 0 to 2048 gives 10 clouds 204.8
		// apart, the first centred at 102.4.
		int cClouds = Mathf.Max(1, (int)(cloudCountPer1024*(xMax-xMin)/1024));
		float dPosCloud = (xRange.y-xRange.x)/cClouds;
		for (int i = 0; i < cClouds; ++i)
		{
			//	Create
			GameObject goCloud = new GameObject("cloud",typeof(SpriteRenderer));
			Transform xfmCloud = goCloud.transform;
			xfmCloud.position = new Vector3(xRange.x + (0.5f + i)*dPosCloud, UnityEngine.Random.Range(yRange.x,yRange.y),UnityEngine.Random.Range(zRange.x,zRange.y));
			xfmCloud.SetParent(transform, true);

			Cloud c = default(Cloud);

			c.xfm = xfmCloud;
			c.sprend = goCloud.GetComponent<SpriteRenderer>();
			if (shootableClouds)
			{
				c.shtable = goCloud.AddComponent<Shootable>();
				// A per-iteration copy, so each handler reports its own cloud index.
				int iCloud = i;
				c.shtable.onShoot += (v) => OnShootCloud(iCloud);
			}
			else
			{
				c.shtable = null;
			}
			c.speed = UnityEngine.Random.Range(speedRange.x, speedRange.y);
			c.isSmall = false;
			// float.MaxValue marks no pending pop.
			c.tProcessShot = float.MaxValue;

			aryCloud.Add(c);
			ChooseSprite(i);
		}
	}

	void Awake()
	{
		if (initSelf)
		{
			Init(xRange.x, xRange.y);
		}
	}

	void Update()
	{
		float dT = ClockState.Dt(ClockState.Clock.World);
		if (dT <= 0f)
			return;

		double tWorld = ClockState.T(ClockState.Clock.World);

		for (int i = 0; i < aryCloud.Count; ++i)
		{
			// Get and update cloud position
			Cloud cl = aryCloud[i];

			// cl is a copy, but xfm is a Transform reference, so moving it needs no write-back.
			Vector3 posCloudNext = cl.xfm.position + cl.speed * Vector3.right * dT;
			if (cl.tProcessShot <= tWorld)
			{
				//	Spawn particles
				if ((!cl.isSmall) && (bigCloudParticles != null))
				{
					SpriteParticle sprpart = (SpriteParticle)Instantiate(bigCloudParticles);

					Vector3 posSpawn = posCloudNext;
					Bounds boundsSprite = cl.sprend.sprite.bounds;

					sprpart.spawnBoxMin = Vector3.zero;
					sprpart.spawnBoxMax = boundsSprite.size;
					sprpart.transform.position = posSpawn;
				}

				//	Remove from view by driving off screen (so no visual jerkiness)
				posCloudNext.x = xRange.y+1f;

				SoundPlayer.instance.PlaySound(!cl.isSmall ? bigCloudHitSound : smallCloudHitSound);
			}

			if (posCloudNext.x > xRange.y)
			{
				//	Reset to left
				ResetCloud(i);
			}
			else
			{
				cl.xfm.position = posCloudNext;
			}
		}
	}

	void ResetCloud(int iCloud)
	{
		Cloud cloud = aryCloud[iCloud];

		Vector3 posCloudCur = cloud.xfm.position;
		posCloudCur.x = xRange.x;
		cloud.xfm.position = posCloudCur;

		// Wrapping cancels any pending pop and keeps the cloud's y and z.
		cloud.tProcessShot = float.MaxValue;

		aryCloud[iCloud] = cloud;
		ChooseSprite(iCloud);
	}

	void ChooseSprite(int iCloud)
	{
		Cloud cloud = aryCloud[iCloud];

		int iSprite = iSpriteRandom;
		cloud.sprend.sprite = Spr(iSprite);
		cloud.isSmall = (iSprite < spritesSmall.Length);


		// Written back before the shootable is touched; the collision triangles follow the new
		// sprite, and a null sprite disables shooting.
		aryCloud[iCloud] = cloud;

		if (cloud.shtable != null)
		{
			if (cloud.sprend.sprite == null)
			{
				cloud.shtable.enabled = false;
			}
			else
			{
				cloud.shtable.enabled = true;
				cloud.shtable.SetTriangles(cloud.sprend.sprite.vertices, cloud.sprend.sprite.triangles, Vector3.one);
			}
		}
	}

	void OnShootCloud(int iCloud)
	{
		if ((aryCloud == null) || (iCloud < 0) || (iCloud >= aryCloud.Count))
			return;

		Cloud cloud = aryCloud[iCloud];

		double tWorld = ClockState.T(ClockState.Clock.World);
		double tUpdateShot = tWorld + shotDelay;
		// Keeps the earliest pending pop: a hit at 10 with delay 2 pops at 12, and a second hit at
		// 11 does not push it to 13.
		if (tUpdateShot < cloud.tProcessShot)
			cloud.tProcessShot = tUpdateShot;

		aryCloud[iCloud] = cloud;
	}
}

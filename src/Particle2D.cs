/*
 * Runs a fixed pool of 2D particles and rebuilds a quad mesh from them every Update. The trigger
 * methods decide whether dead slots may be refilled; spawns draw on an accumulator fed by
 * spawnRate, and live particles move in world space under drag and acceleration. With
 * unspawnOnUntrigger the object destroys itself once triggered, stopped and empty.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class Particle2D : MonoBehaviour
{
	public int			maxParticles = 25;
	public bool			orientationFromStartAngle;
	public float		spawnRate = 5;
	public float		lifetime = 1;
	public float		fadeInTime = 0.25f;
	public float		fadeOutTime = 0.25f;
	public float		drag;
	public Vector2		spawnBoxMin = Vector2.one * -0.5f;
	public Vector2		spawnBoxMax = Vector2.one *  0.5f;
	public Vector2		startAngleRange = Vector2.up;
	public Vector2		startSpeedRange = Vector2.one;
	public Vector2		orientationRange = Vector2.zero;
	public Vector2		acceleration = Vector2.zero;
	public float		size = 0.1f;

	Mesh				m_mesh;
	Part[]				m_aPart;
	int					m_cPart;
	float				m_gSpawnAccum;
	bool				m_fTriggered;
	bool				m_fWasTriggered;
	Vector3[]			m_aPos;
	Color[]				m_aCol;
	Vector2[]			m_aUv;
	int[]				m_aiPos;

	public Color color = Color.white;

	public bool triggerOnSpawn;
	public float triggerOnSpawnTimeout = -1;
	float m_tUntrigger = -1;
	public bool unspawnOnUntrigger;
	public bool preloadOnTrigger;
	Vector2 m_vInherit = Vector2.zero;

	public float groundY;
	/// <summary>
	/// Uses the count from the last Update, so it stays true while old particles finish after
	/// Untrigger.
	/// </summary>
	public bool isRunning { get { return m_fTriggered || m_cPart > 0; } }

	public void Trigger()
	{
		if (!m_fTriggered && preloadOnTrigger)
		{
			// Preloading grants half a lifetime's worth of spawns: spawnRate 5 and lifetime 1 give
			// 2.5, enough for two spawns in the next Update.
			m_gSpawnAccum = spawnRate * lifetime * 0.5f;
		}
		m_fTriggered = true;
		m_fWasTriggered = true;
		m_tUntrigger = -1;
		m_vInherit = Vector2.zero;
	}

	public void TriggerTimed(float dT)
	{
		TriggerTimed(dT, Vector2.zero);
	}

	public void TriggerTimed( float dT, Vector2 vInherit )
	{
		if (!m_fTriggered && preloadOnTrigger)
		{
			m_gSpawnAccum = spawnRate * dT;
		}
		m_fTriggered = true;
		m_fWasTriggered = true;
		// The stop time only moves later, so overlapping timed triggers extend the burst; Trigger
		// and Untrigger reset it to -1, meaning no timed stop.
		m_tUntrigger = Mathf.Max( m_tUntrigger, Time.time+dT );
		m_vInherit = vInherit;
	}

	public void Untrigger()
	{
		m_fTriggered = false;
		m_tUntrigger = -1;
	}

	void Start()
	{
		m_mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = m_mesh;
		
		if(triggerOnSpawn)
		{
			if (triggerOnSpawnTimeout >= 0 )
			{
				TriggerTimed(triggerOnSpawnTimeout);
			}
			else
			{
				Trigger();
			}
		}
	}

	void Update()
	{
		if( maxParticles <= 0 )
		{
			m_aPart = null;
			return;
		}

		//fill/realloc the parts array
		if (m_aPart == null || maxParticles != m_aPart.Length)
		{
			int cPartOld = m_aPart != null ? m_aPart.Length : 0;
			Part[] aPartOld = new Part[maxParticles];
			if (cPartOld > 0)
			{
				System.Array.Copy(m_aPart, aPartOld, Mathf.Min(maxParticles, cPartOld));
			}
			m_aPart = new Part[maxParticles];
			
			//fill rest with default particles
			if (cPartOld < maxParticles)
			{
				// Slots from the old length up get Part.None, whose start time of negative
				// infinity marks them dead.
				Part partDefault = Part.None; //Particle with initial conditions that say don't render
				for (int irepl = cPartOld; irepl < maxParticles; ++irepl)
				{
					m_aPart[irepl] = partDefault;
				}
			}
		}

		m_cPart = 0;

		float	tNow = Time.time;

		float	dT = Time.deltaTime;
		// A particle is alive while its t0 is at or after tLimit, that is, while it is younger
		// than lifetime.
		float	tLimit = tNow - lifetime;

		// turn ourselves off
		if (m_tUntrigger >= 0 && tNow >= m_tUntrigger)
		{
			m_fTriggered = false;
		}

		// Fractions carry over: at spawnRate 5 and 60 frames a second, one slot refills about
		// every twelve frames. Credit is spent on dead slots even when untriggered, so it does not
		// pile up while idle.
		m_gSpawnAccum += spawnRate * dT;

		Vector2	dvAccel = acceleration * dT;
		// move each alive particle
		for( int ipart=0; ipart<m_aPart.Length; ++ipart )
		{
			Part	partWalk = m_aPart[ipart];

			//don't let things stay underground
			if (partWalk.t0 >= tLimit && partWalk.pos.y < groundY)
			{
				// A live particle below groundY is aged past tLimit, which kills it now and frees
				// its slot for a spawn in the same pass.
				partWalk.t0 = tLimit - 1;
				m_aPart[ipart] = partWalk;
			}

			if( partWalk.t0 < tLimit )
			{
				if( m_gSpawnAccum > 1 )
				{
					--m_gSpawnAccum;

					if( m_fTriggered )
					{
						++m_cPart;

						Vector3	posLocal;
						posLocal.x = Random.Range( spawnBoxMin.x, spawnBoxMax.x );
						posLocal.y = Random.Range( spawnBoxMin.y, spawnBoxMax.y );
						posLocal.z = 0;
						// Spawn points are picked in the local box but stored in world space, so
						// later emitter movement does not drag live particles along.
						partWalk.pos = transform.TransformPoint( posLocal );

						float	startAngle = Random.Range( startAngleRange.x, startAngleRange.y ) * Mathf.Deg2Rad;
						float	startSpeed = Random.Range( startSpeedRange.x, startSpeedRange.y );
						partWalk.v.x = Mathf.Cos( startAngle ) * startSpeed;
						partWalk.v.y = Mathf.Sin( startAngle ) * startSpeed;
						partWalk.v += m_vInherit;
						if(orientationFromStartAngle)
						{
							// Maps the launch direction onto the quad rotation; a start angle of
							// 90 degrees gives rad 0.
							partWalk.rad = Mathf.PI/2.0f - startAngle;
						}
						else
						{
							partWalk.rad = Random.Range( orientationRange.x, orientationRange.y ) * Mathf.Deg2Rad;
						}
						partWalk.t0 = tNow;

						m_aPart[ipart] = partWalk;
					}
				}
			}
			else
			{
				// graphicize alive particles

				// Special drag
				float	vMag = partWalk.v.magnitude;
				// Drag scales with speed and applies per frame, not per second: drag 0.01 at speed
				// 50 gives 0.5, halving the velocity; above 1 the velocity is zeroed.
				float	dragMag = drag * vMag;

				if( dragMag > 1.0f )
				{
					partWalk.v = Vector2.zero;
				}

				partWalk.v *= 1.0f - dragMag;
					

				// roughly this is a = F/m; v = a*dT.. this isn't "real" life physics
				// add force independant of mass and drag, matching F/dT
				partWalk.v += dvAccel;
				
				// v = dX/dT; X = v*dT
				// move the particle
				partWalk.pos += (Vector3)partWalk.v * dT;

				// Moved particles and new spawns both count toward m_cPart, which sizes the index
				// array below.
				++m_cPart;

				m_aPart[ipart] = partWalk;
			}
		}

		// Destruction needs at least one earlier trigger, so an emitter that never fired survives
		// empty.
		if( m_cPart == 0 && unspawnOnUntrigger && !m_fTriggered && m_fWasTriggered )
		{
			Destroy( gameObject );
			return;
		}

		// create mesh
		
		// POS, UVS for a quad per particle
		Vector2	ptHalfSizeBase = Vector2.one * size * 0.5f;
		// Corners run (-h,-h), (-h,h), (h,h), (h,-h) with h half of size, matching the order of
		// aUv.
		Vector2[]	ptHalfSize = new Vector2[4]{-ptHalfSizeBase,ptHalfSizeBase,ptHalfSizeBase,ptHalfSizeBase};
		ptHalfSize[1].x = -ptHalfSize[1].x;
		ptHalfSize[3].y = -ptHalfSize[3].y;
		Vector2[]	aUv = new Vector2[4]{new Vector2(0,0),new Vector2(0,1),new Vector2(1,1),new Vector2(1,0)};
		m_mesh.Clear();

		if( m_aPos == null || m_aPos.Length != maxParticles*4 )
		{
			// Vertex buffers hold 4 per possible particle and are reallocated when maxParticles changes.
			m_aPos = new Vector3[maxParticles*4];
			m_aCol = new Color[maxParticles*4];
			m_aUv = new Vector2[maxParticles*4];
		}
		// Only the index array follows the live count; vertex arrays keep four entries per pool
		// slot, and unused tail entries are never indexed.
		if( m_aiPos == null || m_aiPos.Length != m_cPart*4 )
		{
			m_aiPos = new int[m_cPart*4];
		}

		int	ipt=0;
		
		for( int ipart=0; ipart<m_aPart.Length; ++ipart )
		{
			Part	partWalk = m_aPart[ipart];

			if( partWalk.t0 < tLimit )
			{
				continue;
			}

			// attenuate particle
			Color		colPart = color;

			float	ageIn = tNow - partWalk.t0;
			if( ageIn < fadeInTime )
			{
				colPart.a = ageIn / fadeInTime;
			}

			float	ageOut = lifetime - ageIn;
			if( ageOut < fadeOutTime )
			{
				// The fade-out runs second and wins: with lifetime 1 and fadeOutTime 0.25, a
				// particle aged 0.9 gets alpha 0.4.
				colPart.a = ageOut / fadeOutTime;
			}

			//draw quad as two tris, rotationally

			//generate forward and side vector for projecting the quad
			Vector2 vecForward = new Vector2(Mathf.Cos(partWalk.rad),Mathf.Sin(partWalk.rad));
			Vector2 vecSide = new Vector2(-vecForward.y,vecForward.x);
			
			//build points in 2d projected into 3d world coords
			for( int icorner=0; icorner<4; ++icorner )
			{
				Vector2		ptHalfSizePart = ptHalfSize[icorner];
				
				// Rotates each corner offset by rad; at rad 0 forward is (1,0) and side is (0,1),
				// leaving the offset unchanged.
				float dx = Vector2.Dot(ptHalfSizePart,vecForward);
				float dy = Vector2.Dot(ptHalfSizePart,vecSide);
				m_aPos[ipt] = partWalk.pos + new Vector3(dx,dy,0);
				m_aUv[ipt] = aUv[icorner];
				m_aCol[ipt] = colPart;

				m_aiPos[ipt] = ipt;

				++ipt;
			}
		}
		
		// transform points from world->local space
		Transform	trans = transform;
		// Vertices were built in world space and are moved into the emitter's local space, since
		// the mesh renders with its transform.
		for (ipt -= 1; ipt >= 0; --ipt)
        {
            m_aPos[ipt] = trans.InverseTransformPoint(m_aPos[ipt]);
        }

		// write mesh data
		m_mesh.vertices = m_aPos;
		m_mesh.uv = m_aUv;
		m_mesh.colors = m_aCol;
		m_mesh.SetIndices( m_aiPos, MeshTopology.Quads, 0 );
	}

	struct Part
	{
		public static Part None = new Part
		{
			pos = Vector3.zero,
			v = Vector2.zero,
			rad = 0,
			t0 = float.NegativeInfinity
		};
		public Vector3		pos;
		public Vector2		v;
		public float		rad;
		public float		t0;
	}
	void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		DrawGizmo();
	}
	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		DrawGizmo();
	}
	/// <summary>
	/// Outlines the spawn box in the editor from its transformed centre and two half-diagonals.
	/// </summary>
	void DrawGizmo()
	{
		Vector3	diagLocal = spawnBoxMax - spawnBoxMin;
		Vector3	posMidLocal = (Vector3)spawnBoxMin + diagLocal*0.5f;
		Vector3	posMid = transform.TransformPoint( posMidLocal );
		Vector3	pt1 = diagLocal * 0.5f;
		Vector3	pt2 = pt1;
		pt2.x = -pt2.x;
		pt1 = transform.TransformVector(pt1);
		pt2 = transform.TransformVector(pt2);

		Gizmos.DrawLine(posMid + pt1, posMid + pt2);
		Gizmos.DrawLine(posMid + pt1, posMid - pt2);
		Gizmos.DrawLine(posMid - pt1, posMid - pt2);
		Gizmos.DrawLine(posMid - pt1, posMid + pt2);
	}
}

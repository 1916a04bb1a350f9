using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

[ExecuteInEditMode]
public class PathMaker : MonoBehaviour
{
	public Vector2 start;
	public Vector2 end;
	public Transform stepPrefab;
	[Range(1.0f, 50.0f)]
	public float stepRate = 2.0f;
	[Range(0.0f, 100.0f)]
	public float sideOffset = 1.0f;
	public float stepSize = 10.0f;
	[Range(0.0f, 1.0f)]
	public float wanderPerStep = 0.0f;
	[Range(0.0f, 10.0f)]
	public int smoothIterations = 1;

	public float scale { get; set; }
	private float scaledStepSize { get => stepSize * scale; }
	private float scaledSideOffset { get => sideOffset * scale; }

	[Range(0.0f, 1.0f)]
	public float stopPoint = 1.0f;
	public string moveSound;

	Rando m_rando;
	List<Vector3> m_aryPos = new List<Vector3>();
	List<Transform> m_aryXfm = new List<Transform>();
	bool m_fDirty = true;

	float m_dTAccum;
	int m_iPosMeasureStart;
	SoundPlayer.SoundHandle m_sndhMove;

	/// <summary>
	/// Interpolates angles along the shorter arc: the difference is wrapped into [-PI, PI] so 350
	/// to 10 degrees passes through 0, not 180.
	/// </summary>
	static float RadLerp(float rad0, float rad1, float u)
	{
		float dRad = rad1-rad0;

		if (dRad < -Mathf.PI)
			dRad += Mathf.PI*2.0f;
		else if (dRad > Mathf.PI)
			dRad -= Mathf.PI*2.0f;

		return rad0 + dRad*u;
	}

	public Vector2 posCur	{
		get {
			if (m_aryPos != null && m_aryPos.Count > 0)
				{
				// Position is measured in samples: m_dTAccum times stepRate, clamped to the stop
				// time, with the fraction used to blend between neighbouring samples.
				float positionRaw = Mathf.Min(m_dTAccum, dTToStopPoint) * stepRate;
				int iPos = Mathf.FloorToInt(positionRaw);

				if (iPos >= m_aryPos.Count)
					return m_aryPos[m_aryPos.Count - 1];
				else if (iPos <= 0)
					return m_aryPos[0];
				else
					return Vector3.Lerp(m_aryPos[iPos-1], m_aryPos[iPos], positionRaw - iPos);
				}

			return start;
			}
		}

	public void Clear()
	{
		m_aryPos.Clear();
		m_aryXfm.Clear();
		// Start measuring distance at start of next path
		m_iPosMeasureStart = 0;
		for (int iChild = transform.childCount - 1; iChild >= 0; --iChild)
		{
			var child = transform.GetChild(iChild);

			if (child.hideFlags == HideFlags.DontSave)
			{
				child.SetParent(null);
				Destroy(child.gameObject);
			}
		}
	}

	public void FadeCurrentHoofprints()
	{
		for (int iChild = transform.childCount - 1; iChild >= 0; --iChild)
		{
			var child = transform.GetChild(iChild);

			if (child.hideFlags == HideFlags.DontSave)
			{
				var hoofprint = child.GetComponent<Hoofprint>();
				if (hoofprint != null)
				{
					hoofprint.FadeAway(-1.0f);
				}
			}
		}
	}

	void Start()
	{
		m_dTAccum = 0.0f;
	}

	public void GoTo(Vector2 pos)
	{
		start = pos;
		end = pos;
		m_fDirty = true;
	}

	/// <summary>
	/// Limt our current path to no more than the current stop point
	/// </summary>
	void CapCurrentPath()
	{
		if (m_aryPos.Count > 0)
		{
			// Same sample index that dTToStopPoint uses, so the cut falls where growth would have
			// stopped; everything past it is dropped and the next segment starts from that sample.
			int iSamplePrev = m_iPosMeasureStart + Mathf.FloorToInt((m_aryPos.Count - m_iPosMeasureStart) * stopPoint);
			int iSample = Mathf.Min(m_aryPos.Count, iSamplePrev);

			if (iSample < m_aryPos.Count)
			{
				start = m_aryPos[iSample];
				m_aryPos.RemoveRange(iSample, m_aryPos.Count - iSample);
			}
			else
			{
				start = m_aryPos[m_aryPos.Count-1];
			}

			// Later stopPoint values apply only to samples added after this index.
			m_iPosMeasureStart = iSample;
		}
		else
		{
			m_iPosMeasureStart = 0;
		}
	}


	public enum Arc {
		None,	// Direct path
		Out,	// Path flows away from the baseline
		In		// Path flows toward the baseline
	};

	public void PathTo(Vector2 pos, float uStop, Arc arc = Arc.None)
	{
		CapCurrentPath();

		end = pos;
		// get a list of points to extend the path
		m_aryPosExtend = (arc == Arc.None) ? PathFindMap.AryposFindPath(posCur, end) : null;
		stopPoint = uStop;
		m_fDirty = true;
		m_arc = arc;

		// Calc our path extents
		Vector2 posMin = Vector2.Min(start, end);
		Vector2 posMax = Vector2.Max(start, end);

		if (m_aryPos != null)
		{
			for (int i = 0; i < m_aryPos.Count; i++)
			{
				var pos2 = m_aryPos[i];
				posMin = Vector2.Min(posMin, pos2);
				posMax = Vector2.Max(posMax, pos2);
			}
		}

		if (m_aryPosExtend != null)
		{
			for (int i = 0; i < m_aryPosExtend.Count; i++)
			{
				var pos2 = m_aryPosExtend[i];
				posMin = Vector2.Min(posMin, pos2);
				posMax = Vector2.Max(posMax, pos2);
			}
		}

		this.posMin = posMin;
		this.posMax = posMax;
	}
	List<Vector2> m_aryPosExtend;
	Arc m_arc;
	public Vector2 posMin { get; private set; }
	public Vector2 posMax { get; private set; }

	public void ContinuePath(float uStop)
	{
		// Only ever extends the visible fraction; a smaller value is ignored.
		stopPoint = Mathf.Max(uStop, stopPoint);
	}

	public void CompletePath()
	{
		stopPoint = 1.0f;
	}

	public float rdT { get; private set;}

	private void OnDestroy()
	{
		if (m_sndhMove != null) {
			m_sndhMove.Stop ();
			m_sndhMove = null;
		}
	}

	void Update()
	{
		if (m_fDirty)
			{
			m_fDirty = false;
			Populate();
			}

		this.rdT = 1.0f;
		if (Controls.dev.GetKey(KeyCode.LeftShift) ||
			Controls.dev.GetKey(KeyCode.RightShift))
			{
			this.rdT *= 10.0f;
			}

		float dTStop = dTToStopPoint;
		float dT = ClockState.Dt(ClockState.Clock.Dialog) * rdT;

		// Never runs past the stop time, so a later PathTo or ContinuePath resumes from where the
		// last print stopped.
		m_dTAccum = Mathf.Min(m_dTAccum + dT, dTStop);

		int itargetHoofprint = (int)(m_dTAccum * stepRate);

		// Removes surplus prints when the target count drops, for instance after the path is
		// cleared or shortened.
		while (m_aryXfm.Count > itargetHoofprint)
			{
			Transform xfm = m_aryXfm[m_aryXfm.Count-1];

			if (xfm != null)
				Destroy(xfm.gameObject);

			m_aryXfm.RemoveAt(m_aryXfm.Count-1);
			}

		// Sound handling
		if (m_aryXfm.Count < itargetHoofprint || m_dTAccum < dTStop)
		{
			if (m_sndhMove == null && !string.IsNullOrEmpty(moveSound))
			{
				m_sndhMove = SoundPlayer.instance.SndhCreate(moveSound);
				m_sndhMove.isUI = true;
				m_sndhMove.PlayLooped();
			}
		}
		else
		{
			if (m_sndhMove != null)
			{
				m_sndhMove.Release(fForceStop:true);
				m_sndhMove = null;
			}
		}

		while (m_aryXfm.Count < itargetHoofprint)
			SpawnHoofprint(m_aryXfm.Count);
	}

	public bool isIdle
	{
		get {
			// We aren't idle if we don't have a valid path
			if (m_fDirty)
				return false;

			float dTStop = dTToStopPoint;
			if (m_dTAccum >= dTStop)
				return true;

			return false;
		}
	}

	public float dTLeft	{
		get {
			if (m_fDirty)
				return float.MaxValue;

			float dTStop = dTToStopPoint;
			return Mathf.Max(0.0f, dTStop - m_dTAccum);
			}
		}

	/// <summary>
	/// Time at which growth halts: one sample per 1/stepRate seconds, counting only the fraction
	/// stopPoint of samples added since m_iPosMeasureStart. Example: start 10, 30 samples,
	/// stopPoint 0.5, stepRate 2 gives (10+10)/2 = 10 seconds.
	/// </summary>
	float dTToStopPoint	{
		get {
			return (m_iPosMeasureStart + Mathf.Floor((m_aryPos.Count - m_iPosMeasureStart) * stopPoint)) / Mathf.Max(stepRate, 0.000001f);
			}
		}

	void Populate()
	{
		stepSize = Mathf.Max(stepSize, 1.0f);

		if (m_rando == null)
			m_rando = new Rando();

		// Seeding from the instance ID makes the wander the same every time the path is rebuilt
		// for this object.
		m_rando.Seed((uint)gameObject.GetInstanceID());

		var aryPosNew = new List<Vector3>();

		if (m_aryPosExtend != null)
			{
			GeneratePointsOnPath(m_aryPosExtend, aryPosNew);
			m_aryPosExtend = null; // forget - we've used them
			}
		else
			{
			var v = (end - start);
			// Start and end nearly equal: nothing is generated and m_aryPos is left as it was.
			if (v.sqrMagnitude < 0.1f)
				return;

			GeneratePointsLinear(aryPosNew);

			PathFindMap.GAdjustPath(aryPosNew);
			// Now we are going to extend our path to start from the final position
			if (aryPosNew.Count < 2 ||
				((Vector2)aryPosNew[aryPosNew.Count-1] - end).sqrMagnitude > 1.0f*1.0f)
				{
				var aryPosExtend = PathFindMap.AryposFindPath(aryPosNew[aryPosNew.Count-1], end);
				if (aryPosExtend != null)
					{
					for (int i = 1; i < aryPosExtend.Count; i++)
						aryPosNew.Add(aryPosExtend[i]);
					}
				}

			SmoothPath(aryPosNew);
			}

		PlaceHoofPoints(aryPosNew);

		// Only the newly generated points are appended, so a capped path grows without disturbing
		// prints already placed.
		m_aryPos.AddRange(aryPosNew);
	}

	void SpawnHoofprint(int iPos)
	{
		float dRad;

		var posTarget = m_aryPos[iPos];
		dRad = posTarget.z;
		// Turns the heading by a quarter turn to get the sideways direction for the offset and to
		// orient the prefab.
		dRad -= (float)Mathf.PI / 2.0f;
		Vector2 sideOffset;
		sideOffset.x = Mathf.Cos(dRad) * scaledSideOffset;
		sideOffset.y = Mathf.Sin(dRad) * scaledSideOffset;
		// Alternates sides for even and odd prints, giving a left-right gait.
		if ((iPos % 2) == 0)
			sideOffset = -sideOffset;

		var xfmStep = Instantiate(stepPrefab);
		m_aryXfm.Add(xfmStep);
		xfmStep.SetParent(transform, false);
		// DontSave marks prints as owned by this component; Clear and FadeCurrentHoofprints touch
		// only children with exactly this flag.
		xfmStep.gameObject.hideFlags |= HideFlags.DontSave;

		Vector2 pos = m_aryPos[iPos];

		pos += sideOffset;

		xfmStep.localPosition = pos;
		xfmStep.localRotation = Quaternion.AngleAxis((dRad * Mathf.Rad2Deg), Vector3.forward);
		xfmStep.localScale = xfmStep.localScale * scale;
	}

	void GeneratePointsLinear(List<Vector3> aryPosOut)
	{
		var v = (end - start);
		float diff = v.magnitude;
		v /= diff;

		Vector2 vPerpendicular = new Vector2(-v.y, v.x);
		float dRaw = 0.0f;
		float dRange = wanderPerStep * diff;

		// Stops half a step short of the end so the explicitly added end point is never crowded by
		// a near-duplicate.
		for (float d = 0.0f; d < diff - (scaledStepSize* 0.5f); )
		{
			float dSideway;

			switch (m_arc)
			{
			default:
				dSideway = 0.0f;
				break;
			case Arc.Out:
			case Arc.In:
				float u = d/diff;
				if (m_arc == Arc.Out)
					u = 1.0f-u;
				// Arc offset is sin(a)*sin^2(a/2)*diff/2 with a = acos(2u-1); it is zero at both
				// ends and leans toward one end, which Out flips by reversing u.
				float dAngle = Mathf.Acos(2.0f*u - 1.0f);
				dSideway = Mathf.Sin(dAngle*0.5f);
				dSideway = Mathf.Sin(dAngle)*dSideway*dSideway;
				dSideway *= diff*0.5f;
				break;
			}

			aryPosOut.Add(start + v * d + vPerpendicular * (dSideway+dRaw));
			d += scaledStepSize;

			// make this nicely random controlled by a "wanderly iness" param
			float uOffset = m_rando.NRand(1000) * 0.001f;
			float dOffset  = Mathf.Lerp(-dRange, dRange, uOffset);

			// then limit how far we can deviate based on our distance from the line start and end
			// (we can deviate a lot in the middle, but almost not at all near the ends)

			// get distance from path ends
			float dSideLen = diff*0.5f - Mathf.Min(d, diff-d);
			float dVerticalLen = Mathf.Sqrt((diff*diff*0.25f)-(dSideLen*dSideLen));
			float dMovableRange = (dRange - (dVerticalLen - Mathf.Abs(dRaw)));

			if (dMovableRange > 0.0f)
				{
				if (dRaw < 0.0f)
					dOffset += dMovableRange;
				else
					dOffset -= dMovableRange;
				}

			dRaw += dOffset;
		}
		aryPosOut.Add(end);
	}

	void GeneratePointsOnPath(List<Vector2> aryPosIn, List<Vector3> aryPosOut)
	{
		// We are asked to follow a path, so just take the path verbatim.
		for (int i = 0; i < aryPosIn.Count; i++)
			aryPosOut.Add(aryPosIn[i]);
	}

	void SmoothPath(List<Vector3> aryPosInOut)
		{
		// Use temp buffers.  It's less allocation churn than allocating a new buffer every time.

		var aryPosA = aryPosInOut;
		var aryPosB = new List<Vector3>(aryPosA);

		for (int j = smoothIterations; j > 0; j--)
			{
			// We transform interior points toward an even distribution
			// taking linear components off each side
			for (int k = aryPosA.Count-2; k >= 0; k--)
				{
				var posA = aryPosA[k];
				var posB = aryPosA[k+1];

				Vector2 vDiff = (posB - posA);
				float diff = vDiff.magnitude;
				vDiff = vDiff * (diff - scaledStepSize)/diff;
				float wA = (k > 0) ? 0.5f : 0.0f;
				float wB = (k < aryPosA.Count-2) ? 0.5f : 0.0f;
				if (wA + wB > 0.0f)
					{
					posA += (Vector3)(vDiff * wA/(wA+wB));
					posB -= (Vector3)(vDiff * wB/(wA+wB));
					}
				aryPosB[k] = posA;
				aryPosB[k+1] = posB;
				}

			// swap buffers
			var ary = aryPosA;
			aryPosA = aryPosB;
			aryPosB = ary;
			}

		if (aryPosA != aryPosInOut)
			{
			aryPosInOut.Clear();
			aryPosInOut.AddRange(aryPosA);
			}
		}

	void PlaceHoofPoints(List<Vector3> aryPosInOut)
	{
		// Place new points along the path to give us precise distance along the path
		// so we can accurately control hoofprint placement over time.

		var aryPosA = aryPosInOut;
		var aryPosB = new List<Vector3>(aryPosA);

		// First we do a pass over it all to calculate the total length
		float dLength = 0.0f;
		Vector3 posPrev = aryPosA[0];
		for (int i = 1; i < aryPosA.Count; i++)
		{
			var posNext = aryPosA[i];
			dLength += (posNext-posPrev).magnitude;
			posPrev = posNext;
		}

		// Next we make a new array of path points placed to the precise velocity we desire for a second pass
		aryPosB.Clear();

		// Half the leftover length goes before the first print, centring the prints on the path.
		// Example: length 35, step 10 gives a first offset of 2.5, then 12.5, 22.5, 32.5.
		float dStepFirst = (dLength - Mathf.Floor(dLength / scaledStepSize) * scaledStepSize) * 0.5f;
		posPrev = aryPosA[0];
		for (int i = 1; i < aryPosA.Count; i++)
		{
			var posNext = aryPosA[i];
			var vDiff = (posNext-posPrev);
			float dLen = vDiff.magnitude;

			for (;dStepFirst < dLen; dStepFirst += scaledStepSize)
				{
				aryPosB.Add(Vector3.Lerp(posPrev, posNext, dStepFirst/dLen));
				}
			// Carries the unused distance into the next segment so spacing stays even across
			// corners.
			dStepFirst -= dLen;

			posPrev = posNext;
		}

		// ensure we don't end up with an empty path
		if (aryPosB.Count == 0)
			{
			aryPosB.Add((aryPosA[0] + aryPosA[aryPosA.Count-1]) * 0.5f);
			}

		var aryTemp = aryPosA;
		aryPosA = aryPosB;
		aryPosB = aryTemp;

		// We now have a list of points, so we're going to make a second pass to calculate a direction for each
		// This will be used to control the facing of the hoofprint when we create it.

		posPrev = aryPosA[0];
		for (int i = 1; i < aryPosA.Count; i++)
		{
			var posNext = aryPosA[i];
			float dRad = Mathf.Atan2(posNext.y - posPrev.y, posNext.x - posPrev.x);
			// The z component holds the heading in radians from this point toward the next; the
			// last point copies its predecessor's.
			posPrev.z = dRad;
			aryPosA[i-1] = posPrev;
			posPrev = posNext;
		}

		var pos = aryPosA[aryPosA.Count-1];
		var posPrev2 = aryPosA[Mathf.Max(0, aryPosA.Count-2)];
		pos.z = posPrev2.z;
		aryPosA[aryPosA.Count-1] = pos;

		// Finally we liner interpolate the direction to give us a bit more natural look
		float dRadPrev = aryPosA[0].z;
		// Each interior heading becomes the angular mean of its own and the previous segment's,
		// softening turns at corners.
		for (int i = 1; i < aryPosA.Count-1; i++)
		{
			var posTemp = aryPosA[i];
			var dRadNext = posTemp.z;

			posTemp.z = RadLerp(dRadPrev, dRadNext, 0.5f);
			aryPosA[i] = posTemp;
			dRadPrev = dRadNext;
		}

		// restore a reference to the original array if it got changed
		if (aryPosA != aryPosInOut)
			{
			aryPosInOut.Clear();
			aryPosInOut.AddRange(aryPosA);
			}
	}

	void OnDrawGizmos()
	{
		if (m_aryPos != null && m_aryPos.Count > 0)
			{
			Gizmos.color = Color.blue;
			var posA = transform.TransformPoint(m_aryPos[0]);
			for (int i = 1; i < m_aryPos.Count; i++)
			{
				var posB = transform.TransformPoint(m_aryPos[i]);
				Gizmos.DrawLine(posA, posB);
				posA = posB;
			}

			Gizmos.color = Color.black;
			Gizmos.DrawWireSphere(transform.TransformPoint(start), 10.0f);
			Gizmos.color = Color.red;
			Gizmos.DrawWireSphere(transform.TransformPoint(end), 10.0f);
			}
	}
}

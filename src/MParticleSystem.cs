/*
 * Particle system settings stored as MData string values, with accessors that parse
 * comma-separated numbers and fall back to a default the caller passes. Burst settings are parsed
 * lazily into two cached fields that isBurst, burstCount and burstTime share.
 */
using UnityEngine;
using System;
using System.Collections.Generic;		// necessary for Dictionary

public class MParticleSystem : MData
{
	/// <summary>
	/// Burst particle count and time from "burst"; a count of 0 means not yet parsed or no burst,
	/// so FEnsureBurst parses again on every call while it stays 0.
	/// </summary>
	int m_cPartBurst;
	float m_dTBurst;

	public MParticleSystem(string id, Dictionary<string,string> dict)
	: base(MData.Category.PARTICLE_SYSTEM, id, dict)
	{
	}

	public bool isBeam
	{
		get { return GetBool("beam"); }
	}

	public Vector3 SpawnBoxMin(Vector3 def)
	{
		return GetVector3("spawnBoxMin", def);
	}

	public Vector3 SpawnBoxMax(Vector3 def)
	{
		return GetVector3("spawnBoxMax", def);
	}

	public Vector2 StartAngleRange(Vector2 def)
	{
		return GetVector2("startAngleRange", def);
	}

	public Vector2 StartSpeedRange(Vector2 def)
	{
		return GetVector2("startSpeedRange", def);
	}

	public Vector2 OrientationRange(Vector2 def)
	{
		return GetVector2("orientationRange", def);
	}

	public Vector2 StartSpinRange(Vector2 def)
	{
		return GetVector2("startSpinRange", def);
	}
		
	public Vector2 Acceleration(Vector2 def)
	{
		return GetVector2("acceleration", def);
	}

	/// <summary>
	/// "color" holds up to four comma-separated floats for r, g, b, a; channels not given keep the
	/// default's values.
	/// </summary>
	public Color Tint(Color def)
	{
		Color color = def;
		string strTint = GetString("color");
		if (!string.IsNullOrEmpty(strTint))
		{
			string [] aryBits = strTint.Split(',');
			// float.TryParse writes 0 when it fails, so a non-numeric channel becomes 0 instead of
			// keeping the default.
			if (aryBits.Length > 0 && !float.TryParse(aryBits[0], out color.r))
			{
			}
			if (aryBits.Length > 1 && !float.TryParse(aryBits[1], out color.g))
			{
			}
			if (aryBits.Length > 2 && !float.TryParse(aryBits[2], out color.b))
			{
			}
			if (aryBits.Length > 3 && !float.TryParse(aryBits[3], out color.a))
			{
			}
		}
		// The separate alpha setting scales whatever alpha came out above: a of 1 with alpha "0.5"
		// gives 0.5.
		color.a *= alpha;
		return color;
	}

	/// <summary>
	/// 1 when the setting is missing or not a number, so Tint is then left unscaled.
	/// </summary>
	public float alpha
	{
		get
		{
			string strAlpha = GetString("alpha");
			if (string.IsNullOrEmpty(strAlpha))
			{
				return 1.0f;
			}

			float alpha;
			if (float.TryParse(strAlpha, out alpha))
			{
				return alpha;
			}
			return 1.0f;
		}
	}

	/// <summary>
	/// One number fills both components ("2" gives 2,2); two give x and y ("1,3" gives 1,3); any
	/// other count, or any bad number, returns the default unchanged.
	/// </summary>
	public Vector2 GetVector2(string strName, Vector2 def)
	{
		string strValue = GetString(strName);
		if (strValue == null)
		{
			return def;
		}

		string [] aryBits = strValue.Split(',');
		if (aryBits.Length == 1)
		{
			float r;
			if (!float.TryParse(aryBits[0], out r))
			{
				return def;
			}
			return new Vector2(r, r);
		}

		if (aryBits.Length != 2)
		{
			return def;
		}

		Vector2 vec2 = def;
		if (!float.TryParse(aryBits[0], out vec2.x))
		{
			return def;
		}

		if (!float.TryParse(aryBits[1], out vec2.y))
		{
			return def;
		}
		return vec2;
	}

	/// <summary>
	/// Parses up to three components over the default, so "1,2" with default 0,0,5 gives 1,2,5; as
	/// in Tint, a component that fails to parse becomes 0.
	/// </summary>
	public Vector3 GetVector3(string strName, Vector3 def)
	{
		string strValue = GetString(strName);
		if (strValue == null)
		{
			return def;
		}

		string [] aryBits = strValue.Split(',');

		Vector3 vec = def;
		if (aryBits.Length > 0 && !float.TryParse(aryBits[0], out vec.x))
		{
		}
		if (aryBits.Length > 1 && !float.TryParse(aryBits[1], out vec.y))
		{
		}
		if (aryBits.Length > 2 && !float.TryParse(aryBits[2], out vec.z))
		{
		}
		return vec;
	}

	public bool isBurst
	{
		get
		{
			return FEnsureBurst();
		}
	}

	/// <summary>
	/// "burst" is "count,time", so "20,0.5" gives 20 particles over 0.5; a missing or bad time
	/// becomes 0 and a bad count disables the burst.
	/// </summary>
	private bool FEnsureBurst()
	{
		if (m_cPartBurst == 0)
		{
			string strBurst = GetString("burst");
			if (strBurst != null)
			{
				var aryBits = strBurst.Split(',');
				if (Int32.TryParse(aryBits[0], out m_cPartBurst))
				{
					if (aryBits.Length < 2 || !float.TryParse(aryBits[1], out m_dTBurst))
					{
						m_dTBurst = 0.0f;
					}
				}
				else
				{
					m_cPartBurst = 0;
				}
			}
		}
		return (m_cPartBurst > 0);
	}

	public int burstCount
	{
		get
		{
			FEnsureBurst();
			return m_cPartBurst;
		}
	}

	public float burstTime
	{
		get
		{
			FEnsureBurst();
			return m_dTBurst;
		}
	}

	public bool orientationFromVelocity
	{
		get
		{
			return GetBool("orientationFromVelocity", false);
		}
	}

	/// <summary>
	/// Both components default to -1 when the setting is missing or the first number is bad; a
	/// single number fills both, so "3" gives 3,3.
	/// </summary>
	public Vector2 spawnRadius
	{
		get
		{
			Vector2 def = new Vector2(-1.0f, -1.0f);
			string strValue = GetString("spawnRadius");
			if (string.IsNullOrEmpty(strValue))
			{
				return def;
			}

			var aryBits = strValue.Split(',');
			float y;
			if (!float.TryParse(aryBits[0], out y))
			{
				return def;
			}

			def.x = y;
			// A bad second number returns with x already set and y still -1, so "3,x" gives 3,-1.
			if (aryBits.Length > 1 && !float.TryParse(aryBits[1], out y))
			{
				return def;
			}

			def.y = y;
			return def;
		}
	}
}

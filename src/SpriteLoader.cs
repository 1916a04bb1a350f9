using System;
using UnityEngine;

public class SpriteLoader
{
	public static readonly Vector2 PIVOT_PART = new Vector2(0.5f, 0.5f);
	public static readonly Vector2 PIVOT_BOTTOM_CENTER = new Vector2(0.5f, 0.0f);
	public static readonly Vector2 PIVOT_WAA_ELEMENT = new Vector2(0.0f, 0.0f);
	public static readonly Vector2 PIVOT_MELEE_WEAPON_DEFAULT = new Vector2(0.5f, 0.166666f);
	public const int MAX_TEXTURE_SIZE_WITHOUT_COMPLAINING = 2048;

	private const string LOCAL_PATH_PREFIX = "sprites_local/";

	private SpriteLoader()
	{
	}

	private static SpriteLoader instance
	{
		get
		{
			if (s_instance == null) {
				s_instance = new SpriteLoader();
			}
			return s_instance;
		}
	}


	// MARK: interface

	public static void Flush()
	{
		instance.m_cacheSpr.Clear();
	}

	public static Sprite SpriteForName(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_WAA_ELEMENT, false, true);
	}

	public static Sprite SpriteCenterBottomForName(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_BOTTOM_CENTER, false, true);
	}

	public static Sprite SpriteLocalForName(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_WAA_ELEMENT, true, true);
	}

	public static Sprite SpriteCenteredForName(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_PART, false, true);
	}

	public static Sprite SpriteMeleeWeaponForName(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_MELEE_WEAPON_DEFAULT, false, true);
	}

	public static Sprite SpriteParticleForName(string str, float pixelsPerUnit = -1)
	{
		return SpriteCenteredForName(str, pixelsPerUnit);
	}

	public static Sprite SpriteForNameLocalFallback(string str, float pixelsPerUnit = -1)
	{
		// Logging of a missing sprite is turned off only for the centered try, then restored
		// before the local fallback.
		bool fLogMissing = s_fLogMissing; // allow a fallback without complaining about the missing sprite
		s_fLogMissing = false;
		Sprite spr = SpriteCenteredForName(str, pixelsPerUnit);
		s_fLogMissing = fLogMissing;
		if (spr != null) {
			return spr;
		}
		return SpriteLocalForName(str, pixelsPerUnit);
	}

	public static Sprite SpriteLoadPart(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_PART, false, true);
	}

	public static Sprite SpriteLoadRectQuick(string str, float pixelsPerUnit = -1)
	{
		return instance.SpriteForNameInternal(str, pixelsPerUnit, PIVOT_WAA_ELEMENT, false, false);
	}

	public static string StrStripSpriteName(string str)
	{
		// Strip a URL down to just the file name
		str = str.Trim();
		if (str.StartsWith("http")) {
			int i = str.LastIndexOf('/');
			if (i > 0) {
				return str.Substring(i + 1);
			}
		}
		return str;
	}

	public static Sprite SprCrop(Sprite spr, int nPct)
	{
		if (nPct < 0 || nPct > 100) {
			Debug.LogError("SprCrop: cropping sprite [" + spr + "] to " + nPct + "%, shoul dbe between 0 and 100");
			nPct = Mathf.Clamp(nPct, 0, 100);
		}
		Rect rect = spr.rect;
		// Keeps the top nPct percent of the rect; for height 100 and 30 percent, yMin becomes yMax
		// - 30.
		float yMinNew = rect.height * nPct / 100.0f;
		rect.yMin = rect.yMax - yMinNew;
		Vector2 vecPivotNorm = new Vector2(spr.pivot.x / spr.rect.width, spr.pivot.y / spr.rect.height);
		Sprite sprCropped = Sprite.Create(spr.texture, rect, vecPivotNorm, spr.pixelsPerUnit, 0, SpriteMeshType.FullRect);
		return sprCropped;
	}

	public static void Checkpoint()
	{
		instance.m_cacheSpr.Checkpoint();
	}


	struct SpriteMetadata
	{
		public string fullName;
		public string baseName;
		public Vector2 origin;
		public bool normalizeOrigin;
		public bool tightMesh;
	}


	/// <summary>
	/// Rounds toward zero to thousandths for cache keys; 0.166666 becomes 166, so pivots that
	/// differ by less than 0.001 share a sprite.
	/// </summary>
	private static int NSnap(float g)
	{
		return (int)(g * 1000.0f);
	}

	private SpriteMetadata SmdFromData(string strName, Vector2 vecOrigin, bool fTightMesh)
	{
		string strPath = SpriteLoader.StrStripSpriteName(strName);
		string[] aStr = strPath.Split(new char[] { ',' });
		SpriteMetadata smd = new SpriteMetadata();
		if (aStr[0].EndsWith(".png")) {
			smd.baseName = aStr[0].Substring(0, aStr[0].Length - 4);
			smd.fullName = aStr[0];
		} else {
			smd.baseName = aStr[0];
			smd.fullName = aStr[0] + ".png";
		}
		// if we have an origin in the format "{Texture}, 0.5, 0.5" use it for the sprite pivot
		if (aStr.Length < 3) {
			smd.origin = vecOrigin;
			smd.normalizeOrigin = false;
		} else {
			float.TryParse(aStr[1], out smd.origin.x);
			float.TryParse(aStr[2], out smd.origin.y);
			smd.normalizeOrigin = true;
		}
		smd.tightMesh = fTightMesh;
		return smd;
	}

	private Sprite SpriteForNameInternal(string str, float pixelsPerUnit, Vector2 origin, bool fLocalFile, bool fTightMesh)
	{
		if (str == null) {
			return null;
		}
		SpriteMetadata smd = SmdFromData(str, origin, fTightMesh);
		string strCacheName;
		// a bit of hacking (the @ disambiguates the cache name)
		if (fLocalFile) {
			// local files don't care about pixelsPerUnit
			strCacheName = smd.baseName + "@local_file";
			// fall through, we still want to cache the results
		} else {
			if (pixelsPerUnit < 0.0f) {
				// we didn't pass in an override for pixelsPerUnit, make a guess based on the sprite name
				if (str.StartsWith("ph_")) {
					// placeholder sprites are 1 pixel = 1 unit so they cover up the sprites when in "vs mode"
					pixelsPerUnit = 1.0f;
				} else {
					// default 3px = 1 unit for enemy sprites
					pixelsPerUnit = 3.0f;
				}
			}
			// Key layout: base::ppu@x x y, plus "_rect" for full-rect meshes. Pixel origins go in
			// as whole pixels, so 10.7 and 10.2 share one key.
			strCacheName = string.Format("{0}::{1}@{2}x{3}{4}", smd.baseName, NSnap(pixelsPerUnit),
													!smd.normalizeOrigin ? NSnap(smd.origin.x) : (int)smd.origin.x,
													!smd.normalizeOrigin ? NSnap(smd.origin.y) : (int)smd.origin.y,
													!fTightMesh ? "_rect" : string.Empty);
		}
		Sprite spr;
		if (m_cacheSpr.FTryGetFromCache(strCacheName, out spr)) {
			return spr;
		}

		if (fLocalFile) {
			if (TryLoadSprite(smd.baseName, out spr)) {
				m_cacheSpr.AddToCache(strCacheName, spr);
				return spr;
			}
		} else if (TryLoadResourceOrDevCache(smd, pixelsPerUnit, out spr)) {
			m_cacheSpr.AddToCache(strCacheName, spr);
			return spr;
		}

		return null;
	}

	private bool TryLoadSprite(string strBaseName, out Sprite spr)
	{
		spr = null;
		if (String.IsNullOrEmpty(strBaseName)) {
			return false;
		}

		string strPathResources = LOCAL_PATH_PREFIX + strBaseName;
		spr = Resources.Load<Sprite>(strPathResources);

		return spr != null;
	}

	// Given a Texture name, load the texture from the resources directory,
	// then make a Sprite for it. For sprites with the same geometry but a different pivot, we'll make a copy of
	// the old sprite.
	private bool TryLoadResourceOrDevCache(SpriteMetadata smd, float pixelsPerUnit, out Sprite spr)
	{
		spr = null;
		if (String.IsNullOrEmpty(smd.baseName)) {
			return false;
		}

		Texture2D tex = null;

		// See if we have an existing sprite sheet section we can steal the mesh from
		Sprite sprParent = SprLoadResource(smd.baseName);
		// The sprite from resources is reused only when its pixels per unit and pivot match;
		// otherwise a new sprite is built from the whole texture.
		if (sprParent != null && Mathf.Abs(sprParent.pixelsPerUnit - pixelsPerUnit) < 0.0001f) {
			Vector2 vecOriginNormSprite = smd.origin;
			if (smd.normalizeOrigin) {
				vecOriginNormSprite.x = vecOriginNormSprite.x / sprParent.texture.width;
				// Y flips because the origin is measured from the top while the Unity pivot is
				// measured from the bottom.
				vecOriginNormSprite.y = 1.0f - vecOriginNormSprite.y / sprParent.texture.height;
			}
			Vector2 vecPivotDiff = sprParent.pivot - vecOriginNormSprite;
			if (vecPivotDiff.sqrMagnitude < 0.000001f) {
				spr = sprParent;
				return true;
			}
		}

		// We need to load the texture, then create the Sprite from it
		tex = TexLoadResource(smd.baseName);
		if (tex == null) {
			return false;
		}
		Vector2 pivot = smd.origin;
		if (smd.normalizeOrigin) {
			pivot.x = pivot.x / tex.width;
			pivot.y = 1.0f - pivot.y / tex.height;
		}
		tex.wrapMode = TextureWrapMode.Clamp;
		spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, pixelsPerUnit, 0, smd.tightMesh ? SpriteMeshType.Tight : SpriteMeshType.FullRect);
		if (spr == null) {
			return false;
		}

		// Don't change the name!  The animator uses the name in many places
		spr.name = smd.baseName;
		return true;
	}

	private Texture2D TexLoadDownloadPath(string strBaseName)
	{
		return TexLoadPath(strBaseName, ModelLoader.Instance.resourceDownloadPath + "sprites/" + strBaseName + ".png");
	}

	private Texture2D TexLoadPath(string strBaseName, string strLocalFile)
	{
		if (!System.IO.File.Exists(strLocalFile)) {
			return null;
		}
		var fileData = System.IO.File.ReadAllBytes(strLocalFile);
		Texture2D tex = new Texture2D(4, 4);
		tex.anisoLevel = 9;
		bool fLoadImageSuccess = tex.LoadImage(fileData);
		if (fLoadImageSuccess) {
			// Textures over 2048 on a side get the red channel set to full for every pixel, which
			// shows the oversize on screen.
			if (tex.width > MAX_TEXTURE_SIZE_WITHOUT_COMPLAINING || tex.height > MAX_TEXTURE_SIZE_WITHOUT_COMPLAINING) {
				Color[] aClr = tex.GetPixels();
				for (int c = 0, cClr = aClr.Length; c < cClr; c++) {
					Color clr = aClr[c];
					clr.r = 1.0f;
					aClr[c] = clr;
				}
				tex.SetPixels(aClr);
				tex.Apply();
			}
		} else {
			tex = null;
		}
		return tex;
	}

	private Texture2D TexLoadResource(string strBaseName)
	{
		Texture2D tex = Resources.Load<Texture2D>("sprites/" + strBaseName);
		return tex;
	}

	private Sprite SprLoadResource(string strBaseName)
	{
		Sprite spr = Resources.Load<Sprite>("sprites/" + strBaseName);
		return spr;
	}


	private static SpriteLoader s_instance = null;
	private ObjectCache<Sprite> m_cacheSpr = new ObjectCache<Sprite>();

	private static bool s_fLogMissing = true;
	public static bool logSpriteCaches = false;
}

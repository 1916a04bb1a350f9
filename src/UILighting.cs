/*
 * Draws a darkness-lighting overlay while the current Waa is dark. Each LateUpdate renders every
 * LightSource into a screen-sized RenderTexture, as rotated beam quads or scaled radial sprites,
 * and OnPopulateMesh covers this graphic's rect with one quad that samples it through mainTexture.
 * A change in darkness rebuilds the geometry, so the quad exists only while active.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Assertions;

public class UILighting : Graphic
{
	public Material customLightMaterial;
	public Texture lightTexture = Graphic.s_WhiteTexture;

	bool m_fActive;
	RenderTexture m_rt;
	Material m_matLightSource;

	/// <summary>
	/// The Graphic renders the light texture once it exists, otherwise plain white.
	/// </summary>
	public override Texture mainTexture
	{
		get
		{
			if (m_rt == null)
				return Graphic.s_WhiteTexture;

			return m_rt;
		}
	}

	protected override void Awake()
	{
		base.Awake();

		EnsureLightMaterialPrefab();
	}

	void EnsureLightMaterialPrefab()
	{
		if (customLightMaterial == null)
			customLightMaterial = Graphic.defaultGraphicMaterial;
	}

	void LateUpdate()
	{
		bool fDark = Waa.instance != null && Waa.instance.isDark;
		if (m_fActive != fDark)
		{
			m_fActive = fDark;
			// Rebuilds the mesh so OnPopulateMesh can add or remove the quad for the new state.
			UpdateGeometry();
		}

		if (!m_fActive)
			return;

		Camera camera = Camera.main;
		if (camera == null)
		{
			camera = Camera.current;

			if (camera == null)
				return;
		}

		int w = Screen.width;
		int h = Screen.height;

		// Recreates the texture when the screen size changes and calls UpdateMaterial so the
		// graphic samples the new texture.
		if (m_rt == null || m_rt.width != w || m_rt.height != h)
		{
			if (m_rt != null)
				m_rt.Release();

			m_rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
			UpdateMaterial();
		}

		if (!m_rt.IsCreated())
		{
			m_rt.Create();
		}

		RenderTexture.active = m_rt;

		if (m_matLightSource == null)
		{
			// A private copy is made once so the per-light texture, colour and float changes below
			// leave the shared material untouched.
			m_matLightSource = Instantiate(customLightMaterial);
		}

		// The base colour is read once so each light can reuse it with only its own alpha.
		Color colorLight = m_matLightSource.color;

		// Clears the colour buffer to transparent each frame, so only this frame's lights remain.
		GL.Clear(false, true, Color.clear);
		GL.PushMatrix();
		// Pixel coordinates here match the screen points from WorldToScreenPoint.
		GL.LoadPixelMatrix(0, Screen.width, 0, Screen.height);

		foreach (LightSource light in LightSource.lights)
		{
			Vector2 vecPivot = camera.WorldToScreenPoint(light.transform.position);
			int clight = light.LightCount();

			m_matLightSource.SetFloat("_Dither", light.dither);
			m_matLightSource.SetFloat("_Overlay", light.overlay);

			if (clight > 0)
			{
				for (int iLight = 0; iLight < clight; iLight++)
				{
					LightSource.LightInfo li = light.Light(iLight);

					m_matLightSource.mainTexture = li.texture;
					m_matLightSource.color = colorLight.WithAlpha(li.alpha);
					m_matLightSource.SetPass(0);
					// compute a length that's guaranteed to extend past the screen edge no matter the rotation
					float widthMax = Mathf.Max(vecPivot.x, w - vecPivot.x);
					float heightMax = Mathf.Max(vecPivot.y, h - vecPivot.y);
					// Distance from the pivot to the farthest screen corner, stretched so the part
					// past the pivot still reaches it; it expects li.pivot.x below 1. With a
					// 1024x768 screen and pivot at (256, 384), the corner distance is about 858.6,
					// and with pivot.x 0.5 the beam is about 1717 long.
					float lengthMax = Mathf.Sqrt(widthMax * widthMax + heightMax * heightMax) / (1 - li.pivot.x);

					Vector2 vecAcross = Vector3.right * lengthMax;
					Vector2 vecUp = Vector3.up * li.width;
					float angle = li.angle * Mathf.Deg2Rad;

					vecAcross = vecAcross.Rotate(angle);
					vecUp = vecUp.Rotate(angle);

					// Offsets the start so the pivot point of the quad sits on the light's screen
					// position.
					Vector2 vecStart = vecPivot - li.pivot.x * vecAcross - li.pivot.y * vecUp;

					GL.Begin(GL.QUADS);
					{
						GL.TexCoord2(0, 0);
						GL.Vertex(vecStart);

						GL.TexCoord2(0, 1);
						GL.Vertex(vecStart + vecUp);

						GL.TexCoord2(1, 1);
						GL.Vertex(vecStart + vecAcross + vecUp);

						GL.TexCoord2(1, 0);
						GL.Vertex(vecStart + vecAcross);
					}
					GL.End();
				}
			}
			else
			{
				// Radius is given for a 768-pixel-tall screen: a radius of 100 is drawn as 200
				// pixels at a height of 1536.
				float radius = light.radius * Screen.height / 768f;
				Vector2 vecNormalizedRadius = new Vector2(radius, radius);
				Rect r = new Rect(vecPivot - vecNormalizedRadius, vecNormalizedRadius * 2);
				m_matLightSource.color = colorLight.WithAlpha(1);
				Graphics.DrawTexture(r, lightTexture, m_matLightSource, 0);
			}
		}

		GL.PopMatrix();
		GL.Flush();

		RenderTexture.active = null;
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();

		if (!m_fActive)
			return;

		// Builds the rect relative to the pivot: width 200 with pivot x 0.5 spans -100 to 100, and
		// UVs 0 to 1 map the whole render texture onto it.
		Vector2 vStart = new Vector2(0, 0);
		Vector2 vEnd = new Vector2(1, 1);
		vStart.x -= rectTransform.pivot.x;
		vStart.y -= rectTransform.pivot.y;
		vEnd.x -= rectTransform.pivot.x;
		vEnd.y -= rectTransform.pivot.y;
		vStart.x *= rectTransform.rect.width;
		vStart.y *= rectTransform.rect.height;
		vEnd.x *= rectTransform.rect.width;
		vEnd.y *= rectTransform.rect.height;

		vh.AddVert(vStart, color, Vector2.zero);
		vh.AddVert(new Vector2(vEnd.x, vStart.y), color, Vector2.right);
		vh.AddVert(vEnd, color, Vector2.one);
		vh.AddVert(new Vector2(vStart.x, vEnd.y), color, Vector2.up);

		vh.AddTriangle(0, 1, 2);
		vh.AddTriangle(0, 2, 3);
	}
}

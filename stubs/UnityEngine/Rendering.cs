// Engine stand-in: rendering, cameras, screen, physics queries, particles and animators.
// Nothing is drawn. Renderers, materials, textures, sprites and meshes keep their values (meshes
// and pixels for real, since the game reads them back); cameras project with a plain perspective
// and send their render messages each frame;
// physics answers ray and sphere queries against the colliders' world bounds and sends
// OnTriggerEnter when a collider starts to overlap a trigger; an animator plays its controller's
// states and calls their behaviours (without a controller it keeps its parameters and has no states).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Renderer : Component
	{
		static readonly List<string> s_sortingLayers = new List<string> { "Default" };
		Material m_material;
		bool m_fOwnMaterial;

		public bool enabled = true;
		public int sortingLayerID;
		public int sortingOrder;

		public string sortingLayerName {
			get { return sortingLayerID >= 0 && sortingLayerID < s_sortingLayers.Count ? s_sortingLayers[sortingLayerID] : ""; }
			set {
				int i = s_sortingLayers.IndexOf(value);
				if (i < 0) { i = s_sortingLayers.Count; s_sortingLayers.Add(value); }
				sortingLayerID = i;
			}
		}

		/// Reading gives this renderer its own copy of the material it was given, so changing it leaves the shared one alone.
		public Material material {
			get {
				if (!m_fOwnMaterial) {
					m_material = m_material == null ? new Material() : m_material.Copy();
					m_fOwnMaterial = true;
				}
				return m_material;
			}
			set { m_material = value; m_fOwnMaterial = false; }
		}

		public Bounds bounds { get { return Geometry.WorldBounds(transform, localBounds); } }
		internal virtual Bounds localBounds { get { return new Bounds(); } }
	}

	public class SpriteRenderer : Renderer
	{
		public Sprite sprite;
		public Color color = Color.white;
		internal override Bounds localBounds { get { return sprite == null ? new Bounds() : sprite.bounds; } }
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer
	{
		/// No skinned mesh data is loaded here, so the baked mesh is empty.
		public void BakeMesh(Mesh mesh) { mesh.Clear(); }
	}

	public class MeshFilter : Component
	{
		Mesh m_mesh;
		public Mesh mesh { get { if (m_mesh == null) m_mesh = new Mesh(); return m_mesh; } set { m_mesh = value; } }
	}

	public enum MeshTopology { Triangles = 0, Quads = 2 }

	/// One submesh. The arrays are copied in and out, as the engine does.
	public class Mesh : Object
	{
		Vector3[] m_vertices;
		Vector2[] m_uv, m_uv2;
		Color[] m_colors;
		int[] m_indices;
		MeshTopology m_topology;

		public Mesh() { Clear(); }

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public Vector3[] vertices { get { return Copy(m_vertices); } set { m_vertices = Copy(value); } }
		public Vector2[] uv { get { return Copy(m_uv); } set { m_uv = Copy(value); } }
		public Vector2[] uv2 { get { return Copy(m_uv2); } set { m_uv2 = Copy(value); } }
		public Color[] colors { get { return Copy(m_colors); } set { m_colors = Copy(value); } }
		public int[] triangles {
			get { return m_topology == MeshTopology.Triangles ? Copy(m_indices) : new int[0]; }
			set { SetIndices(value, MeshTopology.Triangles, 0); }
		}

		public void Clear()
		{
			m_vertices = new Vector3[0];
			m_uv = m_uv2 = new Vector2[0];
			m_colors = new Color[0];
			m_indices = new int[0];
			m_topology = MeshTopology.Triangles;
		}

		public MeshTopology GetTopology(int submesh) { return m_topology; }
		public void SetIndices(int[] indices, MeshTopology topology, int submesh) { m_indices = Copy(indices); m_topology = topology; }
		public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_indices); }
		public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_vertices); }
		public void GetUVs(int channel, List<Vector2> uvs)
		{
			uvs.Clear();
			if (channel == 0) uvs.AddRange(m_uv);
			else if (channel == 1) uvs.AddRange(m_uv2);
		}
	}

	public class Shader : Object
	{
		internal Shader() { }
		public static Shader Find(string name) { return new Shader { name = name }; }
	}

	public class Material : Object
	{
		Dictionary<string, Vector4> m_props = new Dictionary<string, Vector4>();

		public Shader shader;
		public Color color = Color.white;
		public Texture mainTexture;

		internal Material() { }
		public Material(Shader shader) { this.shader = shader; }

		internal Material Copy()
		{
			var m = (Material)CloneShallow();
			m.m_props = new Dictionary<string, Vector4>(m_props);
			m.name = name + " (Instance)";
			return m;
		}

		public void SetFloat(string name, float value) { m_props[name] = new Vector4(value, 0, 0, 0); }
		public float GetFloat(string name) { Vector4 v; return m_props.TryGetValue(name, out v) ? v.x : 0f; }
		public void SetVector(string name, Vector4 value) { m_props[name] = value; }
		public bool SetPass(int pass) { return true; }
	}

	public enum FilterMode { Point, Bilinear }
	public enum TextureWrapMode { Repeat, Clamp }

	public class Texture : Object
	{
		internal int m_width, m_height;
		public int width { get { return m_width; } }
		public int height { get { return m_height; } }
		public FilterMode filterMode = FilterMode.Bilinear;
		public TextureWrapMode wrapMode;
		public int anisoLevel = 1;
	}

	public class Texture2D : Texture
	{
		Color[] m_pixels;

		internal Texture2D() : this(0, 0) { }
		public Texture2D(int width, int height) { Resize(width, height); }

		internal void Resize(int width, int height) { m_width = width; m_height = height; m_pixels = new Color[width * height]; }
		public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
		public void SetPixels(Color[] colors)
		{
			if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
			m_pixels = (Color[])colors.Clone();
		}
		public void Apply() { }
	}

	public static class ImageConversion
	{
		/// Reads a PNG's size from its header; the pixels stay blank. Anything else fails to load.
		public static bool LoadImage(this Texture2D tex, byte[] data)
		{
			if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
			tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
			return true;
		}
		static int BigEndian(byte[] b, int i) { return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]; }
	}

	public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
	public enum RenderTextureReadWrite { Default, Linear }

	public class RenderTexture : Texture
	{
		bool m_fCreated;
		public RenderTextureFormat format;
		public static RenderTexture active;

		internal RenderTexture() { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			m_width = width;
			m_height = height;
			this.format = format;
		}

		public bool Create() { m_fCreated = true; return true; }
		public bool IsCreated() { return m_fCreated; }
		public void Release() { m_fCreated = false; }

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
		{
			var rt = new RenderTexture(width, height, depthBuffer, format);
			rt.Create();
			return rt;
		}
		public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
	}

	public enum SpriteMeshType { FullRect, Tight }

	/// A sprite is a rectangle of a texture; its mesh is that whole rectangle whatever the mesh type.
	public class Sprite : Object
	{
		Texture2D m_texture;
		Rect m_rect;
		Vector2 m_pivot; // in pixels from the rect's bottom-left corner
		float m_pixelsPerUnit = 100f;

		internal Sprite() { m_texture = new Texture2D(0, 0); }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
		{
			var spr = new Sprite();
			spr.m_texture = texture;
			spr.m_rect = rect;
			spr.m_pivot = Vector2.Scale(pivot, rect.size);
			spr.m_pixelsPerUnit = pixelsPerUnit;
			return spr;
		}

		public Texture2D texture { get { return m_texture; } }
		public Rect rect { get { return m_rect; } }
		public Rect textureRect { get { return m_rect; } }
		public Vector2 textureRectOffset { get { return Vector2.zero; } }
		public Vector2 pivot { get { return m_pivot; } }
		public float pixelsPerUnit { get { return m_pixelsPerUnit; } }
		public Bounds bounds { get { return new Bounds((m_rect.size * 0.5f - m_pivot) / m_pixelsPerUnit, m_rect.size / m_pixelsPerUnit); } }

		/// The rect's corners in local units: top-left, top-right, bottom-left, bottom-right.
		public Vector2[] vertices {
			get {
				Vector2 min = -m_pivot / m_pixelsPerUnit, max = (m_rect.size - m_pivot) / m_pixelsPerUnit;
				return new Vector2[] { new Vector2(min.x, max.y), max, min, new Vector2(max.x, min.y) };
			}
		}
		public ushort[] triangles { get { return new ushort[] { 0, 1, 2, 2, 1, 3 }; } }
	}

	/// A perspective camera looking down its transform's forward axis.
	public class Camera : Behaviour
	{
		public float fieldOfView = 60f;
		public RenderTexture targetTexture;
		public int targetDisplay;

		/// The first enabled camera on an active object tagged "MainCamera"; placeholder objects carry
		/// no tag, so without one it is the first enabled camera.
		public static Camera main {
			get {
				Camera first = null;
				foreach (GameObject go in PlayerLoop.AllObjects()) {
					foreach (Camera cam in go.GetComponents<Camera>()) {
						if (!cam.isActiveAndEnabled) continue;
						if (go.tag == "MainCamera") return cam;
						if (first == null) first = cam;
					}
				}
				return first;
			}
		}
		/// The camera that is drawing right now; nothing draws here, so there is none.
		public static Camera current { get { return null; } }

		/// The engine's rendering, after LateUpdate: the behaviours on each enabled camera's object get
		/// OnPreRender, then OnRenderImage with the camera's blank image and its target (null: the screen).
		internal static void RenderAll(Behaviour[] behaviours)
		{
			foreach (Behaviour b in behaviours) {
				var cam = b as Camera;
				if (cam == null || !cam.isActiveAndEnabled) continue;
				PlayerLoop.SendTo(cam.gameObject, "OnPreRender", Type.EmptyTypes);
				var image = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0, RenderTextureFormat.Default);
				PlayerLoop.SendTo(cam.gameObject, "OnRenderImage", new[] { typeof(RenderTexture), typeof(RenderTexture) }, image, cam.targetTexture);
			}
		}

		public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
		public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
		public float aspect { get { return pixelWidth / (float)pixelHeight; } }
		float tanHalfFov { get { return (float)Math.Tan(fieldOfView * Math.PI / 360.0); } }

		/// x and y from 0 to 1 across the view, z the depth in front of the camera.
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float h = p.z * tanHalfFov;
			return new Vector3(0.5f + 0.5f * p.x / (h * aspect), 0.5f + 0.5f * p.y / h, p.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
		}
		public Ray ViewportPointToRay(Vector3 pos)
		{
			float t = tanHalfFov;
			var dir = new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
			return new Ray(transform.position, transform.rotation * dir);
		}
		public Ray ScreenPointToRay(Vector3 pos) { return ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, pos.z)); }
	}

	public struct Resolution
	{
		public int width, height, refreshRate;
	}

	/// The game's window: 1024x768 in a window until the game sets another size.
	public static class Screen
	{
		static int s_width = 1024, s_height = 768;
		public static int width { get { return s_width; } }
		public static int height { get { return s_height; } }
		public static bool fullScreen;
		public static Resolution[] resolutions {
			get {
				return new Resolution[] {
					new Resolution { width = 1024, height = 768, refreshRate = 60 },
					new Resolution { width = 1280, height = 720, refreshRate = 60 },
					new Resolution { width = 1920, height = 1080, refreshRate = 60 },
				};
			}
		}
		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			s_width = width;
			s_height = height;
			fullScreen = fullscreen;
		}
	}

	/// One 1920x1080 monitor.
	public class Display
	{
		public static Display[] displays = { new Display() };
		public static Display main { get { return displays[0]; } }
		public int systemWidth { get { return 1920; } }
		public int systemHeight { get { return 1080; } }
	}

	public static class QualitySettings
	{
		static int s_level = 2;
		public static string[] names { get { return new string[] { "Low", "Medium", "High" }; } }
		public static int vSyncCount = 1;
		public static int GetQualityLevel() { return s_level; }
		public static void SetQualityLevel(int index) { s_level = index; }
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier { get { return "local"; } }
	}

	public static class GL
	{
		public const int QUADS = 7;
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void Flush() { }
		public static void TexCoord2(float x, float y) { }
		public static void Vertex(Vector3 v) { }
	}

	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
		public static void DrawTexture(Rect screenRect, Texture texture, Material mat, int pass) { }
	}

	public static class Gizmos
	{
		public static Color color = Color.white;
		public static Matrix4x4 matrix;
		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawSphere(Vector3 center, float radius) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
	}

	public struct LayerMask
	{
		/// The layers the game names; -1 for any other.
		public static int NameToLayer(string layerName)
		{
			switch (layerName) {
			case "Default": return 0;
			case "colliders": return 8;
			case "trigger_volumes": return 9;
			default: return -1;
			}
		}
	}

	static class Geometry
	{
		/// The world box around a local box carried by a transform (with its rotation and scale).
		public static Bounds WorldBounds(Transform t, Bounds local)
		{
			var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
			Vector3 e = local.extents;
			for (int i = 0; i < 8; i++) {
				var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
				b.Encapsulate(new Bounds(t.TransformPoint(local.center + corner), Vector3.zero));
			}
			return b;
		}
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
		public Bounds bounds { get { return Geometry.WorldBounds(transform, localBounds); } }
		internal virtual Bounds localBounds { get { return new Bounds(); } }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;
		internal override Bounds localBounds { get { return new Bounds(center, size); } }
	}

	public struct RaycastHit
	{
		public Collider collider;
		public Vector3 point;
		public float distance;
		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	/// Queries against the world bounds of the enabled colliders on active objects. Trigger
	/// colliders are not hit: the game's approach search (Element.FTryGetApproach) tests spots
	/// inside its own trigger boxes and expects them free.
	public static class Physics
	{
		static IEnumerable<Collider> Colliders(int layerMask)
		{
			foreach (GameObject go in PlayerLoop.AllObjects()) {
				if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
				foreach (Collider c in go.GetComponents<Collider>()) if (c.enabled && !c.isTrigger) yield return c;
			}
		}

		/// The nearest collider the ray enters within maxDistance; one the ray starts inside is not hit.
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			hitInfo = new RaycastHit();
			Vector3 d = direction.normalized;
			bool fHit = false;
			foreach (Collider c in Colliders(layerMask)) {
				Bounds b = c.bounds;
				float t;
				if (b.Contains(origin) || !RayEnters(b, origin, d, out t) || t > maxDistance || (fHit && t >= hitInfo.distance)) continue;
				fHit = true;
				hitInfo.collider = c;
				hitInfo.distance = t;
				hitInfo.point = origin + d * t;
			}
			return fHit;
		}

		static bool RayEnters(Bounds b, Vector3 o, Vector3 d, out float tEnter)
		{
			float tMin = 0f, tMax = float.MaxValue;
			Vector3 lo = b.min, hi = b.max;
			tEnter = 0f;
			for (int i = 0; i < 3; i++) {
				if (Math.Abs(d[i]) < 1e-8f) {
					if (o[i] < lo[i] || o[i] > hi[i]) return false;
					continue;
				}
				float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
				tMin = Math.Max(tMin, Math.Min(t1, t2));
				tMax = Math.Min(tMax, Math.Max(t1, t2));
				if (tMin > tMax) return false;
			}
			tEnter = tMin;
			return true;
		}

		static HashSet<KeyValuePair<Collider, Collider>> s_touching = new HashSet<KeyValuePair<Collider, Collider>>();

		/// Run by the player loop before Update: a collider that starts to overlap a trigger gets
		/// OnTriggerEnter with the other one, and so does the trigger. No rigid bodies here: every
		/// collider counts as one that moves.
		internal static void SendTriggerEnter()
		{
			var all = new List<Collider>();
			foreach (GameObject go in PlayerLoop.AllObjects()) {
				if (go.activeInHierarchy) foreach (Collider c in go.GetComponents<Collider>()) if (c.enabled) all.Add(c);
			}
			var touching = new HashSet<KeyValuePair<Collider, Collider>>();
			for (int i = 0; i < all.Count; i++) {
				for (int j = i + 1; j < all.Count; j++) {
					Collider a = all[i], b = all[j];
					if ((!a.isTrigger && !b.isTrigger) || a.gameObject == b.gameObject || !a.bounds.Intersects(b.bounds)) continue;
					touching.Add(new KeyValuePair<Collider, Collider>(a, b));
					touching.Add(new KeyValuePair<Collider, Collider>(b, a));
					if (s_touching.Contains(new KeyValuePair<Collider, Collider>(a, b))) continue;
					PlayerLoop.SendTo(a.gameObject, "OnTriggerEnter", new[] { typeof(Collider) }, b);
					PlayerLoop.SendTo(b.gameObject, "OnTriggerEnter", new[] { typeof(Collider) }, a);
				}
			}
			s_touching = touching;
		}

		/// True when a collider's box comes within radius of position (never for a negative radius).
		public static bool CheckSphere(Vector3 position, float radius)
		{
			foreach (Collider c in Colliders(~0)) {
				Bounds b = c.bounds;
				if ((Vector3.Max(b.min, Vector3.Min(b.max, position)) - position).magnitude <= radius) return true;
			}
			return false;
		}
	}

	/// Alive from the start (it plays on awake) until stopped; nothing is emitted.
	public class ParticleSystem : Component
	{
		bool m_fPlaying = true;
		bool m_fLoop = true;

		public struct MainModule
		{
			internal ParticleSystem m_ps;
			public bool loop { get { return m_ps.m_fLoop; } set { m_ps.m_fLoop = value; } }
		}
		public MainModule main { get { return new MainModule { m_ps = this }; } }

		public bool isStopped { get { return !m_fPlaying; } }
		public void Play() { m_fPlaying = true; }
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren)
		{
			m_fPlaying = false;
			if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.m_fPlaying = false;
		}
		public bool IsAlive()
		{
			foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps.m_fPlaying) return true;
			return false;
		}
	}

	public enum AnimatorControllerParameterType { Bool, Int, Trigger }

	public class AnimatorControllerParameter
	{
		public string name;
		public AnimatorControllerParameterType type;
	}

	public struct AnimatorStateInfo
	{
		/// One layer, sub-machines by name only: the full path is the name.
		internal AnimatorStateInfo(string name, float length, float normalizedTime)
		{
			fullPathHash = shortNameHash = Animator.StringToHash(name);
			this.length = length;
			this.normalizedTime = normalizedTime;
		}
		public int fullPathHash { get; }
		public int shortNameHash { get; }
		public float length { get; }
		public float normalizedTime { get; }
	}

	/// An animator's states and parameters, loaded from a .controller file (see Resources.Controller).
	class RuntimeAnimatorController : Object
	{
		public class Transition
		{
			public string to, param;
			public bool value;
		}
		public class State
		{
			public string name, next, machine;
			public float length;
			public bool loop;
			public Transition[] transitions = new Transition[0];
			public List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
		}
		public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
		public List<State> states = new List<State>();
	}

	/// An animator plays its controller's states on one layer, from the first one on first use. Each
	/// step, time passes; a transition whose bool parameter has its value is taken, and a non-looping
	/// state that has ended goes on to its next state. The state's behaviours (this animator's own
	/// copies of the controller's) hear of entering, each step and leaving. Play and cross-fades
	/// switch at once. Without a controller it has no states and the state is always the default
	/// one. Parameters are the controller's and the ones set so far, with their values.
	public class Animator : Behaviour
	{
		internal RuntimeAnimatorController runtimeAnimatorController;
		Dictionary<string, AnimatorControllerParameter> m_params = new Dictionary<string, AnimatorControllerParameter>();
		Dictionary<string, int> m_values = new Dictionary<string, int>();
		List<StateMachineBehaviour[]> m_behaviours;
		int m_iState = -1;
		float m_t;

		internal override void ResetState()
		{
			base.ResetState();
			m_params = new Dictionary<string, AnimatorControllerParameter>(m_params);
			m_values = new Dictionary<string, int>(m_values);
			m_behaviours = null;
			m_iState = -1;
		}

		/// FNV-1a of the name: the same name always gives the same hash.
		public static int StringToHash(string name)
		{
			uint h = 2166136261;
			foreach (char c in name) h = (h ^ c) * 16777619;
			return (int)h;
		}

		public AnimatorControllerParameter[] parameters {
			get {
				var l = new List<AnimatorControllerParameter>(m_params.Values);
				if (runtimeAnimatorController != null) l.AddRange(runtimeAnimatorController.parameters.FindAll(p => !m_params.ContainsKey(p.name)));
				return l.ToArray();
			}
		}

		void Set(string name, AnimatorControllerParameterType type, int value)
		{
			if (!m_params.ContainsKey(name)) m_params[name] = new AnimatorControllerParameter { name = name, type = type };
			m_values[name] = value;
		}
		int Get(string name) { int v; m_values.TryGetValue(name, out v); return v; }

		public bool GetBool(string name) { return Get(name) != 0; }
		public int GetInteger(string name) { return Get(name); }
		public void SetBool(string name, bool value) { Set(name, AnimatorControllerParameterType.Bool, value ? 1 : 0); }
		public void SetInteger(string name, int value) { Set(name, AnimatorControllerParameterType.Int, value); }
		public void SetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, 1); }
		public void ResetTrigger(string name) { Set(name, AnimatorControllerParameterType.Trigger, 0); }
		/// Back to the start: every parameter to its default.
		public void Rebind() { m_values.Clear(); }

		RuntimeAnimatorController.State state { get { return runtimeAnimatorController.states[m_iState]; } }

		/// On first use, makes this animator's copies of the behaviours and enters the first state.
		bool Ready()
		{
			if (m_behaviours == null && runtimeAnimatorController != null && runtimeAnimatorController.states.Count > 0) {
				m_behaviours = new List<StateMachineBehaviour[]>();
				foreach (RuntimeAnimatorController.State st in runtimeAnimatorController.states) m_behaviours.Add(st.behaviours.ConvertAll(Copy).ToArray());
				Enter(0, 0f);
			}
			return m_behaviours != null;
		}

		/// A new behaviour with the original's serialized (public) field values.
		static StateMachineBehaviour Copy(StateMachineBehaviour b)
		{
			var copy = (StateMachineBehaviour)Activator.CreateInstance(b.GetType(), true);
			foreach (System.Reflection.FieldInfo f in b.GetType().GetFields()) f.SetValue(copy, f.GetValue(b));
			return copy;
		}

		int Find(int hash) { return Ready() ? runtimeAnimatorController.states.FindIndex(st => StringToHash(st.name) == hash) : -1; }

		/// Entering a state of another sub-machine ("machine") enters that machine first.
		void Enter(int iState, float normalizedTime)
		{
			string machine = m_iState >= 0 ? state.machine : null;
			if (m_iState >= 0) Send(2);
			m_iState = iState;
			m_t = normalizedTime * state.length;
			if (!string.IsNullOrEmpty(state.machine) && state.machine != machine) Send(3);
			Send(0);
		}

		/// 0: OnStateEnter, 1: OnStateUpdate, 2: OnStateExit, 3: OnStateMachineEnter to the state's behaviours; an exception is logged.
		void Send(int message)
		{
			AnimatorStateInfo info = GetCurrentAnimatorStateInfo(0);
			foreach (StateMachineBehaviour b in m_behaviours[m_iState]) {
				try {
					if (message == 0) b.OnStateEnter(this, info, 0);
					else if (message == 1) b.OnStateUpdate(this, info, 0);
					else if (message == 2) b.OnStateExit(this, info, 0);
					else b.OnStateMachineEnter(this, StringToHash(state.machine));
				}
				catch (Exception e) {
					Debug.LogException(e);
				}
			}
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			if (!Ready()) return new AnimatorStateInfo();
			return new AnimatorStateInfo(state.name, state.length, state.length > 0 ? m_t / state.length : 0f);
		}
		/// States switch at once, so there is never a next state.
		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(); }
		public bool IsInTransition(int layerIndex) { return false; }
		public bool HasState(int layerIndex, int stateID) { return Find(stateID) >= 0; }
		/// A state already playing goes on.
		public void Play(string stateName, int layer)
		{
			int i = Find(StringToHash(stateName));
			if (i >= 0 && i != m_iState) Enter(i, 0f);
		}
		/// A hash of 0 moves the current state to the time given.
		public void Play(int stateNameHash, int layer, float normalizedTime)
		{
			if (stateNameHash == 0) {
				if (Ready()) m_t = normalizedTime * state.length;
				return;
			}
			int i = Find(stateNameHash);
			if (i >= 0) Enter(i, normalizedTime);
		}
		public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
		{
			int i = Find(stateHashName);
			if (i >= 0) Enter(i, 0f);
		}

		/// One step, run by the player loop after Update with the frame's time.
		public void Update(float deltaTime)
		{
			if (!Ready()) return;
			m_t += deltaTime;
			RuntimeAnimatorController.State st = state;
			foreach (RuntimeAnimatorController.Transition tr in st.transitions) {
				if (GetBool(tr.param) != tr.value) continue;
				Enter(Find(StringToHash(tr.to)), 0f);
				break;
			}
			if (state == st && !st.loop && !string.IsNullOrEmpty(st.next) && m_t >= st.length) Enter(Find(StringToHash(st.next)), 0f);
			Send(1);
		}
	}

	public class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateMachineEnter(Animator animator, int stateMachinePathHash) { }
	}
}

// Namespaces the game's files import without naming anything in them.
namespace UnityEngine.Rendering { enum Unused { } }
namespace UnityEngine.Profiling { enum Unused { } }
namespace UnityEngine.Serialization { enum Unused { } }
namespace UnityEngine.Assertions { enum Unused { } }

namespace UnityEngine
{
	public class TextMesh : Component
	{
		public string text;
		public Font font;
		public int fontSize;
	}
}

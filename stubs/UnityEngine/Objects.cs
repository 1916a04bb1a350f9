// Engine stand-in: objects and components. Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour with its messages and coroutines, Time, Application, Debug and the player loop
// that runs one frame at a time. Nothing is drawn; this only lets the game's code run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum HideFlags { None = 0, DontSave = 52 }

	public class Object
	{
		static int s_idNext;
		int m_id = ++s_idNext;
		string m_name;
		internal bool m_destroyed;

		public virtual string name { get { return m_name; } set { m_name = value; } }
		public HideFlags hideFlags;

		public int GetInstanceID() { return m_id; }
		public override int GetHashCode() { return m_id; }
		public override bool Equals(object other) { return other is Object ? this == (Object)other : (other == null && m_destroyed); }
		public override string ToString() { return name + " (" + GetType().Name + ")"; }

		static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
		public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }

		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		/// <summary>
		/// The object goes once Time.time reaches the due time, at the end of Frame after
		/// rendering. Unity destroys a zero-delay object after the current Update loop but before
		/// rendering. Here LateUpdate and the render messages are withheld from it only through
		/// PlayerLoop.Dying.
		/// </summary>
		public static void Destroy(Object obj, float t) { if (!IsNull(obj)) PlayerLoop.QueueDestroy(obj, Time.time + t); }
		public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) PlayerLoop.DestroyNow(obj); }

		public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null); }
		public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			Object copy = Clone(original, null);
			Transform tr = copy is GameObject ? ((GameObject)copy).transform : copy is Component ? ((Component)copy).transform : null;
			if (tr != null) { tr.position = position; tr.rotation = rotation; }
			return copy;
		}

		internal Object CloneShallow()
		{
			Object copy = (Object)MemberwiseClone();
			copy.m_id = ++s_idNext;
			copy.m_destroyed = false;
			return copy;
		}

		static Object Clone(Object original, Transform parent)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject goSrc = original is GameObject ? (GameObject)original : original is Component ? ((Component)original).gameObject : null;
			if (goSrc == null) {
				Object copy = original.CloneShallow();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			GameObject goNew = goSrc.CloneTree(parent, map);
			goNew.name = goSrc.name + "(Clone)";
			foreach (Object o in map.Values) {
				if (o is Component && !(o is Transform)) RemapFields(o, map);
			}
			goNew.RefreshActive();
			return map[original];
		}

		static void RemapFields(object obj, Dictionary<Object, Object> map)
		{
			for (Type t = obj.GetType(); t != null && t != typeof(Object); t = t.BaseType) {
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (f.DeclaringType.Assembly == typeof(Object).Assembly && f.DeclaringType.Namespace == "UnityEngine" && t.IsSubclassOf(typeof(Component)) && !t.IsSubclassOf(typeof(MonoBehaviour))) continue;
					object v = f.GetValue(obj);
					if (v is Object) {
						Object mapped;
						if (map.TryGetValue((Object)v, out mapped)) f.SetValue(obj, mapped);
					}
					else if (v is Events.UnityEventBase) {
						var ev = (Events.UnityEventBase)Activator.CreateInstance(v.GetType());
						foreach (Events.PersistentCall pc in ((Events.UnityEventBase)v).persistentCalls) {
							Object target;
							if (!map.TryGetValue(pc.target, out target)) target = pc.target;
							ev.persistentCalls.Add(new Events.PersistentCall { target = target, method = pc.method, argument = pc.argument });
						}
						f.SetValue(obj, ev);
					}
					else if (v is Array && typeof(Object).IsAssignableFrom(v.GetType().GetElementType())) {
						Array a = (Array)((Array)v).Clone();
						for (int i = 0; i < a.Length; i++) {
							Object mapped;
							if (a.GetValue(i) is Object && map.TryGetValue((Object)a.GetValue(i), out mapped)) a.SetValue(mapped, i);
						}
						f.SetValue(obj, a);
					}
					else if (v is IList && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0])) {
						IList l = (IList)Activator.CreateInstance(v.GetType());
						foreach (object e in (IList)v) {
							Object mapped;
							l.Add(e is Object && map.TryGetValue((Object)e, out mapped) ? mapped : e);
						}
						f.SetValue(obj, l);
					}
				}
			}
		}
	}

	public class ScriptableObject : Object { }

	public class GameObject : Object
	{
		internal List<Component> m_components = new List<Component>();
		internal bool m_activeSelf = true;
		internal bool m_isAsset;
		Transform m_transform;

		public int layer;
		public string tag = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, null) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			// Every object gets a RectTransform here, even one with no UI. Unity gives a plain
			// Transform unless a RectTransform is asked for.
			m_transform = new RectTransform();
			m_transform.m_gameObject = this;
			m_components.Add(m_transform);
			if (!PlayerLoop.s_fMakingAsset) PlayerLoop.s_roots.Add(this);
			else m_isAsset = true;
			if (components != null) foreach (Type t in components) AddComponent(t);
		}

		public Transform transform { get { return m_transform; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return m_activeSelf; } }
		public bool activeInHierarchy { get { return m_activeSelf && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); } }

		public void SetActive(bool value)
		{
			if (m_activeSelf == value) return;
			m_activeSelf = value;
			RefreshActive();
		}

		internal void RefreshActive()
		{
			if (m_isAsset) return;
			foreach (Component c in m_components.ToArray()) {
				if (c is Behaviour) ((Behaviour)c).Refresh();
			}
			for (int i = 0; i < m_transform.childCount; i++) m_transform.GetChild(i).gameObject.RefreshActive();
		}

		public Component AddComponent(Type componentType)
		{
			if (componentType == typeof(Transform) || componentType == typeof(RectTransform)) return m_transform;
			var c = (Component)Activator.CreateInstance(componentType, true);
			c.m_gameObject = this;
			m_components.Add(c);
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true)) {
				if (GetComponent(req.m_Type) == null) AddComponent(req.m_Type);
			}
			if (c is Behaviour) ((Behaviour)c).Refresh();
			return c;
		}
		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
			return null;
		}
		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public T[] GetComponents<T>() { return GetComponentsInChildren<T>(true, false); }
		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive)
		{
			T[] a = GetComponentsInChildren<T>(includeInactive);
			return a.Length > 0 ? a[0] : default(T);
		}
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive, true); }
		T[] GetComponentsInChildren<T>(bool includeInactive, bool fChildren)
		{
			var list = new List<T>();
			Collect(list, includeInactive, fChildren);
			return list.ToArray();
		}
		void Collect<T>(List<T> list, bool includeInactive, bool fChildren)
		{
			if (!includeInactive && !activeInHierarchy) return;
			foreach (Component c in m_components) if (c is T && !c.m_destroyed) list.Add((T)(object)c);
			if (!fChildren) return;
			for (int i = 0; i < m_transform.childCount; i++) m_transform.GetChild(i).gameObject.Collect(list, includeInactive, true);
		}
		public T GetComponentInParent<T>()
		{
			for (Transform t = m_transform; t != null; t = t.parent) {
				T c = t.gameObject.GetComponent<T>();
				if (c != null && t.gameObject.activeInHierarchy) return c;
			}
			return default(T);
		}

		/// <summary>
		/// A name is matched whole against each object's own name. Unity instead walks the
		/// hierarchy when the name contains '/', so a path such as "a/b" finds nothing here.
		/// </summary>
		public static GameObject Find(string name)
		{
			foreach (GameObject go in PlayerLoop.AllObjects()) if (go.name == name && go.activeInHierarchy) return go;
			return null;
		}

		internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
		{
			var go = (GameObject)CloneShallow();
			go.m_isAsset = false;
			go.m_components = new List<Component>();
			go.m_transform = (Transform)m_transform.CloneShallow();
			go.m_transform.m_gameObject = go;
			go.m_transform.m_children = new List<Transform>();
			go.m_transform.m_parent = null;
			go.m_components.Add(go.m_transform);
			map[this] = go;
			map[m_transform] = go.m_transform;
			if (parent != null) go.m_transform.SetParent(parent, false);
			else PlayerLoop.s_roots.Add(go);
			foreach (Component c in m_components) {
				if (c is Transform || c.m_destroyed) continue;
				var copy = (Component)c.CloneShallow();
				copy.m_gameObject = go;
				if (copy is MonoBehaviour) ((MonoBehaviour)copy).ResetState();
				else if (copy is Behaviour) ((Behaviour)copy).ResetState();
				if (copy is MonoBehaviour) FreshFields(copy);
				go.m_components.Add(copy);
				map[c] = copy;
			}
			foreach (Transform child in m_transform.m_children) child.gameObject.CloneTree(go.m_transform, map);
			return go;
		}

		/// <summary>The engine copies only serialized fields; the others start as a new object's do,
		/// so copies of one prefab share no collection.</summary>
		static void FreshFields(Component copy)
		{
			object fresh = null;
			for (Type t = copy.GetType(); t != typeof(MonoBehaviour); t = t.BaseType) {
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !typeof(IDictionary).IsAssignableFrom(f.FieldType)) continue;
					fresh = fresh ?? Activator.CreateInstance(copy.GetType(), true);
					f.SetValue(copy, f.GetValue(fresh));
				}
			}
		}
	}

	public class Component : Object
	{
		internal GameObject m_gameObject;

		public GameObject gameObject { get { return m_gameObject; } }
		public Transform transform { get { return m_gameObject.transform; } }
		public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
		public string tag { get { return m_gameObject.tag; } }

		public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
		public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
		public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
		public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
		public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
		public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
	}

	public class Transform : Component, IEnumerable
	{
		internal Transform m_parent;
		internal List<Transform> m_children = new List<Transform>();
		Vector3 m_localPosition;
		Quaternion m_localRotation = Quaternion.identity;
		Vector3 m_localScale = Vector3.one;

		public Transform parent { get { return m_parent; } set { SetParent(value); } }
		public int childCount { get { return m_children.Count; } }
		public Transform GetChild(int index) { return m_children[index]; }
		public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
		public Transform root { get { return m_parent == null ? this : m_parent.root; } }

		public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
		public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
		public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }
		public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { m_localRotation = Quaternion.Euler(value); } }
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }

		public Vector3 position {
			get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
			set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
		}
		public Quaternion rotation {
			get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
			set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Matrix4x4 localToWorldMatrix {
			get {
				Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
				return m_parent == null ? m : m_parent.localToWorldMatrix * m;
			}
		}

		public Vector3 TransformPoint(Vector3 p) { return rotation * Vector3.Scale(lossyScale, p) + position; }
		public Vector3 TransformVector(Vector3 v) { return rotation * Vector3.Scale(lossyScale, v); }
		public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
		public Vector3 InverseTransformPoint(Vector3 p) { return Div(Quaternion.Inverse(rotation) * (p - position), lossyScale); }
		public Vector3 InverseTransformVector(Vector3 v) { return Div(Quaternion.Inverse(rotation) * v, lossyScale); }
		static Vector3 Div(Vector3 v, Vector3 s) { return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z); }

		public void Translate(Vector3 translation) { position += translation; }
		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 d = worldPosition - position;
			if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp);
		}

		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position;
			Quaternion rot = rotation;
			Vector3 scale = lossyScale;
			if (m_parent != null) m_parent.m_children.Remove(this);
			else PlayerLoop.s_roots.Remove(gameObject);
			m_parent = p;
			if (p != null) p.m_children.Add(this);
			else if (!gameObject.m_isAsset) PlayerLoop.s_roots.Add(gameObject);
			if (worldPositionStays) {
				position = pos;
				rotation = rot;
				localScale = p == null ? scale : Div(scale, p.lossyScale);
			}
			gameObject.RefreshActive();
		}
		/// <summary>
		/// A root transform always gives 0 here, and the two sibling setters leave roots as they
		/// are. In Unity, root transforms have an index and an order among the scene's roots.
		/// </summary>
		public int GetSiblingIndex() { return m_parent == null ? 0 : m_parent.m_children.IndexOf(this); }
		public void SetAsFirstSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(0, this); } }
		public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }

		public Transform Find(string n)
		{
			Transform t = this;
			foreach (string part in n.Split('/')) {
				Transform next = null;
				foreach (Transform c in t.m_children) if (c.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}
	}

	public class Behaviour : Component
	{
		bool m_enabled = true;
		internal bool m_awoken, m_onEnabled;

		public bool enabled { get { return m_enabled; } set { if (m_enabled != value) { m_enabled = value; Refresh(); } } }
		public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && gameObject.activeInHierarchy; } }

		internal virtual void ResetState() { m_awoken = false; m_onEnabled = false; }

		internal void Refresh()
		{
			if (m_destroyed || gameObject.m_isAsset) return;
			if (!m_awoken && gameObject.activeInHierarchy) {
				m_awoken = true;
				PlayerLoop.Register(this);
				PlayerLoop.Send(this, "Awake");
			}
			bool live = isActiveAndEnabled;
			if (live && !m_onEnabled) {
				m_onEnabled = true;
				PlayerLoop.Send(this, "OnEnable");
			}
			else if (!live && m_onEnabled) {
				m_onEnabled = false;
				PlayerLoop.Send(this, "OnDisable");
				if (this is MonoBehaviour && !gameObject.activeInHierarchy) ((MonoBehaviour)this).StopAllCoroutines();
			}
		}
	}

	public class Coroutine
	{
		internal Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
		internal object m_wait;
		internal bool m_done;
		internal MonoBehaviour m_owner;
	}

	public class YieldInstruction { }
	public class WaitForEndOfFrame : YieldInstruction { }
	public class WaitForSeconds : YieldInstruction
	{
		internal float m_seconds;
		public WaitForSeconds(float seconds) { m_seconds = seconds; }
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool m_started;
		internal List<Coroutine> m_coroutines = new List<Coroutine>();

		internal override void ResetState()
		{
			base.ResetState();
			m_started = false;
			m_coroutines = new List<Coroutine>();
		}

		public static void print(object message) { Debug.Log(message); }

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var crt = new Coroutine();
			crt.m_owner = this;
			crt.m_stack.Push(routine);
			m_coroutines.Add(crt);
			// Unity hands back a Coroutine even when the routine finishes during this first step.
			// Here that case gives null.
			PlayerLoop.Step(crt);
			// A routine that ends before its first yield leaves nothing running (Waa.Update counts on it).
			return crt.m_done ? null : crt;
		}
		public Coroutine StartCoroutine(string methodName)
		{
			MethodInfo mi = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			// With no method of that name, mi is null and Invoke throws a NullReferenceException
			// to the caller. Unity logs an error and starts nothing.
			return StartCoroutine((IEnumerator)mi.Invoke(this, null));
		}
		public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_coroutines.Remove(routine); } }
		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine crt in m_coroutines.ToArray()) if (crt.m_stack.Count > 0 && crt.m_stack.ToArray()[crt.m_stack.Count - 1] == routine) StopCoroutine(crt);
		}
		public void StopAllCoroutines() { foreach (Coroutine crt in m_coroutines.ToArray()) StopCoroutine(crt); }
	}

	public static class Time
	{
		public static float deltaTime;
		public static float unscaledDeltaTime;
		public static float time;
		public static float unscaledTime;
		public static float realtimeSinceStartup;
		public static float timeScale = 1f;
		public static int frameCount;
	}

	public static class Application
	{
		public static bool isPlaying = true;
		public static bool isQuitting;
		public static string dataPath = AppContext.BaseDirectory;
		public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-data");
		public static bool runInBackground;
		/// <summary>
		/// Only the flag is set; the process keeps running and Frame still works. In Unity, Quit
		/// ends the player.
		/// </summary>
		public static void Quit() { isQuitting = true; }
	}

	public static class Debug
	{
		/// <summary>Every line logged in the run, for the host and the tests to read.</summary>
		public static readonly List<string> lines = new List<string>();
		public static bool echo = true;
		public static int errorCount;

		static void Write(string prefix, object message)
		{
			string line = prefix + message;
			lines.Add(line);
			if (echo) Console.Error.WriteLine(line);
		}
		public static void Log(object message) { Write("", message); }
		public static void LogWarning(object message) { Write("warning: ", message); }
		public static void LogError(object message) { errorCount++; Write("error: ", message); }
		public static void LogException(Exception e)
		{
			errorCount++;
			string[] stack = (e.StackTrace ?? "").Split('\n');
			Write("exception: ", e.GetType().Name + ": " + e.Message + "\n" + string.Join("\n", stack, 0, Math.Min(3, stack.Length)));
		}
		public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
		public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
		/// <summary>
		/// Nothing is drawn here. Unity draws the line in the Scene view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
	}

	/// <summary>
	/// The engine's player loop: what the engine does between frames. The host calls Frame() once
	/// a frame; nothing here does the game's own work.
	/// </summary>
	public static class PlayerLoop
	{
		public const float FRAME_TIME = 1f / 60f;
		internal static bool s_fMakingAsset;
		internal static List<GameObject> s_roots = new List<GameObject>();
		static List<Behaviour> s_behaviours = new List<Behaviour>();
		static List<KeyValuePair<Object, float>> s_destroy = new List<KeyValuePair<Object, float>>();
		static Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

		/// <summary>Runs by the engine's platform layer at the start of each frame (the host sets it).</summary>
		public static event Action onFrameStart;

		internal static void Register(Behaviour b) { s_behaviours.Add(b); }

		public static IEnumerable<GameObject> AllObjects()
		{
			var stack = new Stack<Transform>();
			foreach (GameObject go in s_roots.ToArray()) stack.Push(go.transform);
			while (stack.Count > 0) {
				Transform t = stack.Pop();
				yield return t.gameObject;
				foreach (Transform c in t.m_children) stack.Push(c);
			}
		}

		static MethodInfo Method(Type t, string message)
		{
			string key = t.FullName + ":" + message;
			MethodInfo mi;
			if (!s_methods.TryGetValue(key, out mi)) {
				for (Type tt = t; tt != null && mi == null && tt != typeof(MonoBehaviour); tt = tt.BaseType) {
					mi = tt.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				}
				s_methods[key] = mi;
			}
			return mi;
		}

		/// <summary>Sends a message to a behaviour, as the engine does: an exception is logged and the frame goes on.</summary>
		internal static void Send(Behaviour b, string message)
		{
			MethodInfo mi = Method(b.GetType(), message);
			if (mi == null) return;
			try {
				object r = mi.Invoke(b, null);
				if (r is IEnumerator && b is MonoBehaviour) ((MonoBehaviour)b).StartCoroutine((IEnumerator)r);
			}
			catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
			}
		}

		/// <summary>Sends a message with arguments to the live behaviours of an object (OnTriggerEnter, OnRenderImage).</summary>
		internal static void SendTo(GameObject go, string message, Type[] argTypes, params object[] args)
		{
			foreach (Component c in go.m_components.ToArray()) {
				var b = c as Behaviour;
				if (b == null || !b.isActiveAndEnabled) continue;
				MethodInfo mi = null;
				for (Type t = b.GetType(); t != null && mi == null && t != typeof(MonoBehaviour); t = t.BaseType) {
					mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, argTypes, null);
				}
				if (mi == null) continue;
				try {
					mi.Invoke(b, args);
				}
				catch (TargetInvocationException e) {
					Debug.LogException(e.InnerException);
				}
			}
		}

		internal static void QueueDestroy(Object obj, float t) { s_destroy.Add(new KeyValuePair<Object, float>(obj, t)); }

		/// <summary>Runs one frame: Start, trigger messages, Update, coroutines, animators, LateUpdate, rendering, end of frame, destruction.</summary>
		public static void Frame()
		{
			Time.frameCount++;
			// Every frame advances all the clocks by the same 1/60 s, including
			// realtimeSinceStartup. Unity measures the real time elapsed between frames, so game
			// time here depends only on the frame count: 60 frames are one second.
			Time.unscaledDeltaTime = FRAME_TIME;
			Time.deltaTime = FRAME_TIME * Time.timeScale;
			Time.time += Time.deltaTime;
			Time.unscaledTime += FRAME_TIME;
			Time.realtimeSinceStartup += FRAME_TIME;
			Input.NextFrame();
			if (onFrameStart != null) onFrameStart();

			s_behaviours.RemoveAll(b => b.m_destroyed);
			Behaviour[] all = s_behaviours.ToArray();
			foreach (Behaviour b in all) {
				if (b is MonoBehaviour && b.isActiveAndEnabled && !((MonoBehaviour)b).m_started) {
					((MonoBehaviour)b).m_started = true;
					Send(b, "Start");
				}
			}
			Physics.SendTriggerEnter();
			foreach (Behaviour b in all) if (b.isActiveAndEnabled && !Dying(b)) Send(b, "Update");
			RunCoroutines(false);
			foreach (Behaviour b in all) if (b is Animator && b.isActiveAndEnabled && !Dying(b)) ((Animator)b).Update(Time.deltaTime);
			foreach (Behaviour b in all) if (b.isActiveAndEnabled && !Dying(b)) Send(b, "LateUpdate");
			Camera.RenderAll(s_behaviours.ToArray());
			RunCoroutines(true);
			DestroyDue();
		}

		static void RunCoroutines(bool fEndOfFrame)
		{
			foreach (Behaviour b in s_behaviours.ToArray()) {
				var mb = b as MonoBehaviour;
				if (mb == null || mb.m_destroyed) continue;
				foreach (Coroutine crt in mb.m_coroutines.ToArray()) {
					if (crt.m_done) continue;
					object w = crt.m_wait;
					bool ready;
					if (w is WaitForEndOfFrame) ready = fEndOfFrame;
					else if (fEndOfFrame) ready = false;
					else if (w is float) ready = Time.time >= (float)w;
					else if (w is Coroutine) ready = ((Coroutine)w).m_done;
					else ready = true;
					if (ready) Step(crt);
				}
			}
		}

		internal static void Step(Coroutine crt)
		{
			while (crt.m_stack.Count > 0) {
				IEnumerator it = crt.m_stack.Peek();
				bool fMore;
				try {
					fMore = it.MoveNext();
				}
				catch (Exception e) {
					Debug.LogException(e);
					break;
				}
				if (!fMore) { crt.m_stack.Pop(); continue; }
				object cur = it.Current;
				if (cur is IEnumerator) { crt.m_stack.Push((IEnumerator)cur); continue; }
				crt.m_wait = cur is WaitForSeconds ? (object)(Time.time + ((WaitForSeconds)cur).m_seconds) : cur;
				return;
			}
			crt.m_done = true;
			crt.m_owner.m_coroutines.Remove(crt);
		}

		/// <summary>An object destroyed earlier in the frame gets no more Update or LateUpdate: the old
		/// world, destroyed as the next one is made, must not act on the next one's request.</summary>
		static bool Dying(Behaviour b)
		{
			foreach (KeyValuePair<Object, float> kv in s_destroy) {
				if (kv.Value > Time.time) continue;
				if (kv.Key == b) return true;
				var go = kv.Key as GameObject;
				for (Transform t = b.transform; go != null && t != null; t = t.parent) if (t.gameObject == go) return true;
			}
			return false;
		}

		static void DestroyDue()
		{
			foreach (KeyValuePair<Object, float> kv in s_destroy.ToArray()) {
				if (kv.Value > Time.time) continue;
				s_destroy.Remove(kv);
				DestroyNow(kv.Key);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.m_destroyed) return;
			var go = obj as GameObject;
			if (go != null) {
				foreach (Transform c in go.transform.m_children.ToArray()) DestroyNow(c.gameObject);
				foreach (Component c in go.m_components.ToArray()) if (!(c is Transform)) DestroyNow(c);
				if (go.transform.m_parent != null) go.transform.m_parent.m_children.Remove(go.transform);
				s_roots.Remove(go);
				go.transform.m_destroyed = true;
			}
			var b = obj as Behaviour;
			if (b != null) {
				if (b.m_onEnabled) { b.m_onEnabled = false; Send(b, "OnDisable"); }
				if (b.m_awoken) Send(b, "OnDestroy");
				if (b is MonoBehaviour) ((MonoBehaviour)b).StopAllCoroutines();
			}
			if (obj is Component && !(obj is Transform)) ((Component)obj).gameObject.m_components.Remove((Component)obj);
			obj.m_destroyed = true;
		}

		/// <summary>Destroys every object in the scene and rewinds the clock: a fresh start for the next run in the same process.</summary>
		public static void Reset()
		{
			foreach (GameObject go in s_roots.ToArray()) DestroyNow(go);
			s_roots.Clear();
			s_behaviours.Clear();
			s_destroy.Clear();
			Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0;
			Time.frameCount = 0;
			Time.timeScale = 1f;
			Application.isQuitting = false;
			onFrameStart = null;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class RequireComponent : Attribute
	{
		public Type m_Type;
		public RequireComponent(Type requiredComponent) { m_Type = requiredComponent; }
	}
	public class ExecuteInEditMode : Attribute { }
	public class DisallowMultipleComponent : Attribute { }
	public class AddComponentMenu : Attribute
	{
		public AddComponentMenu(string menuName) { }
		public AddComponentMenu(string menuName, int order) { }
	}
	public class CreateAssetMenuAttribute : Attribute
	{
		public string fileName;
		public string menuName;
	}
	public class SerializeField : Attribute { }
	public class HideInInspector : Attribute { }
	public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
	public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
	public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	public class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
	public class MultilineAttribute : Attribute { }
	public class TextAreaAttribute : Attribute { }
	public class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
	public interface ISerializationCallbackReceiver
	{
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}
}

// Engine stand-in: resources and player prefs. Resources.Load reads what the project ships under
// its Resources folder (text files as TextAsset, images as textures of their size, .controller files as
// animator controllers, .prefab files as game objects). A prefab that no file ships loads as a blank
// placeholder, filled the way the engine fills a prefab's references (a prefab the project ships
// as a .prefab file is built from it first); missing art and sound are
// blank placeholders too. PlayerPrefs are kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		string m_text;
		public TextAsset() { }
		public TextAsset(string text) { m_text = text; }
		public string text { get { return m_text; } }
		public byte[] bytes { get { return System.Text.Encoding.UTF8.GetBytes(m_text); } }
	}

	public static class Resources
	{
		/// <summary>The folder that holds the shipped resources; beside the program by default.</summary>
		public static string root = Path.Combine(AppContext.BaseDirectory, "Resources");
		const int PLACEHOLDER_DEPTH = 3;
		static readonly Dictionary<string, Object> s_cache = new Dictionary<string, Object>();

		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, Type systemTypeInstance)
		{
			string key = systemTypeInstance.FullName + ":" + path;
			Object obj;
			if (s_cache.TryGetValue(key, out obj) && obj) return obj;
			if (systemTypeInstance == typeof(Object) && File.Exists(Path.Combine(root, path + ".prefab"))) {
				obj = Placeholder(path, typeof(GameObject));
			}
			else if (systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object)) {
				string file = FindFile(path);
				if (file == null) return null;
				obj = new TextAsset(File.ReadAllText(file));
			}
			else if (systemTypeInstance == typeof(Texture2D) && FindFile(path) != null) {
				var tex = new Texture2D(0, 0);
				tex.LoadImage(File.ReadAllBytes(FindFile(path)));
				obj = tex;
			}
			else if (systemTypeInstance == typeof(RuntimeAnimatorController) && FindFile(path) != null) {
				obj = Controller(JsonDocument.Parse(File.ReadAllText(FindFile(path))).RootElement);
			}
			else if (systemTypeInstance == typeof(GameObject) || typeof(Component).IsAssignableFrom(systemTypeInstance)) {
				obj = Placeholder(path, systemTypeInstance);
			}
			else {
				obj = Blank(systemTypeInstance);
			}
			if (obj == null) return null;
			obj.name = Path.GetFileName(path);
			s_cache[key] = obj;
			return obj;
		}

		/// <summary>Forgets what was loaded, so the next load reads the files again.</summary>
		public static void UnloadUnusedAssets() { s_cache.Clear(); }

		static string FindFile(string path)
		{
			string dir = Path.GetDirectoryName(Path.Combine(root, path));
			if (!Directory.Exists(dir)) return null;
			foreach (string f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*")) return f;
			return null;
		}

		static Object Blank(Type t)
		{
			if (t.IsAbstract) return null;
			try {
				return (Object)Activator.CreateInstance(t, true);
			}
			catch (MissingMethodException) {
				return null;
			}
		}

		static Object Placeholder(string path, Type t)
		{
			bool fWas = PlayerLoop.s_fMakingAsset;
			PlayerLoop.s_fMakingAsset = true;
			try {
				var go = new GameObject(Path.GetFileName(path));
				string file = Path.Combine(root, path + ".prefab");
				if (File.Exists(file)) {
					JsonElement js = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
					Build(go, js, path);
					SetFields(go, js, path);
				}
				if (t == typeof(GameObject)) return go;
				Component c = t == typeof(Transform) ? go.transform : go.GetComponent(t) ?? go.AddComponent(t);
				Fill(c, path, PLACEHOLDER_DEPTH);
				return c;
			}
			finally {
				PlayerLoop.s_fMakingAsset = fWas;
			}
		}

		/// <summary>
		/// Builds a shipped prefab: a JSON object whose "components" map a component type to its
		/// field values (null keeps a field empty), with an optional "position", "rotation" (Euler angles), "active" and "children" (name to the same
		/// form). An object reference is the path of an object in the prefab ("" for its root), or
		/// "/" and a resource path. An event lists its wired calls (see Value). A
		/// field left out is filled as a placeholder's is.
		/// </summary>
		static void Build(GameObject go, JsonElement js, string path)
		{
			JsonElement je;
			if (js.TryGetProperty("position", out je)) go.transform.localPosition = (Vector3)Value(typeof(Vector3), je, null);
			if (js.TryGetProperty("rotation", out je)) go.transform.localEulerAngles = (Vector3)Value(typeof(Vector3), je, null);
			if (js.TryGetProperty("active", out je)) go.m_activeSelf = je.GetBoolean();
			if (js.TryGetProperty("children", out je)) {
				foreach (JsonProperty child in je.EnumerateObject()) {
					var goChild = new GameObject(child.Name);
					goChild.transform.SetParent(go.transform, false);
					Build(goChild, child.Value, path);
				}
			}
			if (!js.TryGetProperty("components", out je)) return;
			foreach (JsonProperty comp in je.EnumerateObject()) {
				Type t = FindType(comp.Name);
				if (go.GetComponent(t) == null) go.AddComponent(t);
			}
		}

		/// <summary>
		/// An animator controller (a .controller file): "parameters" maps a name to its type (Bool,
		/// Int, Trigger); "states" lists the states, the first the default, each with "name", "length"
		/// in seconds, "loop", "next" (where a non-looping state goes when it ends), "machine" (the
		/// sub-machine it is in), "transitions"
		/// ([{"to": state, "param": bool parameter, "value": true or false}]) and "behaviours" (a
		/// StateMachineBehaviour type to its field values).
		/// </summary>
		static Object Controller(JsonElement js)
		{
			var rac = new RuntimeAnimatorController();
			JsonElement je;
			if (js.TryGetProperty("parameters", out je)) {
				foreach (JsonProperty p in je.EnumerateObject()) {
					rac.parameters.Add(new AnimatorControllerParameter { name = p.Name, type = (AnimatorControllerParameterType)Value(typeof(AnimatorControllerParameterType), p.Value, null) });
				}
			}
			foreach (JsonElement jsState in js.GetProperty("states").EnumerateArray()) {
				var st = new RuntimeAnimatorController.State();
				foreach (JsonProperty field in jsState.EnumerateObject()) {
					if (field.Name != "behaviours") {
						FieldInfo f = typeof(RuntimeAnimatorController.State).GetField(field.Name);
						f.SetValue(st, Value(f.FieldType, field.Value, null));
						continue;
					}
					foreach (JsonProperty b in field.Value.EnumerateObject()) {
						var smb = (StateMachineBehaviour)Activator.CreateInstance(FindType(b.Name), true);
						SetObject(smb, b.Value, null);
						st.behaviours.Add(smb);
					}
				}
				rac.states.Add(st);
			}
			return rac;
		}

		static void SetFields(GameObject go, JsonElement js, string path)
		{
			JsonElement je;
			if (js.TryGetProperty("children", out je)) {
				foreach (JsonProperty child in je.EnumerateObject()) SetFields(go.transform.Find(child.Name).gameObject, child.Value, path);
			}
			if (!js.TryGetProperty("components", out je)) return;
			foreach (JsonProperty comp in je.EnumerateObject()) {
				Component c = go.GetComponent(FindType(comp.Name));
				SetObject(c, comp.Value, go.transform.root.gameObject);
				var given = new HashSet<string>();
				foreach (JsonProperty field in comp.Value.EnumerateObject()) given.Add(field.Name);
				Fill(c, path, PLACEHOLDER_DEPTH, given);
			}
		}

		static void SetObject(object obj, JsonElement js, GameObject root)
		{
			foreach (JsonProperty field in js.EnumerateObject()) {
				FieldInfo f = obj.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (f == null) throw new ArgumentException(obj.GetType().Name + " has no field " + field.Name);
				f.SetValue(obj, Value(f.FieldType, field.Value, root));
			}
		}

		static Type FindType(string name)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
				Type t = a.GetType(name) ?? a.GetType("UnityEngine." + name) ?? a.GetType("UnityEngine.UI." + name);
				if (t != null) return t;
			}
			throw new ArgumentException("no component type " + name);
		}

		static object Value(Type t, JsonElement je, GameObject root)
		{
			if (typeof(Object).IsAssignableFrom(t) && je.ValueKind == JsonValueKind.String) {
				if (je.GetString().StartsWith("/")) return Load(je.GetString().Substring(1), t);
				Transform tr = je.GetString() == "" ? root.transform : root.transform.Find(je.GetString());
				if (t == typeof(GameObject)) return tr.gameObject;
				if (typeof(Component).IsAssignableFrom(t)) return tr.GetComponent(t) ?? tr.gameObject.AddComponent(t);
				return Load(je.GetString(), t);
			}
			if (t.IsEnum) return je.ValueKind == JsonValueKind.String ? Enum.Parse(t, je.GetString()) : Enum.ToObject(t, je.GetInt32());
			if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Color)) {
				var a = new List<float>();
				foreach (JsonElement e in je.EnumerateArray()) a.Add(e.GetSingle());
				while (a.Count < 4) a.Add(t == typeof(Color) ? 1f : 0f);
				if (t == typeof(Vector2)) return new Vector2(a[0], a[1]);
				if (t == typeof(Vector3)) return new Vector3(a[0], a[1], a[2]);
				return new Color(a[0], a[1], a[2], a[3]);
			}
			if (typeof(Events.UnityEventBase).IsAssignableFrom(t)) {
				// Wired calls: [{"target": path, "method": "Type.Method", "argument": value}]
				var ev = (Events.UnityEventBase)Activator.CreateInstance(t);
				foreach (JsonElement e in je.EnumerateArray()) {
					string[] name = e.GetProperty("method").GetString().Split('.');
					Type tTarget = FindType(name[0]);
					MethodInfo mi = tTarget.GetMethod(name[1]);
					JsonElement arg;
					ev.persistentCalls.Add(new Events.PersistentCall {
						target = (Object)Value(tTarget, e.GetProperty("target"), root),
						method = mi,
						argument = e.TryGetProperty("argument", out arg) ? Value(mi.GetParameters()[0].ParameterType, arg, root) : null,
					});
				}
				return ev;
			}
			if (t.IsArray) {
				var l = new List<object>();
				foreach (JsonElement e in je.EnumerateArray()) l.Add(Value(t.GetElementType(), e, root));
				Array arr = Array.CreateInstance(t.GetElementType(), l.Count);
				for (int i = 0; i < l.Count; i++) arr.SetValue(l[i], i);
				return arr;
			}
			if (je.ValueKind == JsonValueKind.Object && t != typeof(string)) {
				object v = Activator.CreateInstance(t);
				SetObject(v, je, root);
				return v;
			}
			return JsonSerializer.Deserialize(je.GetRawText(), t);
		}

		/// <summary>Gives a placeholder's serialized fields what the engine would: a placeholder prefab
		/// for a field named as a prefab, child objects for other object references, empty strings,
		/// arrays and lists, and new serializable values.</summary>
		static void Fill(object obj, string path, int depth, HashSet<string> given = null)
		{
			Component owner = obj as Component;
			for (Type t = obj.GetType(); t != null && t.Assembly != typeof(Object).Assembly && t != typeof(object); t = t.BaseType) {
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
					if (f.GetValue(obj) != null || (given != null && given.Contains(f.Name))) continue;
					Type ft = f.FieldType;
					object v = null;
					if (ft == typeof(string)) v = "";
					else if (ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
					else if (typeof(IList).IsAssignableFrom(ft) && !ft.IsAbstract && !ft.IsInterface) v = Activator.CreateInstance(ft);
					else if (f.Name.ToLowerInvariant().EndsWith("prefab") && (ft == typeof(GameObject) || typeof(Component).IsAssignableFrom(ft))) v = Load(path + "/" + f.Name, ft);
					else if (owner != null && depth > 0 && (ft == typeof(GameObject) || typeof(Component).IsAssignableFrom(ft)) && !ft.IsAbstract) {
						var go = new GameObject(f.Name);
						go.transform.SetParent(owner.transform, false);
						if (ft == typeof(GameObject)) v = go;
						else if (typeof(Transform).IsAssignableFrom(ft)) v = go.transform;
						else {
							v = go.AddComponent(ft);
							Fill(v, path, depth - 1);
						}
					}
					else if (typeof(Object).IsAssignableFrom(ft) && !typeof(Component).IsAssignableFrom(ft) && ft != typeof(GameObject)) v = Blank(ft);
					else if (ft.IsClass && ft.IsSerializable && !typeof(Delegate).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null && depth > 0) {
						v = Activator.CreateInstance(ft);
						Fill(v, path, depth - 1);
					}
					if (v != null) f.SetValue(obj, v);
				}
			}
		}
	}

	public static class PlayerPrefs
	{
		static readonly Dictionary<string, object> s_prefs = new Dictionary<string, object>();

		public static int GetInt(string key, int defaultValue) { object v; return s_prefs.TryGetValue(key, out v) ? (int)v : defaultValue; }
		public static void SetInt(string key, int value) { s_prefs[key] = value; }
		public static void DeleteAll() { s_prefs.Clear(); }
	}
}

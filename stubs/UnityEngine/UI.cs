// Engine stand-in: UI. Events (UnityEvent and its listeners), EventSystems (pointer data and the
// handler interfaces, called by whoever clicks), the UI components (Graphic, Image, Text, Button,
// Toggle, Slider, Dropdown, InputField, ScrollRect, layout) and RectTransform, Canvas, CanvasGroup.
// Values are kept and nothing is drawn; events, clicks and value changes are real.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	/// <summary>A call wired in a prefab: a method of an object, with its argument if it takes one.</summary>
	public class PersistentCall
	{
		public Object target;
		public System.Reflection.MethodInfo method;
		public object argument;
	}

	/// <summary>Calls wired in the prefab, kept by a copy with their targets mapped to the copy's
	/// objects; listeners added at run time, which a copy starts without (see Object.Instantiate).</summary>
	public abstract class UnityEventBase
	{
		public List<PersistentCall> persistentCalls = new List<PersistentCall>();
		internal List<Delegate> m_calls = new List<Delegate>();

		protected void InvokePersistent(object[] args)
		{
			foreach (PersistentCall pc in persistentCalls.ToArray()) {
				if (!pc.target) continue;
				int c = pc.method.GetParameters().Length;
				pc.method.Invoke(pc.target, c == 0 ? null : pc.argument != null ? new object[] { pc.argument } : args);
			}
		}
	}

	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { m_calls.Add(call); }
		public void Invoke() { InvokePersistent(null); foreach (UnityAction a in m_calls.ToArray()) a(); }
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { m_calls.Add(call); }
		public void Invoke(T0 arg0) { InvokePersistent(new object[] { arg0 }); foreach (UnityAction<T0> a in m_calls.ToArray()) a(arg0); }
	}

	public class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) { m_calls.Add(call); }
		public void Invoke(T0 arg0, T1 arg1) { InvokePersistent(new object[] { arg0, arg1 }); foreach (UnityAction<T0, T1> a in m_calls.ToArray()) a(arg0, arg1); }
	}
}

namespace UnityEngine.EventSystems
{
	public class BaseEventData { }

	/// <summary>What the pointer did; whoever clicks or drags fills it and calls the handlers.</summary>
	public class PointerEventData : BaseEventData
	{
		public Vector2 position;
		public Vector2 pressPosition;
		public Vector2 scrollDelta;
		public bool dragging;
	}

	public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IInitializePotentialDragHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
	public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
	public interface ISelectHandler { void OnSelect(BaseEventData eventData); }

	/// <summary>Base of the UI components; the player loop finds these messages by name.</summary>
	public class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
		public virtual bool IsActive() { return isActiveAndEnabled; }
	}
}

namespace UnityEngine
{
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

	public class Font : Object { }

	public struct UIVertex
	{
		public Vector3 position;
	}

	public struct TextGenerationSettings
	{
		public FontStyle fontStyle;
		public int fontSize;
		public Vector2 generationExtents;
	}

	/// <summary>Lays out no glyphs; the preferred sizes are an estimate of half the font size per character.</summary>
	public class TextGenerator
	{
		readonly List<UIVertex> m_verts = new List<UIVertex>();
		public IList<UIVertex> verts { get { return m_verts; } }
		public bool Populate(string str, TextGenerationSettings settings) { return true; }
		public float GetPreferredWidth(string str, TextGenerationSettings settings)
		{
			int cch = 0;
			foreach (string line in (str ?? "").Split('\n')) cch = Math.Max(cch, line.Length);
			return cch * settings.fontSize * 0.5f;
		}
		public float GetPreferredHeight(string str, TextGenerationSettings settings)
		{
			float wMax = settings.generationExtents.x;
			int cLine = 0;
			foreach (string line in (str ?? "").Split('\n')) {
				float w = line.Length * settings.fontSize * 0.5f;
				cLine += wMax > 0 && w > wMax ? Mathf.CeilToInt(w / wMax) : 1;
			}
			return cLine * settings.fontSize;
		}
	}

	/// <summary>A rectangle in its parent's rectangle: anchors, pivot, size and position.</summary>
	public class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }

		public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta = new Vector2(100, 100);
		public Vector2 pivot = new Vector2(0.5f, 0.5f);

		Rect parentRect { get { var p = parent as RectTransform; return p == null ? new Rect() : p.rect; } }

		public Rect rect {
			get {
				Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentRect.size);
				return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			Vector2 sd = sizeDelta;
			sd[i] = size - parentRect.size[i] * (anchorMax[i] - anchorMin[i]);
			sizeDelta = sd;
		}
	}

	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint); }
	}

	public class Canvas : Behaviour
	{
		public int sortingLayerID;
		public int sortingOrder;
		/// <summary>Nothing is laid out or drawn, so there is nothing to bring up to date.</summary>
		public static void ForceUpdateCanvases() { }
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
		public bool interactable = true;
		public bool blocksRaycasts = true;
	}
}

namespace UnityEngine.UI
{
	public class VertexHelper
	{
		readonly List<UIVertex> m_verts = new List<UIVertex>();
		readonly List<int> m_indices = new List<int>();

		public void Clear() { m_verts.Clear(); m_indices.Clear(); }
		public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { m_verts.Add(new UIVertex { position = position }); }
		public void AddTriangle(int idx0, int idx1, int idx2) { m_indices.Add(idx0); m_indices.Add(idx1); m_indices.Add(idx2); }
		public void AddUIVertexQuad(UIVertex[] verts)
		{
			int i = m_verts.Count;
			m_verts.AddRange(verts);
			AddTriangle(i, i + 1, i + 2);
			AddTriangle(i + 2, i + 3, i);
		}
	}

	public static class CanvasUpdateRegistry
	{
		/// <summary>No layout pass ever runs here.</summary>
		public static bool IsRebuildingLayout() { return false; }
	}

	/// <summary>A drawn UI element; nothing builds its mesh or draws it.</summary>
	public class Graphic : UIBehaviour
	{
		static Material s_defaultGraphicMaterial;
		protected static Texture2D s_WhiteTexture = new Texture2D(1, 1);

		public Color color = Color.white;
		public Material material;

		public static Material defaultGraphicMaterial {
			get { if (s_defaultGraphicMaterial == null) s_defaultGraphicMaterial = new Material(Shader.Find("UI/Default")); return s_defaultGraphicMaterial; }
		}

		public virtual Texture mainTexture { get { return s_WhiteTexture; } }
		public RectTransform rectTransform { get { return transform as RectTransform; } }

		public virtual void SetVerticesDirty() { }
		public virtual void SetMaterialDirty() { }
		public Vector2 PixelAdjustPoint(Vector2 point) { return point; }
		protected virtual void UpdateGeometry() { }
		protected virtual void UpdateMaterial() { }
		protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }

		protected override void OnDisable() { }
	}

	public class MaskableGraphic : Graphic { }

	public class Image : MaskableGraphic
	{
		public Sprite sprite;
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture;
	}

	public class Text : MaskableGraphic
	{
		protected string m_Text = "";
		protected bool m_DisableFontTextureRebuiltCallback;
		TextGenerator m_gen, m_genLayout;

		public Font font;
		public int fontSize = 14;
		public FontStyle fontStyle;
		public TextAnchor alignment;

		public virtual string text {
			get { return m_Text; }
			set { if (m_Text == (value ?? "")) return; m_Text = value ?? ""; SetVerticesDirty(); }
		}

		public TextGenerator cachedTextGenerator { get { return m_gen ?? (m_gen = new TextGenerator()); } }
		public TextGenerator cachedTextGeneratorForLayout { get { return m_genLayout ?? (m_genLayout = new TextGenerator()); } }
		public float pixelsPerUnit { get { return 1f; } }

		public TextGenerationSettings GetGenerationSettings(Vector2 extents)
		{
			return new TextGenerationSettings { fontStyle = fontStyle, fontSize = fontSize, generationExtents = extents };
		}
		public static Vector2 GetTextAnchorPivot(TextAnchor anchor) { return new Vector2((int)anchor % 3 * 0.5f, 1f - (int)anchor / 3 * 0.5f); }

		public virtual float preferredWidth { get { return cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; } }
		public virtual float preferredHeight { get { return cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0))) / pixelsPerUnit; } }
	}

	/// <summary>A control that can be pressed; interactable only while it and every CanvasGroup above it allow it.</summary>
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
	{
		public bool interactable = true;

		public virtual bool IsInteractable()
		{
			if (!interactable) return false;
			for (Transform t = transform; t != null; t = t.parent) {
				foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
			}
			return true;
		}

		protected override void OnEnable() { }
		public virtual void OnPointerDown(PointerEventData eventData) { }
		public virtual void OnPointerUp(PointerEventData eventData) { }
	}

	public class Button : Selectable, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		/// <summary>A click: onClick runs when the button is active and interactable.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (IsActive() && IsInteractable()) onClick.Invoke();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		public class ToggleEvent : UnityEvent<bool> { }

		bool m_IsOn;
		public ToggleEvent onValueChanged = new ToggleEvent();

		public bool isOn {
			get { return m_IsOn; }
			set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
		}

		/// <summary>A click flips the toggle when it is active and interactable.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (IsActive() && IsInteractable()) isOn = !isOn;
		}
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }

		float m_MinValue, m_MaxValue = 1f, m_Value;
		public SliderEvent onValueChanged = new SliderEvent();

		public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value); } }
		public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value); } }
		/// <summary>Kept between minValue and maxValue; a change raises onValueChanged.</summary>
		public float value { get { return m_Value; } set { Set(value); } }

		void Set(float v)
		{
			v = Mathf.Clamp(v, m_MinValue, m_MaxValue);
			if (m_Value == v) return;
			m_Value = v;
			onValueChanged.Invoke(v);
		}
	}

	public class Scrollbar : Selectable { }

	public class Dropdown : Selectable, IPointerClickHandler
	{
		public class OptionData
		{
			public string text;
		}
		public class DropdownEvent : UnityEvent<int> { }

		int m_Value;
		GameObject m_Blocker;
		public List<OptionData> options = new List<OptionData>();
		public DropdownEvent onValueChanged = new DropdownEvent();

		/// <summary>The chosen option, kept within the options; a change raises onValueChanged.</summary>
		public int value {
			get { return m_Value; }
			set {
				if (options.Count == 0) return;
				int v = Mathf.Clamp(value, 0, options.Count - 1);
				if (m_Value == v) return;
				m_Value = v;
				onValueChanged.Invoke(v);
			}
		}

		public void AddOptions(List<string> options) { foreach (string s in options) this.options.Add(new OptionData { text = s }); }
		public void ClearOptions() { options.Clear(); m_Value = 0; }

		/// <summary>A click opens the list, behind which a blocker catches the click that closes it.</summary>
		public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) Show(); }
		public void Show() { if (m_Blocker == null) m_Blocker = CreateBlocker(GetComponentInParent<Canvas>()); }
		public void Hide() { if (m_Blocker != null) DestroyBlocker(m_Blocker); m_Blocker = null; }

		protected virtual GameObject CreateBlocker(Canvas rootCanvas)
		{
			var blocker = new GameObject("Blocker");
			if (rootCanvas != null) blocker.transform.SetParent(rootCanvas.transform, false);
			return blocker;
		}
		protected virtual void DestroyBlocker(GameObject blocker) { Destroy(blocker); }

		/// <summary>A copy has its own options and no open list.</summary>
		internal override void ResetState()
		{
			base.ResetState();
			options = options.ConvertAll(o => new OptionData { text = o.text });
			m_Blocker = null;
		}
	}

	/// <summary>A line of text to type into. Whoever types calls Append; Return or keypad Enter ends the edit, Escape cancels it.</summary>
	public class InputField : Selectable
	{
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);
		public class OnChangeEvent : UnityEvent<string> { }
		public class SubmitEvent : UnityEvent<string> { }

		string m_Text = "";
		string m_textAtStart = "";
		bool m_fFocused;
		public int characterLimit;
		public OnValidateInput onValidateInput;
		public OnChangeEvent onValueChanged = new OnChangeEvent();
		public SubmitEvent onEndEdit = new SubmitEvent();
		public bool wasCanceled { get; private set; }
		public bool isFocused { get { return m_fFocused; } }

		public string text {
			get { return m_Text; }
			set {
				string s = value ?? "";
				if (characterLimit > 0 && s.Length > characterLimit) s = s.Substring(0, characterLimit);
				if (m_Text == s) return;
				m_Text = s;
				onValueChanged.Invoke(s);
			}
		}

		public void ActivateInputField()
		{
			if (m_fFocused || !IsActive() || !IsInteractable()) return;
			m_fFocused = true;
			wasCanceled = false;
			m_textAtStart = m_Text;
		}
		public void DeactivateInputField()
		{
			if (!m_fFocused) return;
			m_fFocused = false;
			onEndEdit.Invoke(m_Text);
		}
		public void MoveTextEnd(bool shift) { }

		void Update()
		{
			if (m_fFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) DeactivateInputField();
		}

		/// <summary>Typed characters, into the field as if clicked first: each passes onValidateInput ((char)0 drops it) and the character limit. '\x1b' cancels.</summary>
		public void Append(string input)
		{
			ActivateInputField();
			if (!m_fFocused) return;
			foreach (char c in input) {
				if (c == '\x1b') { wasCanceled = true; text = m_textAtStart; DeactivateInputField(); return; }
				char ch = onValidateInput != null ? onValidateInput(m_Text, m_Text.Length, c) : c;
				if (ch == 0 || (characterLimit > 0 && m_Text.Length >= characterLimit)) continue;
				text = m_Text + ch;
			}
		}
	}

	public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		public RectTransform content;
		public RectTransform viewport;
		public bool horizontal = true;
		public bool vertical = true;
		public float scrollSensitivity = 1f;
		public Scrollbar verticalScrollbar;
		/// <summary>Where the view sits over the content, 0..1 on each axis (kept, not applied to the content).</summary>
		public Vector2 normalizedPosition = new Vector2(0, 1);
		public float horizontalNormalizedPosition { get { return normalizedPosition.x; } set { normalizedPosition.x = value; } }
		public float verticalNormalizedPosition { get { return normalizedPosition.y; } set { normalizedPosition.y = value; } }

		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }
	}

	public abstract class LayoutGroup : UIBehaviour
	{
		public RectOffset padding = new RectOffset();
		public TextAnchor childAlignment;
		/// <summary>No layout pass runs: children keep the places they were given.</summary>
		public virtual void SetLayoutHorizontal() { }
		public virtual void SetLayoutVertical() { }

		/// <summary>A copy has its own padding.</summary>
		internal override void ResetState()
		{
			base.ResetState();
			padding = new RectOffset { left = padding.left, right = padding.right, top = padding.top, bottom = padding.bottom };
		}
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing;
	}
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

	public class GridLayoutGroup : LayoutGroup
	{
		public Vector2 cellSize = new Vector2(100, 100);
		public Vector2 spacing;
		public int constraintCount = 2;
	}

	public class LayoutElement : UIBehaviour
	{
		public float minWidth = -1, minHeight = -1, preferredWidth = -1;
	}

	public class AspectRatioFitter : UIBehaviour
	{
		public float aspectRatio = 1f;
	}

	public class CanvasScaler : UIBehaviour
	{
		public float referencePixelsPerUnit = 100f;
	}
}

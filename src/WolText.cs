/*
 * Text component that draws bold and link markup itself instead of leaving it to rich text. Tags
 * are stripped before glyph generation. OnPopulateMesh then walks the raw text in step with the
 * generated quads, thickening bold glyphs with shifted copies and gathering link glyph boxes into
 * per-link records backed by pooled Link children. SetVerticesDirty returns those Links to the
 * pool before each rebuild. FontSwitcher can switch the font relative to the size captured at
 * Awake, and layout sizes are measured on the stripped text.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

[AddComponentMenu("UI/WolText", 10)]
public class WolText : Text {
  /// <summary>
  /// Each link glyph box grows by this fraction of its size on every side, so a 10 by 20 box
  /// becomes 13 by 26.
  /// </summary>
  const float LINK_INFLATE_RATIO = 0.15f;

  public const string DEFAULT_TEXT = "WoL Text";

  static Regex RE_REMOVEBOLD = new Regex(@"<\/?b>");
  static Regex RE_REMOVELINK = new Regex(@"<\/?link[^>]*>");

	/// <summary>
	/// At font size 24 the default gives 1 pixel of thickening; at 36 it gives 1.5.
	/// </summary>
	[Tooltip("Boldness = offset pixels / font size")]
	[SerializeField][Range(0, 1)]
	float m_Boldness = 1f / 24f;

  /// <summary>
  /// SetFont adds its offset to this Awake-time size rather than to the current size, so repeated
  /// calls do not pile up.
  /// </summary>
  int m_sizeBase;
  /// <summary>
  /// One record per opened link tag in the current mesh; new glyph boxes always go to the last
  /// record.
  /// </summary>
  List<LinkRecord> m_aryLinkrec;
  /// <summary>
  /// Pool of unused Link objects, taken from the end when a new box needs one.
  /// </summary>
  List<Link> m_aryLink;

  protected override void Awake() {
    base.Awake();
    m_sizeBase = fontSize;
    FontSwitcher.AddText(this);
  }

  protected override void OnDestroy() {
    base.OnDestroy();
    FontSwitcher.RemoveText(this);
  }
  
  public void SetFont(Font font, int sizeOffset) {
    this.font = font;
    this.fontSize = m_sizeBase + sizeOffset;
  }

  void StartLink(string strRef) {
    LinkRecord lr = new LinkRecord();
    lr.rects = new List<Rect>();
    lr.href = strRef;
    lr.links = new List<Link>();

    if (m_aryLinkrec == null) {
      m_aryLinkrec = new List<LinkRecord>();
    }
    m_aryLinkrec.Add(lr);
  }

  /// <summary>
  /// verts[0] and verts[2] are treated as opposite corners, and quads with zero width or height add
  /// nothing.
  /// </summary>
  void AppendLinkRect(UIVertex[] verts) {
    Vector2 posLL = Vector2.Min(verts[0].position, verts[2].position);
    Vector2 posUR = Vector2.Max(verts[0].position, verts[2].position);
    if (posLL.y == posUR.y || posLL.x == posUR.x) {
      return;
    }
    
    Vector2 delta = (posUR - posLL) * LINK_INFLATE_RATIO;
    posLL -= delta;
    posUR += delta;
    Rect rect = new Rect(posLL, posUR - posLL);

    var rects = m_aryLinkrec[m_aryLinkrec.Count-1].rects;
    var links = m_aryLinkrec[m_aryLinkrec.Count-1].links;
    if (rects.Count > 0) {
      Rect rectPrev = rects[rects.Count-1];
      // A box lying further right on an overlapping line widens the previous box and its Link, so
      // each line of link text ends up as one rectangle.
      if (rect.xMin > rectPrev.xMin && rect.xMax > rectPrev.xMax && rect.yMin < rectPrev.yMax && rect.yMax > rectPrev.yMin) {
        rectPrev.min = Vector2.Min(rectPrev.min, rect.min);
        rectPrev.max = Vector2.Max(rectPrev.max, rect.max);
        rects[rects.Count-1] = rectPrev;

        var link = links[links.Count-1];
        link.UpdateRect(rectPrev);
        return;
      }
    }

    rects.Add(rect);

    Link linkNew;
    if (m_aryLink != null && m_aryLink.Count > 0) {
      linkNew = m_aryLink[m_aryLink.Count-1];
      m_aryLink.RemoveAt(m_aryLink.Count - 1);
      linkNew.gameObject.SetActive(true);
    } else {
      linkNew = new GameObject("link_" + m_aryLinkrec.Count, typeof(Link)).GetComponent<Link>();
      linkNew.transform.SetParent(transform, false);
    }
    linkNew.href = m_aryLinkrec[m_aryLinkrec.Count-1].href;
    linkNew.UpdateRect(rect);
    links.Add(linkNew);
  }

  /// <summary>
  /// Moves every Link into the pool, drops all records and then deactivates the pool.
  /// </summary>
  void ClearLinks() {
    if (m_aryLinkrec != null) {
      if (m_aryLink == null) {
        m_aryLink = new List<Link>();
      }

      for (int iRec = 0; iRec < m_aryLinkrec.Count; iRec++) {
        List<Link> links = m_aryLinkrec[iRec].links;
        for (int iLink = 0; iLink < links.Count; iLink++) {
          Link link = links[iLink];
          m_aryLink.Add(link);
        }
      }
      m_aryLinkrec.Clear();

      if (CanvasUpdateRegistry.IsRebuildingLayout()) {
        //We're in the middle of rebuilding the layout. We are unable to deactivate the extra links because that would cause a rebuild loop
        //To wait until we're done rebuilding we run an IEnumerator last on the main thread
        StartCoroutine(IenDeactivateExtraLinkRects());
      } else {
        DeactivateExtraLinkRects();
      }
    }
  }

  IEnumerator IenDeactivateExtraLinkRects() {
    yield return new WaitForEndOfFrame();
    DeactivateExtraLinkRects();
  }
  /// <summary>
  /// Deactivates only what is still pooled when it runs, so links a rebuild took back out before a
  /// deferred call stay active.
  /// </summary>
  void DeactivateExtraLinkRects() {
    for (int i = 0; i < m_aryLink.Count; i++) {
      m_aryLink[i].gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Links are cleared before every mesh rebuild so OnPopulateMesh can rebuild them from the
  /// current text.
  /// </summary>
  public override void SetVerticesDirty() {
    ClearLinks();
    base.SetVerticesDirty();
  }
  
  /// <summary>
  /// Tells whether str occurs in aCh at iCh, and returns false unless at least one character
  /// follows the match.
  /// </summary>
  static bool FIsNext(char[] aCh, int iCh, string str) {
    char[] arystr = str.ToCharArray();
    int cch = arystr.Length;
    if (iCh + cch >= aCh.Length) {
      return false;
    }

    for (int i = 0; i < cch; i++) {
      if (arystr[i] != aCh[iCh+i]) {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Removes bold and link tags, which this class draws itself; other rich text tags are left for
  /// the generator.
  /// </summary>
  static string StrNoBold(string strIn) {
    string str = StripRegex(strIn, RE_REMOVEBOLD);
    str = StripRegex(str, RE_REMOVELINK);
    return str;
  }

  /// <summary>
  /// Joins the text between matches, so "a&lt;b&gt;c&lt;/b&gt;d" becomes "acd"; input with no
  /// matches is returned unchanged.
  /// </summary>
  static string StripRegex(string strIn, Regex regex) {
    string strOut;
    MatchCollection mc = regex.Matches(strIn);
    if (mc.Count == 0) {
      strOut = strIn;
    } else {
      strOut = string.Empty;
      int iBegin = 0;
      for (int i = 0; i < mc.Count; i++) {
        Match m = mc[i];
        if (m.Index > iBegin) {
          strOut += strIn.Substring(iBegin, m.Index - iBegin);
        }
        iBegin = m.Index + m.Length;
      }
      if (iBegin < strIn.Length) {
        strOut += strIn.Substring(iBegin, strIn.Length - iBegin);
      }
    }
    return strOut;
  }

  protected override void OnPopulateMesh(VertexHelper toFill) {
    if (font == null) {
      return;
    }

    // We don't care if we the font Texture changes while we are doing our Update.
    // The end result of cachedTextGenerator will be valid for this instance.
    // Otherwise we can get issues like Case 619238.
    m_DisableFontTextureRebuiltCallback = true;

    Vector2 extents;
    Rect rectBounds = rectTransform.rect;
    extents = rectBounds.size;

		var settings = GetGenerationSettings(extents);
		bool boldItalic = false;
		// Bold in the font style is removed from the generator settings and applied through the
		// same duplicated-quad thickening as <b> tags, while italic is kept.
		switch (settings.fontStyle) {
			case FontStyle.Bold:
				boldItalic = true;
				settings.fontStyle = FontStyle.Normal;
				break;
			case FontStyle.BoldAndItalic:
				boldItalic = true;
				settings.fontStyle = FontStyle.Italic;
				break;
		}

    // Glyphs come from the stripped text, so the raw-text walk below must consume no vertices for
    // tag characters.
    string strNoBold = StrNoBold(text);
    cachedTextGenerator.Populate(strNoBold, settings);

    Rect rect = this.rectTransform.rect;
    // The corner picked by the alignment pivot is snapped to pixels, and the same shift is added
    // to every vertex.
    Vector2 pivot = GetTextAnchorPivot(alignment);
    var refPos = Vector2.zero;
    refPos.x = pivot.x == 1 ? rect.xMax : rect.xMin;
    refPos.y = pivot.y == 0 ? rect.yMin : rect.yMax;
    var roundingOffset = PixelAdjustPoint(refPos) - refPos;

    IList<UIVertex> verts = cachedTextGenerator.verts;
    float unitsPerPixel = 1/pixelsPerUnit;
    //Last 4 verts are always a new line... (\n)
    int nCountVertsUsed = verts.Count - 4;

    char[] aryCh = text.ToCharArray();

    // Thickening is split into whole-unit copies and a remainder: an offset of 1.5 gives one copy
    // at +1 and one more at +1.5.
    var offset = m_Boldness * this.fontSize;
    var cchDupAbove = (int)offset;
    var xOffsetBold = offset - cchDupAbove;

    toFill.Clear();

    int iBoldCount = 0;
    int iLinkCount = 0;
    int iCh = 0;
    // Walks the raw text, where every character outside a tag consumes the next four generated
    // vertices.
    for (int i_vert = 0; i_vert < aryCh.Length; i_vert++) {
      // <b>
      if (aryCh[i_vert] == '<') {
        if (FIsNext(aryCh, i_vert, "<b>")) {
          iBoldCount++;
          i_vert += 2;//skip extra 2 chars ("b>")
          continue;
        } else if (FIsNext(aryCh, i_vert, "</b>")) {
          iBoldCount--;
          i_vert += 3;//skip extra 3 chars ("/b>")
          continue;
        } else if (FIsNext(aryCh, i_vert, "<link=")) {
          // Now past "<link=". The href runs to the next '>', which the loop increment then steps
          // over, and an empty href opens no record.
          i_vert += 6;
          //Get link string
          int iBegin = i_vert;
          for (; i_vert < aryCh.Length; i_vert++) {
            if (aryCh[i_vert] == '>') {
              break;
            }
          }
          if (i_vert > iBegin) {
            iLinkCount++;
            StartLink(new string(aryCh, iBegin, i_vert - iBegin));
          }
          continue;
        } else if (FIsNext(aryCh, i_vert, "</link>")) {
          iLinkCount--;
          i_vert += 6;
          continue;
        }
      }

      // Stops once less than a full quad is left before the excluded trailing vertices.
      if (iCh > nCountVertsUsed - 4) {
        break;
      }

      for (int iCorner = 0; iCorner < 4; iCorner++) {
        //Per <char>*4 vert
        m_TempVerts[iCorner] = verts[iCh++];
        m_TempVerts[iCorner].position *= unitsPerPixel;
        m_TempVerts[iCorner].position.x += roundingOffset.x;
        m_TempVerts[iCorner].position.y += roundingOffset.y;
      }
      toFill.AddUIVertexQuad(m_TempVerts);

      // The link box is taken from the unshifted glyph, before the bold copies below move the
      // shared buffer.
      if (iLinkCount > 0) {
          AppendLinkRect(m_TempVerts);
      }

      if (boldItalic || iBoldCount > 0) {
        // Each copy sits one unit further right than the one before, and a final copy adds the
        // fractional remainder.
        for (int i = 0; i < cchDupAbove; i++) {
          for (int iCorner = 0; iCorner < 4; iCorner++) {
            m_TempVerts[iCorner].position.x += 1;
          }
          toFill.AddUIVertexQuad(m_TempVerts);
        }
        if (xOffsetBold > 0.0001f) {
          for (int iCorner = 0; iCorner < 4; iCorner++) {
            m_TempVerts[iCorner].position.x += xOffsetBold;
          }
          toFill.AddUIVertexQuad(m_TempVerts);
        }
      }
    }

    m_DisableFontTextureRebuiltCallback = false;
  }
  /// <summary>
  /// Scratch quad reused for every glyph.
  /// </summary>
  private readonly UIVertex[] m_TempVerts = new UIVertex[4];


  public override float preferredWidth {
    get {
      var settings = GetGenerationSettings(Vector2.zero);
      string strNoBold = StrNoBold(text);
      // Measured on stripped text in units and rounded up to the next even integer, so 37.2
      // becomes 38 and 38.5 becomes 40.
      float w = cachedTextGeneratorForLayout.GetPreferredWidth(strNoBold, settings) / pixelsPerUnit;
      int wRet = Mathf.CeilToInt(w);
      if (wRet % 2 != 0) {
        wRet++;
      }
      return wRet;
    }
  }

  public override float preferredHeight {
    get {
      // Wraps at the current rect width and rounds up to an even value in the same way as the
      // width.
      var settings = GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0.0f));
      string strNoBold = StrNoBold(text);
      float h = cachedTextGeneratorForLayout.GetPreferredHeight(strNoBold, settings) / pixelsPerUnit;
      int hRet = Mathf.CeilToInt(h);
      if (hRet % 2 != 0) {
        hRet++;
      }
      return hRet;
    }
  }

  /// <summary>
  /// rects and links are parallel: the Link at each index covers the rectangle at the same index.
  /// </summary>
  private struct LinkRecord {
    public List<Rect> rects;
    public List<Link> links;
    public string href;
  }

  /// <summary>
  /// Draws each link rectangle as a blue wire box in world space.
  /// </summary>
  private void OnDrawGizmos() {
    if (m_aryLinkrec == null) {
      return;
    }

    Gizmos.color = Color.blue;
    for (int i = 0; i < m_aryLinkrec.Count; i++) {
      var linkRec = m_aryLinkrec[i];
      for (int j = 0; j < linkRec.rects.Count; j++) {
        Rect rect = linkRec.rects[j];
        var posGiz = transform.TransformPoint(rect.center);
        var sizeGiz = transform.TransformVector(rect.size);
        Gizmos.DrawWireCube(posGiz, sizeGiz);
      }
    }
  }
}

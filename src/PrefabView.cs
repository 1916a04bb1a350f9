/*
 * Renders a prefab into a RawImage. Each view gets its own camera and RenderTexture, creates them
 * lazily in Update, and places the prefab instance at a world slot chosen by its index in a static
 * list, so views do not see each other. Every frame it repositions the object and camera and
 * resizes the texture to the RectTransform scaled by screen height against 768. OnDestroy frees
 * the camera, the instance and the texture.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

public class PrefabView : MonoBehaviour 
{
    public Camera cameraPrefab;
    public GameObject objectPrefab;
    public RawImage imageTarget;
    public Vector3 cameraOffset = new Vector3(0f, 0f, -100f);

    private Camera m_cam;
    private GameObject m_gobj;
    private RenderTexture m_texrend;
    /// <summary>
    /// Registration order in Start sets each view's slot. Removing a view shifts later indices, and
    /// their objects move on the next Update.
    /// </summary>
    private static List<PrefabView> s_aryPview = new List<PrefabView>();
    
    /// <summary>
    /// Example: a view at index 2 sits at x = 12000, z = 3000.
    /// </summary>
    private const float BASE_X = 10000f;
    private const float DX_PER_PVIEW = 1000f;
    private const float BASE_Z = 1000f;
    private const float DZ_PER_PVIEW = 1000f;
    private const float CAMERA_Z = -100f;

    public GameObject prefabInstance { get{ return m_gobj; } }

    void Start()
    { 
        s_aryPview.Add(this); 
    }
    
    void OnDestroy()
    {
        s_aryPview.Remove(this);

        // Destroy the camera and the instantiated child
        if (m_cam != null)
            GameObject.Destroy(m_cam.gameObject);
        if (m_gobj != null)
            GameObject.Destroy(m_gobj);
        if (m_texrend != null)
            GameObject.Destroy(m_texrend);
    }

    /// <summary>
    /// The camera is enabled and disabled with this component, so hidden views stop rendering.
    /// </summary>
    void OnDisable()
    {
        if (m_cam != null)
            m_cam.gameObject.SetActive(false);
    }

    void OnEnable()
    {
        if (m_cam != null)
            m_cam.gameObject.SetActive(true);
    }

    void Update() 
    {
        // Nothing is set up until cameraPrefab is assigned.
        if (m_cam == null)
        {
            // Attempt to instantiate the camera; if not available, wait
            if (cameraPrefab != null)
            {
                m_cam = Instantiate(cameraPrefab);
            }
            else
            {
                return;
            }
        }
        
        if (m_gobj == null && objectPrefab != null)
        {
            // Create hosted object if possible
            m_gobj = Instantiate(objectPrefab);
        }

        int iPview = s_aryPview.IndexOf(this);
        Vector3 pos = new Vector3(BASE_X + iPview * DX_PER_PVIEW, 0, 
            BASE_Z + iPview * DZ_PER_PVIEW);
        if (m_gobj != null)
        {
            // Place PView target at its own spot in the world
            m_gobj.transform.position = pos;
        }
       
        // Place camera at designated offset
        m_cam.transform.position = pos + cameraOffset;

        // Resize camera target
        RectTransform rt = transform as RectTransform;
        if (rt != null)
        {
            // Size up to screen pixels, be sure it's >= 1
            Rect r = rt.rect;
            // Example: a 1536-pixel screen gives hScale 2, so a 100x50 rect yields a 200-wide,
            // 100-tall texture. The first computed value comes from the rect width and is passed
            // as the texture width.
            float hScale = (float)Screen.height / 768f;
            int hTexRend = Mathf.Max(1, (int)(r.width * hScale));
            int wTexRend = Mathf.Max(1, (int)(r.height * hScale));

            // A size change reallocates the texture and rebinds it to both the camera and the
            // image.
            if (m_texrend == null || m_texrend.width != hTexRend || m_texrend.height != wTexRend)
            {
                GameObject.Destroy(m_texrend);
                m_texrend = new RenderTexture(hTexRend, wTexRend, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);
                m_texrend.name = string.Format("{0} {1}x{2}", gameObject.name, hTexRend, wTexRend);
                m_texrend.Create();
                m_cam.targetTexture = m_texrend;
                imageTarget.texture = m_texrend;
            }
            else if (!m_texrend.IsCreated())
            {
                // Texture was released; re-create it
                m_texrend.Create();
            }
        }
    }
}

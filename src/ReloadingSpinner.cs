/*
 * Fades in and spins an image while ModelLoader reports a reload, showing its status text, then
 * fades out and hides it. The fade goes to the CanvasGroup when one is assigned, otherwise to the
 * image color's alpha.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class ReloadingSpinner : MonoBehaviour
{
    public float spinSpeed = 1.0f;
    public float fadeRate = 4.0f;
    public CanvasGroup fadeGroup;
    public Text statusText;

    float m_uAlpha;

    Image m_image;
    Color m_color;

    void Start()
    {
        m_image = GetComponent<Image>();
        m_color = m_image.color;
    }

    void Update()
    {
        // Uses the Realtime clock for the fade and spin.
        float dt = ClockState.Dt( ClockState.Clock.Realtime );
        if (ModelLoader.Instance.isReloading)
        {
            // Example: fadeRate 4 takes 0.25 time units to go from 0 to fully visible.
            m_uAlpha = Mathf.Min( m_uAlpha + dt * fadeRate, 1.0f );
            if (fadeGroup != null)
            {
                // While reloading, the group blocks raycasts to what lies behind it.
                fadeGroup.blocksRaycasts = true;
                fadeGroup.interactable = true;
            }
            if (statusText != null)
                statusText.text = ModelLoader.Instance.reloadStatus;
        }
        else
        {
            m_uAlpha = Mathf.Max( 0.0f, m_uAlpha - dt * fadeRate );
            if (fadeGroup != null)
            {
                fadeGroup.blocksRaycasts = false;
                fadeGroup.interactable = false;
            }
            if (statusText != null)
                statusText.text = null;
        }

        m_color.a = m_uAlpha;
        if (fadeGroup == null)
            m_image.color = m_color;
        else
            fadeGroup.alpha = m_uAlpha;

        // Once fully faded, the image is disabled and no longer rotated.
        if (m_uAlpha <= 0.0f)
        {
            m_image.enabled = false;
            return;
        }

        m_image.enabled = true;
        Vector3 euler = transform.localEulerAngles;
        // spinSpeed is in turns per time unit. Subtracting from z turns it clockwise.
        euler.z -= spinSpeed * 360.0f * dt;
        transform.localEulerAngles = euler;
    }
}

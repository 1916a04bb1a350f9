/*
 * Blurs the rendered image as a post-process effect whose strength fades in while any caller holds
 * a Push and fades out once all are popped. LateUpdate moves m_uCur toward 1 or 0 on the Dialog
 * clock and sets the inherited isRunning flag. Run scales the blur by m_uCur, downsamples into
 * temporary textures and blurs them repeatedly before copying to the destination.
 */
using UnityEngine;
using System;

public class Blur: PostProcessEffect {
    private Material blurMaterial;

    private float m_uCur = 0;

    /// <summary>
    /// Shared by every Blur instance: a nonzero count makes each one fade toward full blur.
    /// </summary>
    private static int s_nPush = 0;

    [Range(0.0f, 2.0f)]
    public int downsample = 1;
    
    [Range(0.0f, 10.0f)]
    public float blurSize = 3.0f;

    [Range(1, 4)]
    public int blurIterations = 2;

    [Range(0, 1)]
    public float fadeTime = 0.5f;

    public static void Push() {
        s_nPush++;
    }

    /// <summary>
    /// Clamped at zero so an unmatched Pop cannot leave the count negative and delay a later fade
    /// in.
    /// </summary>
    public static void Pop() {
        if(s_nPush > 0) {
            s_nPush--;
        }
    }

	void Start () {
        var shset = Shader.Find("Custom/Blur Two Pass");
        blurMaterial = new Material(shset);
	}

    public override void OnEnable() {
    }

    void LateUpdate() {
        float dT = ClockState.Dt(ClockState.Clock.Dialog);

        // A zero delta, as when the Dialog clock is paused, freezes the fade where it is.
        if (dT <= 0.0f) {
            return;
        }

        float uTarget = s_nPush > 0 ? 1.0f : 0.0f;

        if (m_uCur > uTarget) {
            // Snaps when the whole fade fits in one frame, which also keeps a fadeTime of 0 from
            // being divided by.
            if (this.fadeTime < dT) {
                m_uCur = uTarget;
            } else {
                // Example: fadeTime 0.5 and dT 0.1 step by 0.2, so a full fade takes five such
                // frames.
                m_uCur -= dT / this.fadeTime;
                if (m_uCur < uTarget) {
                    m_uCur = uTarget;
                }
            }
        } else if (m_uCur < uTarget) {
            if (this.fadeTime < dT) {
                m_uCur = uTarget;
            } else {
                m_uCur += dT / this.fadeTime;
                if (m_uCur > uTarget) {
                    m_uCur = uTarget;
                }
            }
        }

        if (m_uCur < 0.0001f) {
            isRunning = false;
        } else {
            isRunning = true;
        }
    }

    public override void Run(RenderTexture rtexSrc, RenderTexture rtexDst) {

        if(m_uCur <= 0) {
            Graphics.Blit(rtexSrc, rtexDst);
            return;
        }

        float gBlurScaled = this.blurSize * m_uCur;
        // Example: downsample 1, blurSize 3 and full strength give gPixelSize 0.5 and offsets
        // (1.5, -1.5).
        float gPixelSize = 1.0f / (1.0f * (1 << this.downsample));
        blurMaterial.SetVector("_BlurOffsets", new Vector4(gBlurScaled * gPixelSize, -gBlurScaled * gPixelSize, 0.0f, 0.0f));

        rtexSrc.filterMode = FilterMode.Bilinear;

        int nResX = rtexSrc.width >> downsample;
        int nResY = rtexSrc.height >> downsample;

        RenderTexture rtexBlur = RenderTexture.GetTemporary(nResX, nResY, 0, rtexSrc.format);
        rtexBlur.filterMode = FilterMode.Bilinear;

        Graphics.Blit(rtexSrc, rtexBlur, this.blurMaterial);

        // Each pass blits into a fresh temporary and releases the one it read, so only one
        // temporary is held between steps; with i = 1 the same settings give offsets (4.5, 1.5).
        for (int i = 0; i < this.blurIterations; ++i) {
            float uBlurPasses = i * 1.0f;
            this.blurMaterial.SetVector("_BlurOffsets", new Vector4(gBlurScaled * (gPixelSize + uBlurPasses), -gBlurScaled * (gPixelSize - uBlurPasses), 0.0f, 0.0f));

            RenderTexture r2 = RenderTexture.GetTemporary(nResX, nResY, 0, rtexSrc.format);
            r2.filterMode = FilterMode.Bilinear;
            Graphics.Blit(rtexBlur, r2, this.blurMaterial);
            RenderTexture.ReleaseTemporary(rtexBlur);
            rtexBlur = r2;

            r2 = RenderTexture.GetTemporary(nResX, nResY, 0, rtexSrc.format);
            r2.filterMode = FilterMode.Bilinear;
            Graphics.Blit(rtexBlur, r2, this.blurMaterial);
            RenderTexture.ReleaseTemporary(rtexBlur);
            rtexBlur = r2;
        }

        Graphics.Blit(rtexBlur, rtexDst);

        RenderTexture.ReleaseTemporary(rtexBlur);
    }
}

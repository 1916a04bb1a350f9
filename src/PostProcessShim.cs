/*
 * Forwards the camera's rendered image through the shared effect chain.
 */
using UnityEngine;

public class PostProcessShim : MonoBehaviour
{
	private void OnRenderImage(RenderTexture rtexSrc, RenderTexture rtexDst)
	{
		PostProcessEffect.PostProcess(rtexSrc, rtexDst);
	}
}

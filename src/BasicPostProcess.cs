/*
 * Copies the source texture to the destination, through the material when one is set.
 */
using UnityEngine;

public class BasicPostProcess : PostProcessEffect {

  public Material material;

  public override void Run(RenderTexture rtexSrc, RenderTexture rtexDst) {
    if (material == null) {
      Graphics.Blit(rtexSrc, rtexDst);
    } else {
      Graphics.Blit(rtexSrc, rtexDst, material);
    }
  }
}

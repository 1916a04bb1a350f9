/*
 * Bundles the sprites, hand prefabs and gender that together describe one avatar's look.
 */
using UnityEngine;

[System.Serializable]
public struct AvatarConfig
{
    public Sprite hat;
    public Sprite face;
    public Sprite leftHandSprite;
    public Sprite rightHandSprite;
    public GameObject leftHandPrefab;
    public GameObject rightHandPrefab;
    public Gender gender;
}

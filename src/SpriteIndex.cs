/*
 * An asset that stores sprites as a serialized array and serves them by name from a dictionary.
 * OnEnable builds spritemap from the array and then empties the array, and OnBeforeSerialize
 * writes the dictionary's values back.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSpriteIndex", menuName = "Sprite Index")]
public class SpriteIndex : ScriptableObject, ISerializationCallbackReceiver
{
	[SerializeField]
	private Sprite[] sprites;

	[SerializeField]
	private string[] prefixes;

	public Dictionary<string, Sprite> spritemap;

	public string[] aStrPrefix
	{
		get { return prefixes; }
	}

	public Sprite SprForName(string strName)
	{
		Sprite spr;
		if (!spritemap.TryGetValue(strName, out spr)) {
			return null;
		}
		return spr;
	}

	public void OnBeforeSerialize()
	{
		if (spritemap == null || spritemap.Count == 0) {
			sprites = null;
			return;
		}
		sprites = new Sprite[spritemap.Count];
		int i = 0;
		foreach (var kvp in spritemap.Values) {
			sprites[i] = kvp;
			i++;
		}
	}

	public void OnAfterDeserialize()
	{
	}

	public void OnEnable()
	{
		spritemap = new Dictionary<string, Sprite>();
		if (sprites == null) {
			return;
		}
		foreach (Sprite spr in sprites) {
			if (spr != null) {
				// Keyed by sprite name, so when two sprites share a name, the later one in the
				// array wins.
				spritemap[spr.name] = spr;
			}
		}
		sprites = null;
	}
}

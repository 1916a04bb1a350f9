using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Map : MonoBehaviour {
	public delegate void del_onClose();
	
	public string mapId { get; set; }
	public Image mapImage;
	public RectTransform iconParent;
	public MapIcon iconPrefab;
	
	public del_onClose onClose;
	
	void Start() {
		MMap map = MMap.MapFind(mapId);
		if (map == null) {
			return;
		}
		
		Vector2 mapSize = Vector2.zero;
		// Figure out how big the map is on its own
		
		string strBackground = map.background;
		if (!string.IsNullOrEmpty(strBackground)) {
			// The map tells us what its background image is. Set it as our sprite
			Sprite sprite = SpriteLoader.SpriteForName(strBackground, -1f);
			mapImage.sprite = sprite;
			var rect = sprite.rect;
			mapSize = rect.size;

			// Set the aspect ratio
			AspectRatioFitter arf = mapImage.GetComponent<AspectRatioFitter>();
			if (arf != null) {
				arf.aspectRatio = mapSize.x / mapSize.y;
			}
		}
		
		// Next, lay out our map icons according to the ratio of our map size to the size of the image we just loaded.
		
		// Force immediate evaluation of the current layout
		Canvas.ForceUpdateCanvases();
		
		// Ok now this is the size of the image when laid out by its Canvas.
		Vector2 actualMapSize = (mapImage.transform as RectTransform).rect.size;
		
		List<string> li = MPlayer.instance.GetArray("new_map_locations");
		List<string> li_unvisited = MPlayer.instance.GetArray("unvisited_map_locations");
		
		for (int i = 0; i < map.nodes.Count; i++) {
			var node = map.nodes[i];
			// Only nodes flagged map_<id> get an icon.
			if (!MPlayer.instance.GetBool("map_" + node.id, false, false)) {
				// The player hasn't seen this yet, so skip
				continue;
			}
			
			MapIcon mi = Instantiate(iconPrefab);
			mi.transform.SetParent(iconParent, false);
			mi.sprite = SpriteLoader.SpriteForName(node.icon, 200f);
			
			float posx = node.x;
			float posy = node.y;
			if (mi.sprite != null) {
				Rect r = mi.sprite.rect;
				// Node x is shifted by half the icon width, e.g. a 40 px sprite moves it 20 px
				// right.
				posx += r.width * 0.5f;
			}
			
			// Translate following original flash script offsets
			posx = posx * actualMapSize.x / mapSize.x;
			// Node y counts from the top of the map, local y from the bottom; e.g. y 100 on a 400
			// px map at 800 px laid out gives 600.
			posy = actualMapSize.y * (1 - posy / mapSize.y);
			
			mi.transform.localPosition = new Vector3(posx, posy, 0);			
			mi.waaid = node.waaid;
			mi.region = node.region;
			mi.text = node.text;
			mi.isUnvisited = li_unvisited.Contains(node.id);
			// A node flashes as new only if it is also unvisited; otherwise isNew is cleared.
			if (mi.isUnvisited) {
				mi.isNew = li.Contains(node.id);
			}
			else {
				mi.isNew = false;
			}
			mi.onClick += this.OnClickIcon;
		}
	}
	
	void OnClickIcon(MapIcon micon) {
		ScriptContext ctx = new ScriptContext("randomencounter", MPlayer.instance, Waa.instance.waa, null, false);
		MPlayer.instance.SetString("travelfrom", MPlayer.instance.location);
		MPlayer.instance.SetString("travelto", micon.waaid);
		MPlayer.instance.SetString("regionto", micon.region);
		// The map closes before the encounter script runs, after the travel strings it reads are
		// set.
		this.Close();
		ctx.Run();
	}
	
	public void Close() {
		if (onClose != null) {
			onClose();
		}
	}
}

/*
 * Spawns a gender-specific prefab on Awake as a sibling of this object, copying its local
 * position, rotation and scale. Nothing is spawned when MPlayer.instance is null or the chosen
 * prefab is unset.
 */
using UnityEngine;

public class ConditionalPrefabGender: MonoBehaviour {
    public GameObject femalePrefab = null; 
    public GameObject malePrefab = null;

    private void Awake() {
        if (MPlayer.instance == null) {
            return;
        }

        GameObject prefab;
        int e = MPlayer.instance.GetInt("gender", 1, true);
        // Only a value of 1 picks malePrefab; every other value picks femalePrefab.
        if (e == 1) {
            prefab = malePrefab;
        } else {
            prefab = femalePrefab;
        }
        if (prefab != null) {
            var goNew = Instantiate(prefab);
            var xfrmMe = base.transform;
            var xfrmNew = goNew.transform;
            xfrmNew.SetParent(xfrmMe.parent, false);
            xfrmNew.localPosition = xfrmMe.localPosition;
            xfrmNew.localRotation = xfrmMe.localRotation;
            xfrmNew.localScale = xfrmMe.localScale;
        }
    
    }
}

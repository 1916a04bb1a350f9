/*
 * On Awake, spawns one entry of prefabs chosen at random as a child of this object; a null or
 * empty array or a null pick spawns nothing.
 */
using UnityEngine;

public class ConditionalPrefabRandom: MonoBehaviour {
    public GameObject[] prefabs = null; 

    private void Awake() {

        if (prefabs == null || prefabs.Length == 0) {
            return;
        }

        int i = Random.Range(0, prefabs.Length);
        var prefab = prefabs[i];

        if (prefab != null) {
            var goNew = Instantiate(prefab);
            goNew.transform.SetParent(base.transform, false);
        }
    
    }
}

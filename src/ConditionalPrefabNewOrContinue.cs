/*
 * Picks one of three title-screen prefabs from the save count and spawns it on Awake as a child of
 * this object.
 */
using UnityEngine;

public class ConditionalPrefabNewOrContinue: MonoBehaviour {
    public GameObject newGamePrefab = null; 
    public GameObject continueGamePrefab = null;
    public GameObject loadOrContinueGamePrefab = null;
	
    private void Awake() {
        GameObject prefab = null;
        int nSaveCount = SavedGame.saveCount;

        if(!WestOfLoathing.instance.allowContinueOnTitleScreen || nSaveCount < 1) {
            prefab = newGamePrefab;
        }

        // Example: with continuing allowed, one save gives continueGamePrefab and two or more give
        // loadOrContinueGamePrefab; a null earlier choice falls through to the next.
        if(prefab == null && nSaveCount < 2) {
            prefab = continueGamePrefab;
        }

        if(prefab == null) {
            prefab = loadOrContinueGamePrefab;
        }

        if(prefab != null) {
            var goNew = Instantiate(prefab);
            goNew.transform.SetParent(base.transform, false);
        }
    
    }
}

/*
 * Spawns the configured sprites, particle systems and prefabs under named parts of the animator's
 * hierarchy while its state is active. It removes them when the state exits or the animator starts
 * moving to a different state. Two parallel arrays hold what was added and how, and a null array
 * means nothing is spawned. Adding is skipped while they exist and removal resets them, so each
 * update can call either one again and again.
 */
using UnityEngine;

public class AnimObjects : StateMachineBehaviour {
  private enum Kind {
    None,
    SpriteReplacement,
    SpriteObject,
    ParticleSystem,
    GameObject
  };

  [System.Serializable]
  public struct Entry {
    public Object prefab;
    public string parent;
  }

  public Entry[] objects;

  /// <summary>
  /// One slot per entry in objects holding the spawned or modified object, null for entries that
  /// added nothing.
  /// </summary>
  private GameObject[] m_aGobj;
  private Kind[] m_aKind;

  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    bool fAddObjects = true;
    // A transition into a different state removes the objects early, while a transition back into
    // this same state keeps them.
    if (animator.IsInTransition(layerIndex)) {
      var stateNext = animator.GetNextAnimatorStateInfo(layerIndex);
      if (stateNext.shortNameHash != stateInfo.shortNameHash) {
        fAddObjects = false;
      }
    }
    if (fAddObjects) {
      AddObjects(animator);
    } else {
      RemoveObjects();
    }
  }
  
  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    RemoveObjects();
  }

  void AddObjects(Animator animator) {
    if (m_aGobj != null || objects == null || objects.Length == 0) {
      return;
    }

    m_aGobj = new GameObject[objects.Length];
    m_aKind = new Kind[objects.Length];
    for (int i = 0; i < objects.Length; i++) {
      var entry = objects[i];
      m_aGobj[i] = null;
      m_aKind[i] = Kind.None;
      var prefab = entry.prefab;
      if (prefab == null) {
        continue;
      }
      // When no descendant is found, the animator's own transform is used as parent.
      Transform parent = animator.transform.FindDescendant(entry.parent);
      if (parent == null) {
        parent = animator.transform;
      }

      bool fAdd = true;
      if (typeof(Sprite).IsAssignableFrom(prefab.GetType())) {
        var spritePref = prefab as Sprite;
        Kind kind;
        var gobj = parent.gameObject;
        var sr = parent.GetComponent<SpriteRenderer>();
        // With no SpriteRenderer on the parent, a new child carrying one is created and later
        // destroyed. Otherwise the parent's sprite is swapped and later cleared, and no depth
        // sorter is added.
        if (sr == null) {
          kind = Kind.SpriteObject;
          var gobjNew = new GameObject(prefab.name, typeof(SpriteRenderer));
          sr = gobjNew.GetComponent<SpriteRenderer>();
          gobjNew.transform.SetParent(parent, false);
          gobj = gobjNew;
        } else {
          kind = Kind.SpriteReplacement;
          fAdd = false;
        }

        // If the renderer already shows a sprite of this name, nothing is changed or tracked, so
        // removal leaves it alone.
        if (sr.sprite != null && sr.sprite.name == spritePref.name) {
          kind = Kind.None;
          gobj = null;
        } else {
          sr.sprite = Object.Instantiate(spritePref);
        }

        m_aKind[i] = kind;
        m_aGobj[i] = gobj;
      } else if (typeof(ParticleSystem).IsAssignableFrom(prefab.GetType())) {
        var ps = Object.Instantiate(prefab as ParticleSystem);
        ps.transform.SetParent(parent, false);
        m_aKind[i] = Kind.ParticleSystem;
        m_aGobj[i] = ps.gameObject;
      } else if (typeof(GameObject).IsAssignableFrom(prefab.GetType())) {
        var go = Object.Instantiate(prefab as GameObject);
        go.transform.SetParent(parent, false);
        var ps = go.GetComponent<ParticleSystem>();
        // A prefab carrying a ParticleSystem is tracked as one, so removal lets its particles
        // finish.
        m_aKind[i] = ps != null ? Kind.ParticleSystem : Kind.GameObject;
        m_aGobj[i] = go;
      } else {
        fAdd = false;
      }

      if (fAdd) {
        // Objects under a Renderer get a sorter that draws them one order above it; otherwise they
        // get a sorting element of their own.
        var r = parent.GetComponentInParent<Renderer>();
        if (r != null) {
          var dss = m_aGobj[i].AddComponent<SelfDepthSorter>();
          dss.parent = r;
          dss.orderOffset = 1;
        } else {
          m_aGobj[i].AddComponent<DepthSortingElement>();
        }
      }
    }
  }

  void RemoveObjects() {
    if (m_aGobj == null) {
      return;
    }

    for (int i = 0; i < m_aGobj.Length; i++) {
      Kind kind = m_aKind[i];
      // Kind.None entries need no cleanup.
      switch (kind) {
        case Kind.SpriteReplacement:
        {
          var sr = m_aGobj[i].GetComponent<SpriteRenderer>();
          sr.sprite = null;
        }
        break;
        case Kind.GameObject:
        case Kind.SpriteObject:
          Object.Destroy(m_aGobj[i]);
          break;
        case Kind.ParticleSystem:
        {
          var ps = m_aGobj[i].GetComponent<ParticleSystem>();
          // Running particle systems are not cut off: looping ones are stopped and the object goes
          // to a component that destroys it once its particles end.
          if (ps == null || ps.isStopped) {
            Object.Destroy(m_aGobj[i]);
          } else {
            var main = ps.main;
            if (main.loop) {
              ps.Stop();
            }
            var dwe = m_aGobj[i].GetComponent<DestroyParticleSystemWhenEnded>();
            if (dwe == null) {
              dwe = m_aGobj[i].AddComponent<DestroyParticleSystemWhenEnded>();
            }
            dwe.particleSystemToDestroy = ps;
          }
        }
        break;
      }
    }
    // Reset so the next AddObjects call can spawn again.
    m_aGobj = null;
  }
}

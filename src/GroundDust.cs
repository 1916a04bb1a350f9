/*
 * Spawns a copy of dustPrefab at each point where a child Shootable reports a shot, and parents it
 * under this object.
 */
using UnityEngine;

public class GroundDust : MonoBehaviour
{
    public Transform dustPrefab;
    Shootable m_shtable;

    // Use this for initialization
    void Start()
    {
        m_shtable = GetComponentInChildren<Shootable>();
        if (m_shtable != null)
        {
            m_shtable.onShoot += OnShoot;
        }
    }

    void OnShoot(Vector3 pos)
    {
        if (dustPrefab != null)
        {
            Transform	dust = (Transform)Object.Instantiate( dustPrefab );
            dust.position = pos;
            // Passing true keeps the world position that was just set.
            dust.SetParent( transform, true );
        }
    }
}

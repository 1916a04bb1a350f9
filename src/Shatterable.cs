/*
 * Reacts to being shot: in Start it subscribes to a Shootable on this object or a child. On each
 * hit it hides removeOnHit, runs this object's Particle2D or SpriteParticle for particleDuration
 * if present, and plays hitSound.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Shootable))]
public class Shatterable : MonoBehaviour
{
    public GameObject removeOnHit;
    public string hitSound;
    public float particleDuration = 0.2f;

    private void Start()
    {
        Shootable shootable = GetComponentInChildren<Shootable>();
        shootable.onShoot += new Action<Vector3>(OnShoot);
    }

    private void OnShoot(Vector3 pos)
    {
        if (removeOnHit != null)
        {
            removeOnHit.SetActive(false);
        }

        Particle2D particle = GetComponent<Particle2D>();
        if (particle != null)
        {
            particle.TriggerTimed(particleDuration);
        }

        SpriteParticle spriteParticle = GetComponent<SpriteParticle>();
        if (spriteParticle != null)
        {
            spriteParticle.TriggerTimed(particleDuration);
        }

        SoundPlayer.instance.PlaySound(hitSound);
    }
}

/*
 * Forwards shots on a Shootable to onHit subscribers as its id string, dropping the hit position.
 */
using UnityEngine;
using System;
using System.Threading;

/// <summary>
/// Raises onHit with its id whenever its shootable is shot.
/// </summary>
public class NamedShootable : MonoBehaviour
{
	public string		id;
	public event System.Action< string >	onHit
	{
		// Lock-free add: it retries CompareExchange until no other thread replaced the delegate
		// between the read and the swap; remove works the same way.
		add
		{
			System.Action< string >		ds = this.ds;
			System.Action< string >		dsTag = this.ds;

			do
			{
				dsTag = ds;
				ds = Interlocked.CompareExchange< System.Action< string > >( ref this.ds, dsTag+value, dsTag );
			} while( ds != dsTag );
		}
		remove
		{
			System.Action< string >			ds = this.ds;
			System.Action< string >			dsTag = this.ds;
			
			do
			{
				dsTag = ds;
				ds = Interlocked.CompareExchange< System.Action< string > >( ref this.ds, dsTag-value, dsTag );
			} while( ds != dsTag );
		}
	}
	
	System.Action< string >		ds;
	public Shootable	shootable;
	
	void Awake()
	{
		if (shootable == null)
		{
			// Falls back to a Shootable on the same object when none is assigned.
			shootable = GetComponent< Shootable >();
		}
		if (shootable != null)
		{
			shootable.onShoot += OnShoot;
		}
	}
	
	void OnShoot(Vector3 posHit)
	{
		if (ds != null)
		{
			ds( id );
		}
	}
}

/*
 * Displays an integer as a row of instantiated digit prefabs, with digits[10] inserted as a comma
 * between groups of three. Setting number rebuilds the children only when the value changes, in
 * edit mode as well as play mode.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class DigitSprites : MonoBehaviour
{
	public Transform[] digits;

	private int m_n;

	public int number {
		get { return m_n; }
		set {
			if( m_n == value ) {
				return;
			}
			m_n = value;
			UpdateDigits();
		}
	}

	private void Awake()
	{
		m_n = 0;
		UpdateDigits();
	}

	private void UpdateDigits() // rebuild the displayed sprite
	{
		Transform xf = this.transform;
		// Each child is unparented first so childCount drops at once even though Destroy is
		// deferred; edit mode needs DestroyImmediate instead.
		while( xf.childCount > 0 ) {
			Transform xfRemove = xf.GetChild( 0 );
			xfRemove.SetParent( null );
			if( Application.isPlaying ) {
				Destroy( xfRemove.gameObject );
			} else {
				DestroyImmediate( xfRemove.gameObject );
			}
		}

		int n = m_n;

		int cDigits = 0;
		List<Transform> aryPrefabs = new List<Transform>();

		// Digits are collected least significant first: 1234 yields 4, 3, 2, comma, 1, and the
		// reverse loop below spawns 1,234.
		while( n != 0 ) {
			if( cDigits > 0 && cDigits%3 == 0 ) {
				aryPrefabs.Add( digits[10] ); // comma between each group of three digits
			}

			int digitValue = n%10;
			aryPrefabs.Add( digits[digitValue] );

			n /= 10;
			cDigits++;
		}

		if( cDigits == 0 ) { // count was 0? there are no digits on our number stack yet!
			aryPrefabs.Add( digits[0] );
		}

		for( int i = aryPrefabs.Count-1; i >= 0; i-- ) {
			Add( aryPrefabs[i] );
		}
	}

	private void Add( Transform xfmPrefab )
	{
		Transform xf = Instantiate( xfmPrefab );
		xf.SetParent( this.transform, false );
	}
}

/*
 * Shuffles a list in place by swapping each position with a random later one.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class SUtil
{
	public static void Shuffle<T>(List<T> deck)
	{
		for (var i = 0; i < deck.Count; ++i)
		{
			// The upper bound is exclusive, so j falls in [i, Count).
			var j = UnityEngine.Random.Range(i, deck.Count);
			if (i == j)
			{
				continue;
			}

			var temp = deck[j];
			deck[j] = deck[i];
			deck[i] = temp;
		}
	}
}

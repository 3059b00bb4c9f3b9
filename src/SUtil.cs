/*
 * Shuffles a list in place with a Fisher–Yates pass using UnityEngine.Random.
 */
using System.Collections.Generic;
using UnityEngine;

public class SUtil
{
    public static void Shuffle<T>(List<T> deck)
    {
        for (int i = 0; i < deck.Count; i++)
        {
            // The int overload excludes the maximum, so j runs from i to Count-1; an empty list is
            // left unchanged.
            int j = Random.Range(i, deck.Count);
            if (i != j)
            {
                T temp = deck[j];
                deck[j] = deck[i];
                deck[i] = temp;
            }
        }
    }
}

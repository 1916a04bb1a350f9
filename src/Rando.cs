/*
 * Produces pseudo-random numbers from two 16-bit multiply-with-carry generators. The seed sets one
 * half and a constant sets the other.
 */
using UnityEngine;

public class Rando
{
	private const uint SEED_W = 1001395672;
	private uint m_w;
	private uint m_z;

	public uint seed { get; private set; }

	public void Seed(uint z)
	{
		seed = z;
		m_w = SEED_W;
		m_z = z;
	}

	public uint UNRand()
	{
		return rand();
	}

	public int NRand(int nMax)
	{
		// nMax must be positive, since zero makes the modulo throw.
		return nrand() % nMax;
	}

	private int nrand()
	{
		int nrand = (int)rand();
		if (nrand < 0)
		{
			return -nrand;
		}
		return nrand;
	}

	// http://www.codeproject.com/Articles/25172/Simple-Random-Number-Generation
	// https://groups.google.com/forum/#!topic/comp.lang.c/qZFQgKRCQGg[26]
	// http://en.wikipedia.org/wiki/Linear_congruential_generator
	private uint rand()
	{
		// Each half multiplies its low 16 bits and adds its high 16 bits as the carry.
		m_z = 36969 * (m_z & 65535) + (m_z >> 16);
		m_w = 18000 * (m_w & 65535) + (m_w >> 16);
		return (m_z << 16) + m_w;  /* 32-bit result */
	}
}

using System.Collections.Generic;

/// <summary>
/// Entries used within the last m_cCheckpointKeepObjects checkpoints survive a Checkpoint call;
/// older ones are dropped.
/// </summary>
public class ObjectCache<T> where T : class
{
	private Dictionary<string, T> m_mpStrT = new Dictionary<string, T>();
	private Dictionary<string, int> m_mpStrCheckpointLastUsed = new Dictionary<string, int>();
	private int m_nCheckpointCur;
	private int m_cCheckpointKeepObjects = 10; // should prolly be larger than 1

	public bool FTryGetFromCache(string str, out T tOut)
	{
		if (!m_mpStrT.TryGetValue(str, out tOut)) {
			return false;
		}
		TagInCache(str);
		return true;
	}

	public void AddToCache(string str, T tIn)
	{
		m_mpStrT[str] = tIn;
		TagInCache(str);
	}

	// call after sucess to use a given entry
	protected void TagInCache(string str)
	{
		m_mpStrCheckpointLastUsed[str] = m_nCheckpointCur;
	}

	// call often to flush things we aren't using as often as we could
	public void Checkpoint()
	{
		List<string> aToRemove = null;
		foreach (var kvp in m_mpStrCheckpointLastUsed) {
			// With the limit at 10, an entry last used at checkpoint 5 is removed when the current
			// checkpoint reaches 16.
			if (m_nCheckpointCur - kvp.Value > m_cCheckpointKeepObjects) {
				if (aToRemove == null) {
					aToRemove = new List<string>();
				}
				aToRemove.Add(kvp.Key);
			}
		}
		if (aToRemove != null) {
			foreach (var key in aToRemove) {
				m_mpStrT.Remove(key);
				m_mpStrCheckpointLastUsed.Remove(key);
			}
		}

		// Advanced after the sweep, so entries tagged just before this call count as used at the
		// old number.
		m_nCheckpointCur++;
	}

	public void Clear()
	{
		m_mpStrT.Clear();
		m_mpStrCheckpointLastUsed.Clear();
	}
}

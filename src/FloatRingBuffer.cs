/*
 * Fixed-size ring of frame times whose average rate is the stored count over their sum; Initialize
 * must run before Update.
 */
using UnityEngine;

public struct FloatRingBuffer
{
	int		m_nCurIndex;
	int		m_nFilled;
	float[]	m_History;


	public void Initialize(int nHistorySize = 10)
	{
		m_History = new float[nHistorySize];
		m_nCurIndex = 0;
		m_nFilled = 0;
	}


	public float GetAverageRate()
	{
		float sum = 0f;
		for (int i = 0; i < m_History.Length; i++)
			sum += m_History[i];

		// Returns frames per second from the frame times stored so far.
		return m_nFilled / sum;
	}


	public void Update(float fDeltaTime)
	{
		// E.g. with size 3, the fourth Update overwrites slot 0.
		m_History[m_nCurIndex++] = fDeltaTime;
		if (m_nFilled < m_History.Length)
			m_nFilled++;
		if (m_nCurIndex >= m_History.Length)
			m_nCurIndex = 0;
	}
}

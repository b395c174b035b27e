/*
 * Holds one parsed tag-length-value item, its tag, declared length and decoded value, exposing
 * only the tag and value.
 */
using System;
namespace CalveDex
{
	/// <summary>
	/// A parsed Type-Length-Value item.
	/// </summary>
	internal class FentevexTLV
	{
		private int m_nType;
		private int m_nLength;
		private object m_oValue;

		public FentevexTLV(int nType, int nLength, object oValue)
		{
			m_nType = nType;
			m_nLength = nLength;
			m_oValue = oValue;
		}

		public int Type
		{
			get
			{
				return this.m_nType;
			}
		}

		public object Value
		{
			get
			{
				return m_oValue;
			}
		}
	}
}

/*
 * Hands out integer UIDs for tuples of objects and maps them back to the objects. Each tuple is
 * reduced to a string of its elements' hex hash codes joined by '|'. That string is the second key
 * in m_pMappings beside the UID, with the object array as the value. UIDs come from a counter
 * starting at 1 that only Clear(true) resets, so removed UIDs are not handed out again. Unless
 * AllowJagged is set, the first checked call fixes how many objects every later call must pass.
 */
#region Using Directives

using System;
using System.Text;
using System.Collections.Generic;

#endregion

namespace Minenex.Tools.DataStructures
{
	public class ObjectIdentifier
	{
		#region Constants
		
		private const int START_INDEX = 1;
		private const char HASH_CODE_SEPARATOR = '|';

		#endregion

		#region Member Variables
	
		private int m_iCurrentIndex = START_INDEX;
		/// <summary>
		/// -1 means no tuple length has been fixed yet, and VerifyObjects sets it on the first
		/// call.
		/// </summary>
		private int m_iObjectCount = -1;
		private BiDictionary<int, string, object[]>	m_pMappings = new BiDictionary<int, string, object[]>();
		
		#endregion
		
		#region Properties
		
		public bool AllowJagged { get; set; }
		
		public int Count {
			get {
				return m_pMappings.Count;
			}
		}
		
		#endregion
		
		#region Public Members
		
		public void Clear(bool bResetIndex = false) {
			// Reset index?
			if (bResetIndex)
				m_iCurrentIndex = START_INDEX;
			
			// Clear mappings and allowed object count
			m_pMappings.Clear();
			m_iObjectCount = -1;
		}
		
		public int GetUID(params object[] pObjects) {
			VerifyObjects(pObjects);
			
			// Find UID or create a new one
			string sHashCode = GetHashCode(pObjects);
			int iUID;
			
			// Tuples whose elements give the same hash codes position by position get the same
			// UID, since only the code string is compared.
			if (m_pMappings.TryGetKey1ByKey2(sHashCode, out iUID))
				return iUID;
			else {
				iUID = m_iCurrentIndex++;
				m_pMappings.Add(iUID, sHashCode, pObjects);
				return iUID;
			}
		}

		public bool TryGetUID(out int iUID, params object[] pObjects) {
			VerifyObjects(pObjects);
			
			// Find UID
			string sHashCode = GetHashCode(pObjects);
			return m_pMappings.TryGetKey1ByKey2(sHashCode, out iUID);
		}
		
		public bool Contains(int iUID) {
			return m_pMappings.ContainsKey1(iUID);
		}
		
		public bool Contains(params object[] pObjects) {
			VerifyObjects(pObjects);
			
			// Find UID
			string sHashCode = GetHashCode(pObjects);
			return m_pMappings.ContainsKey2(sHashCode);
		}
		
		public bool Remove(params object[] pObjects) {
			VerifyObjects(pObjects);
			
			// Find UID
			string sHashCode = GetHashCode(pObjects);
			return m_pMappings.RemoveByKey2(sHashCode);
		}
		
		public bool Remove(int iUID) {
			return m_pMappings.RemoveByKey1(iUID);
		}
		
		public object[] GetObjects(int iUID) {
			object[] pObjects;
			
			if (!m_pMappings.TryGetValueByKey1(iUID, out pObjects))
				throw new KeyNotFoundException(string.Format("UID {0} not found.", iUID));
			
			return pObjects;
		}

		public bool TryGetObjects(int iUID, out object[] pObjects) {
			// Try to get objects
			return m_pMappings.TryGetValueByKey1(iUID, out pObjects);
		}

		#endregion

		#region Private Members
		
		private static string GetHashCode(params object[] pObjects) {
			// Create hash code buffer
			StringBuilder sbCode = new StringBuilder();

			// Generate hash code
			foreach (object pObject in pObjects) {
				if (sbCode.Length > 0)
					sbCode.Append(HASH_CODE_SEPARATOR);

				// Example: the ints 10 and 255 hash to themselves, giving "A|FF". A null element
				// makes GetHashCode throw NullReferenceException.
				sbCode.AppendFormat("{0:X}", pObject.GetHashCode());
			}

			// Return generated hash code
			return sbCode.ToString();
		}
		
		private void VerifyObjects(object[] pObjects) {
			if (pObjects == null)
				throw new ArgumentNullException("pObjects");
			
			if (pObjects.Length == 0)
				throw new ArgumentException("At least one object must be passed as argument");
			
			if (AllowJagged)
				return;
		
			// Set/verify object count
			int iObjectCount = pObjects.Length;
			
			// Lookups such as TryGetUID and Contains also reach this point, so whichever call
			// comes first fixes the count.
			if (m_iObjectCount < 0)
				m_iObjectCount = iObjectCount;
			
			if (iObjectCount != m_iObjectCount)
				throw new ArgumentException(string.Format("Inconsistent object count. Expected: {0}. Given: {1}.", m_iObjectCount, iObjectCount));
		}
		
		#endregion
	}
}

#region Using Directives

using System;
using System.Collections.Generic;

#endregion
	
namespace Minenex.Tools.DataStructures
{
	/// <summary>
	/// Represents a relation between a unique object and an item.
	/// </summary>
	/// <typeparam name="T">Type of item object.</typeparam>
	public class ItemRelation<T> : IEqualityComparer<ItemRelation<T>>
	{
		#region Properties

		/// <summary>
		/// The ID of the unique object.
		/// </summary>
		public long Id {
			get;
			private set;
		}

		/// <summary>
		/// The relation between associated one unique object and the item.
		/// </summary>
		public Enum Relation {
			get;
			set;
		}

		/// <summary>
		/// The item.
		/// </summary>
		public T Item {
			get;
			set;
		}

		#endregion
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the item relation class.
		/// </summary>
		public ItemRelation() {
		}

		/// <summary>
		/// Initializes a new instance of the item relation class.
		/// </summary>
		/// <remarks>
		/// Items passed to this constructor are NOT copied.
		/// </remarks>
		/// <param name="iId">ID of the unique object.</param>
		/// <param name="eRelation">Relation between associated unique object and the item.</param>
		/// <param name="pItem">Associated item.</param>
		public ItemRelation(long iId, Enum eRelation, T pItem) {
			Id = iId;
			Relation = eRelation;
			Item = pItem;
		}

		#endregion

		#region Public members

		/// <summary>
		/// Determines whether the specified objects are equal.
		/// </summary>
		/// <param name="pItemRelation1">First object to compare</param>
		/// <param name="pItemRelation2">Second object to compare</param>
		/// <returns>True if both objects are equal. Otherwise, false.</returns>
		public bool Equals(ItemRelation<T> pItemRelation1, ItemRelation<T> pItemRelation2) {
			// Equality uses Id only; Relation and Item are not compared, and a null argument
			// throws.
			return pItemRelation1.Id == pItemRelation2.Id;
		}

		/// <summary>
		/// Gets the hash code of the specified object.
		/// </summary>
		/// <param name="pItemRelation">The object of which the hash code must be calculated.</param>
		/// <returns>Hash code value for the specified object.</returns>
		public int GetHashCode(ItemRelation<T> pItemRelation) {
			// Every relation gets the same hash code, so hashed collections always fall back to
			// Equals; lookups there are linear.
			return 0; // Force equal method usage
		}

		#endregion
	}
}

/*
 * Identifies a delegate by name, return type and parameter types, held as the three items of a
 * Tuple. Equals, ==, != and GetHashCode all compare those three parts, so keys can serve as
 * dictionary keys. Two signature checks compare a given parameter list with the key's: one by
 * exact type, one by implicit convertibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection
{
	/// <summary>
	/// A key used for storing an indetifying a delegate
	/// </summary>
	public class DelegateKey : Tuple<string, Type, IList<Type>>, ICloneable, IEquatable<DelegateKey>
	{
		#region PROPERTIES
		public string Name { get { return this.Item1; } }
		public Type ReturnType { get { return this.Item2; } }
		public IList<Type> Parameters { get { return this.Item3; } }
		#endregion

		#region CTOR
		/// <summary>
		/// Public constructor
		/// </summary>
		/// <param name="aName">The name of the delegate</param>
		/// <param name="aReturnType">The return Type of the delegate</param>
		/// <param name="aParameters">The parameter Types of the delegate</param>
		public DelegateKey(string aName, Type aReturnType, IList<Type> aParameters) :
			base(aName, aReturnType, aParameters)
		{ }

		/// <summary>
		/// Copies the three parts by reference, so a clone shares the original's Parameters list.
		/// </summary>
		public DelegateKey(DelegateKey other) : base(other.Name, other.ReturnType, other.Parameters)
		{}
		#endregion

		public object Clone()
		{
			return new DelegateKey(this);
		}

		#region EQUALITY
		public override bool Equals(object other)
		{
			return Equals(other as DelegateKey);
		}
		
		public bool Equals(DelegateKey other)
		{
			if ((object)other == null)
				return false;
			if (object.ReferenceEquals(this, other))
				return true;
			// A subclass instance never equals a plain DelegateKey, even when all three parts
			// match.
			if (this.GetType() != other.GetType())
				return false;
			bool isFullyEqual = true;
			// Parameter types are compared position by position, so the same types in a different
			// order make the keys unequal.
			if (this.Parameters.Count() != other.Parameters.Count())
				isFullyEqual = false;
			else
			{
				for (int idx = 0; idx < this.Parameters.Count(); idx++)
				{
					if (this.Parameters[idx] != other.Parameters[idx])
					{
						isFullyEqual = false;
						break;
					}
				}
			}
			return
				this.Name == other.Name &&
				this.ReturnType == other.ReturnType &&
				isFullyEqual;
		}
		
		public static bool operator ==(DelegateKey lhs, DelegateKey rhs)
		{
			// Handles a null left side without calling Equals; a null right side reaches Equals,
			// which returns false.
			if ((object)lhs == null)
			{
				if ((object)rhs == null)
					return true;
				return false;
			}
			return lhs.Equals(rhs);
		}
		public static bool operator !=(DelegateKey lhs, DelegateKey rhs)
		{
			return !(lhs == rhs);
		}
		
		public override int GetHashCode()
		{
			// Uses only lengths and a count, so equal keys always hash alike. Example: name "Add",
			// return type Int32 and two parameters give 3*5*2 = 30; every key with no parameters
			// hashes to 0.
			return this.Name.Length * this.ReturnType.Name.Length * this.Parameters.Count();
		}
		#endregion

		#region SIGNATURE COMPARISON
		public bool HasMatchingSignature(IList<Type> parameters)
		{
			if (parameters.Count != this.Parameters.Count)
				return false;
			bool isMatch = true;
			for (int idx = 0; idx < this.Parameters.Count; idx++)
			{
				// After the first failing position, && skips the remaining conversion checks, but
				// the loop still runs to the end.
				isMatch = isMatch && parameters[idx].IsImplicitlyCastableTo(this.Parameters[idx]);
			}
			return isMatch;
		}

		public bool HasSameSignature(IList<Type> parameters)
		{
			if (parameters.Count != this.Parameters.Count)
				return false;
			bool isMatch = true;
			for (int idx = 0; idx < this.Parameters.Count; idx++)
			{
				// Requires exact type equality, unlike HasMatchingSignature.
				isMatch = isMatch && parameters[idx] == this.Parameters[idx];
			}
			return isMatch;
		}
		#endregion
	}
}

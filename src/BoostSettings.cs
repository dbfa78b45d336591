/*
 * Holds a priority level, an on/off flag and a list of thread ids in a mutable class that compares
 * like a record. Equality, hashing and the text form all read the same three fields, and Clone
 * copies them into a new instance. The thread id list is shared by reference between copies and is
 * compared with the list object's own Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace CoreAffinity
{
	public sealed class BoostSettings : IEquatable<BoostSettings>
	{
		public BoostSettings(int priorityLevel, bool enabled, IReadOnlyList<int> threadIds)
		{
			this.priorityLevel = priorityLevel;
			this.enabled = enabled;
			this.threadIds = threadIds;
		}

		/// <summary>
		/// This is always this type because the class is sealed. It feeds both Equals and
		/// GetHashCode, so both follow record-style equality.
		/// </summary>
		private Type EqualityContract
		{
			get
			{
				return typeof(BoostSettings);
			}
		}

		public int GetPriorityLevel()
		{
			return priorityLevel;
		}

		public void SetPriorityLevel(int value)
		{
			priorityLevel = value;
		}

		public bool IsEnabledState()
		{
			return enabled;
		}

		public void SetEnabled(bool value)
		{
			enabled = value;
		}

		public IReadOnlyList<int> GetThreadIds()
		{
			return threadIds;
		}

		public void SetThreadIds(IReadOnlyList<int> value)
		{
			threadIds = value;
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			// The text is the type label and opening text from StringTable, then each field with
			// its label, then a space and a closing brace.
			builder.Append(StringTable.Get(16));
			builder.Append(StringTable.Get(12));
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(StringTable.Get(17));
			builder.Append(GetPriorityLevel().ToString());
			builder.Append(StringTable.Get(18));
			builder.Append(IsEnabledState().ToString());
			builder.Append(StringTable.Get(19));
			// The list is appended as an object, so the text is whatever the list type's ToString
			// returns, not the ids it contains.
			builder.Append((object)GetThreadIds());
			return true;
		}

		public static bool operator !=(BoostSettings left, BoostSettings right)
		{
			return !(left == right);
		}

		public static bool operator ==(BoostSettings left, BoostSettings right)
		{
			return (object)left == (object)right || ((object)left != null && left.Equals(right));
		}

		/// <summary>
		/// Combines the contract type and the three fields by repeated multiply-and-add so it
		/// agrees with Equals. The hash follows the current field values, so it changes whenever a
		/// setter runs.
		/// </summary>
		public override int GetHashCode()
		{
			return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(priorityLevel)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(enabled)) * -1521134295 + EqualityComparer<IReadOnlyList<int>>.Default.GetHashCode(threadIds);
		}

		public override bool Equals(object other)
		{
			return Equals(other as BoostSettings);
		}

		/// <summary>
		/// Two instances are equal when they are the same instance, or when both are non-null with
		/// the same contract and equal fields. The list check calls the list object's Equals, so
		/// two separate List&lt;int&gt; instances holding the same ids are not equal.
		/// </summary>
		public bool Equals(BoostSettings other)
		{
			return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(priorityLevel, other.priorityLevel) && EqualityComparer<bool>.Default.Equals(enabled, other.enabled) && EqualityComparer<IReadOnlyList<int>>.Default.Equals(threadIds, other.threadIds));
		}

		public BoostSettings Clone()
		{
			return new BoostSettings(this);
		}

		/// <summary>
		/// This is a shallow copy: the new instance refers to the same thread id list as the
		/// original.
		/// </summary>
		private BoostSettings(BoostSettings original)
		{
			priorityLevel = original.priorityLevel;
			enabled = original.enabled;
			threadIds = original.threadIds;
		}

		public void GetValues(out int priorityLevel, out bool enabled, out IReadOnlyList<int> threadIds)
		{
			priorityLevel = GetPriorityLevel();
			enabled = IsEnabledState();
			threadIds = GetThreadIds();
		}

		int priorityLevel;
		bool enabled;
		IReadOnlyList<int> threadIds;
	}
}

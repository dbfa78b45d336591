using System.Diagnostics;

namespace CoreAffinity
{
	/// <summary>
	/// A priority profile: the boost ThreadPriorityManager gives each CoreKind. The profile index
	/// picks the level of the focused thread. The other kinds step down from Highest in declared
	/// order, so BalancedLegacy, the ordinary threads, gets 0 and is left alone, and None is never
	/// boosted.
	/// </summary>
	public sealed class PriorityClassCatalog
	{
		static readonly ThreadPriorityLevel[] FocusedLevels = { ThreadPriorityLevel.AboveNormal, ThreadPriorityLevel.Highest, ThreadPriorityLevel.TimeCritical };

		PriorityClassCatalog(ThreadPriorityLevel focusedLevel)
		{
			this.focusedLevel = focusedLevel;
		}

		/// <summary>
		/// An index outside the profiles throws IndexOutOfRangeException.
		/// </summary>
		public static PriorityClassCatalog FromIndex(int index)
		{
			return new PriorityClassCatalog(FocusedLevels[index]);
		}

		public string Name => focusedLevel.ToString();

		public int GetBoost(CoreKind kind, bool focused)
		{
			if (kind == CoreKind.None)
			{
				return 0;
			}

			return focused ? (int)focusedLevel : (int)ThreadPriorityLevel.Highest + (int)CoreKind.NoneLegacy - (int)kind;
		}

		readonly ThreadPriorityLevel focusedLevel;
	}
}

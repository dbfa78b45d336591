using System.Collections.Generic;

namespace CoreAffinity
{
	/// <summary>
	/// The physical cores of processor group 0, one BoostSettings each: its efficiency class as
	/// the level, enabled for an efficiency core (a class below the highest), and its logical
	/// processors as the thread ids.
	/// </summary>
	internal sealed class CoreGroupCatalog
	{
		public CoreGroupCatalog(IReadOnlyList<BoostSettings> groups)
		{
			this.groups = groups;
		}

		public IReadOnlyList<BoostSettings> GetGroups()
		{
			return groups;
		}

		public IReadOnlyList<BoostSettings> GetEntries()
		{
			return groups;
		}

		readonly IReadOnlyList<BoostSettings> groups;
	}
}

using System.Collections.Generic;
using Prisafen.CloudBackup.Common.Activation;

namespace Prisafen.CloudBackup.Common.Server
{
	/// <summary>
	/// Statistics from the licence API for this installation.
	/// </summary>
	public interface IStatisticsService
	{
		List<HistoryRecord> GetHistoryStats();
		List<HistoryRecord> GetImapHistoryStats();
		StatsResponse GetChartStats();
		Stats GetStatsInfo();
	}
}

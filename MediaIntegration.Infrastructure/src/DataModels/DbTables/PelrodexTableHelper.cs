/*
 * Builds SQL text that reads a table's row count and its largest row-version stamp, for the table
 * chosen by a PelrodexTable value. BuildSelectRowCountAndMaxStampQuery is the only public method.
 * It asks three private lookups for the table name, the id column and the stamp column, then joins
 * two SELECT statements into one batch. GetTableName runs first, so an unmapped enum value throws
 * before the other lookups run.
 */
using System;

namespace MediaIntegration.Infrastructure.DataModels.DbTables
{
	public static class PelrodexTableHelper
	{
		/// <summary>
		/// Returns two statements in one string, so the caller reads two result sets in order: the
		/// count first, then the stamp. For PelrodexTable.Ph the result is "SELECT COUNT(id) FROM
		/// PH; SELECT CAST(MAX(TmStamp) AS BIGINT) FROM PH;".
		/// </summary>
		public static string BuildSelectRowCountAndMaxStampQuery(
			PelrodexTable table)
		{
			var tableName = GetTableName(table);
			var idColumnName = GetIdColumnName(table);
			var timestampColumnName = GetTimestampColumnName(table);

			// COUNT over a column skips NULLs in it. MAX over an empty table gives NULL, so the
			// second result can be NULL rather than a number.
			var query = $"SELECT COUNT({idColumnName}) FROM {tableName}; " +
						$"SELECT CAST(MAX({timestampColumnName}) AS BIGINT) FROM {tableName};";

			return query;
		}

		/// <summary>
		/// Each case returns the literal table name, with that table's own casing and prefix. The
		/// string goes straight into the SQL text, so it must name the real table.
		/// </summary>
		static string GetTableName(PelrodexTable pelrodexTable)
		{
			switch (pelrodexTable)
			{
				case PelrodexTable.ApiUsers:		return "ApiUsers";
				case PelrodexTable.ApiUserHooks:	return "ApiUserHooks";

				case PelrodexTable.ApiUserSchedules:		return "ApiUser_Schedules";
				case PelrodexTable.ApiUsersPlayBlocks:		return "ApiUsers_PlayBlocks";

				case PelrodexTable.Networks:	return "NETWORKS";

				case PelrodexTable.Schedules:		return "SCHEDULES";
				case PelrodexTable.Grids:			return "GRIDS";
				case PelrodexTable.GridDays:		return "GRID_DAYS";
				case PelrodexTable.GridClockPos:	return "GRID_CLOCK_POS";
				case PelrodexTable.GridClocks:		return "GRID_CLOCKS";
				case PelrodexTable.GridBlocks:		return "GRID_BLOCKS";
				case PelrodexTable.PlayBlocks:		return "PLAY_BLOCKS";

				case PelrodexTable.MpTariffScale:		return "mp_tariff_scales";
				case PelrodexTable.MpBaseCosts:			return "mp_base_costs";
				case PelrodexTable.MpCovenantees:		return "mp_covenantees";
				case PelrodexTable.MpSettings:			return "mp_settings";

				case PelrodexTable.MpMediaPlans:		return "mp_mediaplans";

				case PelrodexTable.AttributeValues:		return "ATTRIB_VALS";
				case PelrodexTable.PhToAttributeValues: return "PH_TO_ATTRVALS";

				case PelrodexTable.MpPositions:		return "mp_positions";
				case PelrodexTable.MpPhonograms:	return "mp_phonograms";
				case PelrodexTable.Ph:				return "PH";
				case PelrodexTable.Users:			return "USERS";

				case PelrodexTable.ApiUserAttribVals:	return "ApiUser_AttribVals";

				case PelrodexTable.RpPlayers:			return "dmdb_Players";
				case PelrodexTable.RpPlayerStates:		return "dmdb_PlayerStates";

				case PelrodexTable.RpPlayerProfiles:			return "dmdb_PlayerProfiles";
				case PelrodexTable.RpPlayerToPlayerProfile:		return "dmdb_Player_PlayerProfile";
				case PelrodexTable.RpPlayerToMediaPlan:			return "dmdb_Player_MediaPlan";
				case PelrodexTable.RpPlayerProfileToMediaPlan:	return "dmdb_PlayerProfile_MediaPlan";

				default:
					// An enum value with no case here throws, so a new PelrodexTable member must be
					// added to this switch.
					throw new ArgumentOutOfRangeException(nameof(pelrodexTable), pelrodexTable, null);
			}
		}

		/// <summary>
		/// Every table uses the same id column, so the argument is not read.
		/// </summary>
		static string GetIdColumnName(PelrodexTable table)
		{
			return "id";
		}

		/// <summary>
		/// Only these three members use TmStamp. Every other member falls through to stamp.
		/// </summary>
		static string GetTimestampColumnName(PelrodexTable table)
		{
			switch (table)
			{
				case PelrodexTable.AttributeValues:
				case PelrodexTable.PhToAttributeValues:
				case PelrodexTable.Ph:
					return "TmStamp";
			}

			return "stamp";
		}
	}
}

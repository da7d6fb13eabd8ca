/*
 * Reads play history from SQL Server through Dapper in three shapes and turns each row into an
 * application DTO. Each public overload runs one query and loads the rows into a private data
 * model whose property names match the selected columns. A private Map extension then copies each
 * row into its DTO. The overloads differ in scope: telemetry rows for all API users that have
 * schedules, one player's plays for a covenantee within a date range, and one API user's plays
 * matched through attribute values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Domain.D2Models.Enums;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.NoCacheRepositories.Helpers
{
    public static class PlayHistoryQueryHelper
    {
        /// <summary>
        /// There is no filter, so the result holds one item per matching join combination. A play
        /// row can therefore repeat if its user has several schedule rows, or if a position matches
        /// several phonogram rows by plan number.
        /// </summary>
        public static async Task<List<TelemetryPlayHistoryItemDto>> ReadPlayHistoryItemsAsync(SqlConnection connection)
        {
            // Dapper opens the closed connection for the query and closes it again afterwards, so
            // callers only need to create it.
            var data = (await connection.QueryAsync<TelemetryPlayHistoryItemDataModel>(@"
                SELECT PPH.id, PPH.ph_id, PPH.PlayTime, PPH.PlaySize, PPH.mp_pos_id,
                       AUS.apiUserId, AUS.tariffScaleId, PH.Duration, m.use_planned_duration,
                       mp.mediaplans_id, mp.date, mp.placementMethod, mp.is_bonus, mp.discounts_enum, mp.type, mp.position
                FROM ApiUsers as au
                JOIN ApiUser_Schedules AUS on au.id = AUS.apiUserId
                JOIN mp_tariff_scales mts on AUS.tariffScaleId = mts.id
                JOIN mp_mediaplans mm on au.covenanteeId = mm.covenantees_id
                JOIN mp_positions mp on mm.id = mp.mediaplans_id
                JOIN mp_phonograms m on mm.id = m.mediaplan_id AND mp.plan_number = m.plan_number
                JOIN PH_PLAY_HISTORY PPH on mp.id = PPH.mp_pos_id
                JOIN PH on PPH.ph_id = PH.id
            "));

            return data.Select(x => x.Map()).ToList();
        }
        
        /// <summary>
        /// Both date bounds are inclusive. PlayTime is the position's scheduled date and PlaySize
        /// is the media item's Duration, both taken through column aliases rather than from
        /// recorded plays.
        /// </summary>
        public static async Task<List<PlayerPlayHistoryItemDto>> ReadPlayHistoryItemsAsync(SqlConnection connection, int covenantee_id, int player_id, DateTime start_date, DateTime end_date)
        {
            // The string is interpolated but holds no holes, and every value goes in as a
            // parameter whose name matches a property of the anonymous object.
            var data = (await connection.QueryAsync<PlayerPlayHistoryItemDataModel>($@" 
            SELECT pos.mediaplans_id, mph.ph_id, pos.date as PlayTime, ph.Duration as PlaySize, 
                pos.type, PB.name
            FROM mp_mediaplans as mp    
                JOIN dmdb_Player_MediaPlan as plmp ON plmp.mediaPlanId = mp.id	
	            JOIN mp_positions as pos ON mp.id = pos.mediaplans_id
	            JOIN mp_phonograms as mph ON mph.mediaplan_id = mp.id AND mph.plan_number = pos.plan_number
	            JOIN PH as ph ON ph.id = mph.ph_id
                JOIN GRID_BLOCKS G on pos.grid_block_id = G.id
                JOIN PLAY_BLOCKS PB on G.play_block_id = PB.id
            WHERE pos.date >= @start_date AND pos.date <= @end_date
                AND mp.covenantees_id = @covenantee_id AND plmp.playerId = @player_id
            "
            , new {covenantee_id, player_id, start_date, end_date}));

            return data.Select(x => x.Map()).ToList();
        }
        
        /// <summary>
        /// Rows without a media item id or a play size are dropped. A play comes back once per
        /// matching attribute-value link, so a media item tied to the user by several values of
        /// that attribute appears more than once.
        /// </summary>
        public static async Task<List<BasePlayHistoryDto>> ReadPlayHistoryItemsAsync(SqlConnection connection, int api_client_id)
        {
            var data = (await connection.QueryAsync<BasePlayHistoryItemDataModel>(@"
            SELECT h.ph_id, h.PlayTime, h.PlaySize 
            FROM PH_PLAY_HISTORY as h
	            JOIN PH as ph ON ph.id = h.ph_id
	            JOIN PH_TO_ATTRVALS as pha ON pha.ph_id = ph.id 
	            JOIN ATTRIB_VALS as av ON av.id = pha.attrval_id 
	            JOIN ApiUser_AttribVals as auav ON auav.attribValsId = av.id
            WHERE h.ph_id IS NOT NULL AND h.PlaySize IS NOT NULL AND av.attr_id = 1 AND auav.apiUserId = @api_client_id
            ", new {api_client_id}));

            return data.Select(x => x.Map()).ToList();
        }

        #region Map

        /// <summary>
        /// Only the id is renamed, from ph_id to MediaItemId; time and size are copied straight
        /// across.
        /// </summary>
        private static BasePlayHistoryDto Map(this BasePlayHistoryItemDataModel data_model)
        {
            return new BasePlayHistoryDto
            {
                MediaItemId = data_model.ph_id,
                PlayTime = data_model.PlayTime,
                PlaySize = data_model.PlaySize,
            };
        }
        
        /// <summary>
        /// The PH Duration lands in PlannedDuration, and a NULL use_planned_duration becomes false,
        /// so the DTO flag is never null.
        /// </summary>
        private static TelemetryPlayHistoryItemDto Map(this TelemetryPlayHistoryItemDataModel data_model)
        {
            return new TelemetryPlayHistoryItemDto
            {
                PlayHistoryId = data_model.id,
                PlayTime = data_model.PlayTime,
                PlaySize = data_model.PlaySize,
                ApiUserId = data_model.apiUserId,
                TariffScaleId = data_model.tariffScaleId,
                MediaItemId = data_model.ph_id,

                MediaPlanId = data_model.mediaplans_id,
                MpPositionId = data_model.mp_pos_id,
                Type = data_model.type,
                Date = data_model.date,
                DiscountsEnum = data_model.discounts_enum,
                PlannedDuration = data_model.Duration,
                IsBonus = data_model.is_bonus,
                PlacementMethod = data_model.placementMethod,
                Position = data_model.position,
                UsePlannedDuration = (data_model.use_planned_duration ?? false)
            };
        }
        
        /// <summary>
        /// The position type becomes BlockType and the play block's name becomes BlockName.
        /// </summary>
        private static PlayerPlayHistoryItemDto Map(this PlayerPlayHistoryItemDataModel data_model)
        {
            return new PlayerPlayHistoryItemDto()
            {
                MediaItemId = data_model.ph_id,
                PlayTime = data_model.PlayTime,
                PlaySize = data_model.PlaySize,

                MediaPlanId = data_model.mediaplans_id,
                BlockType = data_model.type,
                BlockName = data_model.name,
            };
        }

        #endregion
        
        #region Data models

        /// <summary>
        /// Dapper binds columns to properties by name, so each property must match a selected
        /// column or alias, such as PlaySize for ph.Duration.
        /// </summary>
        private class BasePlayHistoryItemDataModel
        {
            public int ph_id { get; set; }
            public DateTime PlayTime { get; set; }
            public int PlaySize { get; set; }
        }

        private class PlayerPlayHistoryItemDataModel : BasePlayHistoryItemDataModel
        {
            public int mediaplans_id { get; set; }
            /// <summary>
            /// Dapper converts the numeric type column into the BlockMediaType enum for this model,
            /// while the telemetry model keeps type as a plain int.
            /// </summary>
            public BlockMediaType type { get; set; }
            public string name { get; set; }
        }

        private class TelemetryPlayHistoryItemDataModel : BasePlayHistoryItemDataModel
        {
            public int id { get; set; }
            public int mp_pos_id { get; set; }
            public int apiUserId { get; set; }
            public int tariffScaleId { get; set; }
            public int mediaplans_id { get; set; }
            public DateTime date { get; set; }
            public PlacementMethod placementMethod { get; set; }
            public bool is_bonus { get; set; }
            public string discounts_enum { get; set; }
            public int type { get; set; }
            public int position { get; set; }
            public int Duration { get; set; }
            public bool? use_planned_duration { get; set; }
        }

        #endregion
    }
}

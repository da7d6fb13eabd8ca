/*
 * Assigns each database table an explicit integer, with None (0) meaning the table is absent from
 * the database. Values 1–4 sit under an InformHub heading and 5–22 under an ASTV heading.
 */
namespace MediaIntegration.Infrastructure.DataModels.DbTables
{
    /// <summary>
    /// Таблицы в базе данных АСТВ
    /// </summary>
    public enum PelrodexTable
    {
        /// <summary>
        /// Таблица в базе отсутствует
        /// </summary>
        None = 0,

        // InformHub tables
        ApiUsers = 1,
        ApiUserHooks = 2,
        ApiUserSchedules = 3,
        ApiUsersPlayBlocks = 4,

        // ASTV tables
        Networks = 5,
        Schedules = 6,
        Grids = 7,
        GridDays = 8,
        GridClockPos = 9,
        GridClocks = 10,
        GridBlocks = 11,
        PlayBlocks = 12,
        MpTariffScale = 13,
        MpBaseCosts = 14,
        MpCovenantees = 15,
        MpSettings = 16,
        MpMediaPlans = 17,
        AttributeValues = 18,
        PhToAttributeValues = 19,
        Ph = 20,
        MpPositions = 21,
        MpPhonograms = 22,

        Users = 23,
        ApiUserAttribVals = 24,

        /// <summary>
        /// Rp-prefixed player, player state and player profile tables, plus the tables linking
        /// players and profiles to media plans, take 25–30.
        /// </summary>
        RpPlayers = 25,
        RpPlayerStates = 26,
        RpPlayerProfiles = 27,
        RpPlayerToPlayerProfile = 28,
        RpPlayerToMediaPlan = 29,
        RpPlayerProfileToMediaPlan = 30
    }
}

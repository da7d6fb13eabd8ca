/*
 * Entity classes that mirror database tables: one property per column, plus navigation properties
 * that link related rows. Classes that can hold many related rows create empty HashSet collections
 * in their constructors, so those collections start non-null and children can be added to a new
 * object at once. Most classes carry a byte[] row-version column, named stamp or TmStamp, that
 * PelrodexTableHelper reads as a BIGINT maximum for the tables it maps. Column and navigation
 * names keep the database spelling, including mixed casing and trailing underscores, so renaming
 * one changes which column or relation it refers to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Infrastructure.DataModels
{
	/// <summary>
	/// Media plan row. Its four single-entity navigations point to the owner user, covenantee,
	/// tariff scale and network. The four collections hold the players, profiles, phonograms and
	/// positions linked to this plan.
	/// </summary>
	public class mp_mediaplans
	{
		/// <summary>
		/// Every collection starts empty rather than null, so a new plan can take children before
		/// it is saved.
		/// </summary>
		public mp_mediaplans()
		{
			dmdb_PlayerProfile_MediaPlan = new HashSet<dmdb_PlayerProfile_MediaPlan>();
			dmdb_Player_MediaPlan = new HashSet<dmdb_Player_MediaPlan>();
			mp_phonograms = new HashSet<mp_phonograms>();
			mp_positions = new HashSet<mp_positions>();
		}

		public int id { get; set; }
		public int users_id { get; set; }
		public int tariff_scales_id { get; set; }
		public int covenantees_id { get; set; }
		/// <summary>
		/// schedules_id has no matching navigation in this class, so a schedule must be looked up
		/// by this id.
		/// </summary>
		public int schedules_id { get; set; }
		public string name { get; set; }
		public DateTime begin_date { get; set; }
		public DateTime end_date { get; set; }
		public DateTime modify_date { get; set; }
		/// <summary>
		/// An enum property keeps any stored integer, even one with no matching MediaPlanStatus
		/// member. Code that switches on it needs a default branch.
		/// </summary>
		public MediaPlanStatus status { get; set; }
		public short? payment_way { get; set; }
		public int? reserv_term { get; set; }
		public DateTime? reserv_from { get; set; }
		public int? network_id { get; set; }
		public string description { get; set; }
		/// <summary>
		/// Row version bytes read by PelrodexTableHelper change detection, which casts the largest
		/// value to BIGINT.
		/// </summary>
		public byte[] stamp { get; set; }
		public bool ignoreByMediaPlaner { get; set; }
		public DateTime? creation_date { get; set; }
		public int mode { get; set; }
		public DateTime? last_position_changed_time { get; set; }
		public int force_simplified_state_check_mode { get; set; }
		public virtual mp_covenantees mp_covenantees { get; set; }
		public virtual NETWORKS NETWORKS { get; set; }
		public virtual mp_tariff_scales mp_tariff_scales { get; set; }
		public virtual USERS USERS { get; set; }
		public virtual ICollection<dmdb_PlayerProfile_MediaPlan> dmdb_PlayerProfile_MediaPlan { get; set; }
		public virtual ICollection<dmdb_Player_MediaPlan> dmdb_Player_MediaPlan { get; set; }
		public virtual ICollection<mp_phonograms> mp_phonograms { get; set; }
		public virtual ICollection<mp_positions> mp_positions { get; set; }
	}
	
	/// <summary>
	/// Links a PH phonogram to a media plan. ph_id, mediaplan_id and covenantee_id are all
	/// nullable, so a row can exist with any of those links empty.
	/// </summary>
	public class mp_phonograms
{
    public int id { get; set; }
    /// <summary>
    /// Nullable&lt;int&gt; is the long form of int?, so these match the int? columns used
    /// elsewhere.
    /// </summary>
    public Nullable<int> ph_id { get; set; }
    public Nullable<int> mediaplan_id { get; set; }
    public Nullable<int> covenantee_id { get; set; }
    public short plan_number { get; set; }
    public byte[] stamp { get; set; }
    public Nullable<bool> use_planned_duration { get; set; }
    public virtual mp_mediaplans mp_mediaplans { get; set; }
    public virtual PH ph_ { get; set; }
    }
	
		/// <summary>
		/// One placed spot in a media plan, keyed by date, block_number and plan_number. The
		/// grid-related fields grid_block_id, block_time and clock_id are nullable, so a position
		/// can exist without a grid block.
		/// </summary>
		public class mp_positions
	{
		public int id { get; set; }
		public int mediaplans_id { get; set; }
		public int users_id { get; set; }
		public DateTime date { get; set; }
		public short block_number { get; set; }
		public short plan_number { get; set; }
		public int version { get; set; }
		public int type { get; set; }
		public int position { get; set; }
		public PlacementMethod placementMethod { get; set; }
		public bool is_bonus { get; set; }
		public byte[] stamp { get; set; }
		public int? grid_block_id { get; set; }
		/// <summary>
		/// A nullable TimeSpan, so code that reads the block time must handle null.
		/// </summary>
		public TimeSpan? block_time { get; set; }
		public int? clock_id { get; set; }
		/// <summary>
		/// Discounts are kept as a string here, not as a typed value, so any parsing is left to the
		/// code that reads it.
		/// </summary>
		public string discounts_enum { get; set; }
		public int sort_position { get; set; }
		public virtual GRID_BLOCKS GRID_BLOCKS { get; set; }
		public virtual mp_mediaplans mp_mediaplans { get; set; }
		public virtual USERS USERS { get; set; }
	}
	
	/// <summary>
	/// A named setting whose value is raw bytes. The stored encoding is not visible here, so
	/// readers must know how each setting is encoded.
	/// </summary>
	public class mp_settings
{
    public int id { get; set; }
    public string name { get; set; }
    /// <summary>
    /// value is a second byte[] next to stamp. Only stamp is the column that change detection reads
    /// for this table.
    /// </summary>
    public byte[] value { get; set; }
    public bool enabled { get; set; }
    public byte[] stamp { get; set; }
    }

    /// <summary>
    /// Duration band of a tariff scale with its ratio. Both bounds and the ratio are nullable, so
    /// an open-ended band or a missing ratio can occur. GetTableName maps no PelrodexTable member
    /// to this table.
    /// </summary>
    public class mp_step_tariffing_values
    {
        public int id { get; set; }
        public int tariff_scales_id { get; set; }
        public Nullable<short> min_spot_duration { get; set; }
        public Nullable<short> max_spot_duration { get; set; }
        public Nullable<decimal> ratio { get; set; }
        public byte[] stamp { get; set; }
        public virtual mp_tariff_scales tariff_scales_ { get; set; }
    }

	/// <summary>
	/// Tariff scale. It is the parent of base costs, discount values and step values through their
	/// tariff_scales_id keys, and media plans and API user schedules also point to it.
	/// </summary>
	public class mp_tariff_scales
	{
		public mp_tariff_scales()
		{
			ApiUser_Schedules = new HashSet<ApiUser_Schedules>();
			mp_base_costs = new HashSet<mp_base_costs>();
			mp_discount_values = new HashSet<mp_discount_values>();
			mp_mediaplans = new HashSet<mp_mediaplans>();
			mp_step_tariffing_values = new HashSet<mp_step_tariffing_values>();
		}

		public int id { get; set; }
		public int schedules_id { get; set; }
		public DateTime begin_date { get; set; }
		public short type { get; set; }
		public short max_persent { get; set; }
		public int exchange { get; set; }
		public int? network_id { get; set; }
		public string name { get; set; }
		public DateTime? end_date { get; set; }
		public bool default_scale { get; set; }
		/// <summary>
		/// Held as text rather than a number, so any numeric use requires parsing first.
		/// </summary>
		public string max_bonus_spots { get; set; }
		public byte[] stamp { get; set; }
		public int? default_payment_type_id { get; set; }
		public bool? hide { get; set; }
		public virtual NETWORKS network_ { get; set; }
		public virtual ICollection<ApiUser_Schedules> ApiUser_Schedules { get; set; }
		public virtual ICollection<mp_base_costs> mp_base_costs { get; set; }
		public virtual ICollection<mp_discount_values> mp_discount_values { get; set; }
		public virtual ICollection<mp_mediaplans> mp_mediaplans { get; set; }
		public virtual ICollection<mp_step_tariffing_values> mp_step_tariffing_values { get; set; }
	}
	
	/// <summary>
	/// Network row. Grids, clocks, schedules, media plans and tariff scales all point to it through
	/// a nullable network id, so any of them can also exist without a network.
	/// </summary>
	public class NETWORKS
	{
		public NETWORKS()
		{
			GRIDS = new HashSet<GRIDS>();
			GRID_CLOCKS = new HashSet<GRID_CLOCKS>();
			SCHEDULES = new HashSet<SCHEDULES>();
			mp_mediaplans = new HashSet<mp_mediaplans>();
			mp_tariff_scales = new HashSet<mp_tariff_scales>();
		}

		public int id { get; set; }
		public string name { get; set; }
		public string location { get; set; }
		public byte[] stamp { get; set; }
		public virtual ICollection<GRIDS> GRIDS { get; set; }
		public virtual ICollection<GRID_CLOCKS> GRID_CLOCKS { get; set; }
		public virtual ICollection<SCHEDULES> SCHEDULES { get; set; }
		public virtual ICollection<mp_mediaplans> mp_mediaplans { get; set; }
		public virtual ICollection<mp_tariff_scales> mp_tariff_scales { get; set; }
	}
	
	/// <summary>
	/// Phonogram row. Like ATTRIB_VALS, it uses PascalCase columns and a TmStamp version column,
	/// which is why GetTimestampColumnName handles Ph separately.
	/// </summary>
	public class PH
	{
		public PH()
		{
			mp_phonograms = new HashSet<mp_phonograms>();
			PH_TO_ATTRVALS = new HashSet<PH_TO_ATTRVALS>();
		}

		public int id { get; set; }
		public string Name { get; set; }
		public string FileName { get; set; }
		public int Duration { get; set; }
		/// <summary>
		/// Shares the MediaType enum with ATTRIB_VALS.Type. Any stored integer is kept, even one
		/// that has no enum member.
		/// </summary>
		public MediaType Type { get; set; }
		public int StartNext { get; set; }
		public int Ph_Start { get; set; }
		public int Ph_Stop { get; set; }
		public int Freq { get; set; }
		public int SmplSize { get; set; }
		public DateTime ModifyDate { get; set; }
		public DateTime AddDate { get; set; }
		/// <summary>
		/// Deleted and Archive are plain ints, not bools, so a check for zero versus non-zero must
		/// be written out.
		/// </summary>
		public int Deleted { get; set; }
		public int StartThis { get; set; }
		public int Archive { get; set; }
		/// <summary>
		/// No [Timestamp] attribute appears here, so unlike PH_TO_ATTRVALS, this class does not
		/// itself mark TmStamp as a concurrency token.
		/// </summary>
		public byte[] TmStamp { get; set; }
		public int? Cmd2 { get; set; }
		public virtual ICollection<mp_phonograms> mp_phonograms { get; set; }
		public virtual ICollection<PH_TO_ATTRVALS> PH_TO_ATTRVALS { get; set; }
	}

	/// <summary>
	/// Join row that links one phonogram to one attribute value through ph_id and attrval_id. Both
	/// keys are required ints.
	/// </summary>
	public class PH_TO_ATTRVALS
	{
		public int id { get; set; }
		public int ph_id { get; set; }
		public int attrval_id { get; set; }

		/// <summary>
		/// Marks TmStamp as the SQL Server row version, which EF Core treats as a concurrency
		/// token; PelrodexTableHelper reads TmStamp for this table.
		/// </summary>
		[Column(TypeName = "timestamp")]
		[Timestamp]
		[MaxLength(8)]
		public Byte[] TmStamp { get; set; }

		public virtual ATTRIB_VALS ATTRIB_VALS { get; set; }
		public virtual PH PH { get; set; }
	}

	/// <summary>
	/// Play block. Grid blocks place it into clocks, and ApiUsers_PlayBlocks links it to API users.
	/// runtime_ms and broadcast_id are nullable, while b_time, dur and type are not.
	/// </summary>
	public class PLAY_BLOCKS
	{
		public PLAY_BLOCKS()
		{
			ApiUsers_PlayBlocks = new HashSet<ApiUsers_PlayBlocks>();
			GRID_BLOCKS = new HashSet<GRID_BLOCKS>();
		}

		public int id { get; set; }
		public int b_time { get; set; }
		public int dur { get; set; }
		public int type { get; set; }
		public string name { get; set; }
		/// <summary>
		/// blk_data is free text; this class places no format on it.
		/// </summary>
		public string blk_data { get; set; }
		public int? runtime_ms { get; set; }
		public int? broadcast_id { get; set; }
		public byte[] stamp { get; set; }
		public virtual ICollection<ApiUsers_PlayBlocks> ApiUsers_PlayBlocks { get; set; }
		public virtual ICollection<GRID_BLOCKS> GRID_BLOCKS { get; set; }
	}
	
	/// <summary>
	/// Schedule. Grids, clocks, players and API user schedules point to it.
	/// </summary>
	public class SCHEDULES
	{
		public SCHEDULES()
		{
			ApiUser_Schedules = new HashSet<ApiUser_Schedules>();
			GRIDS = new HashSet<GRIDS>();
			GRID_CLOCKS = new HashSet<GRID_CLOCKS>();
			dmdb_Players = new HashSet<dmdb_Players>();
		}

		public int id { get; set; }
		public string name { get; set; }
		public string path { get; set; }
		public string skel_path { get; set; }
		/// <summary>
		/// manual_load, disabled and rotate_music are nullable ints, so null is a third state next
		/// to zero and non-zero.
		/// </summary>
		public int? manual_load { get; set; }
		public int? disabled { get; set; }
		public int? network_id { get; set; }
		public int? rotate_music { get; set; }
		public string user_name { get; set; }
		public string advanced { get; set; }
		/// <summary>
		/// main_schedule_id has no navigation here, so finding the main schedule takes a separate
		/// lookup by this id.
		/// </summary>
		public int? main_schedule_id { get; set; }
		public byte[] stamp { get; set; }
		public virtual NETWORKS network_ { get; set; }
		public virtual ICollection<ApiUser_Schedules> ApiUser_Schedules { get; set; }
		public virtual ICollection<GRIDS> GRIDS { get; set; }
		public virtual ICollection<GRID_CLOCKS> GRID_CLOCKS { get; set; }
		public virtual ICollection<dmdb_Players> dmdb_Players { get; set; }
	}
	
	/// <summary>
	/// Application user. Covenantees, media plans and positions point to it through their users_id
	/// keys.
	/// </summary>
	public class USERS
	{
		public USERS()
		{
			mp_covenantees = new HashSet<mp_covenantees>();
			mp_mediaplans = new HashSet<mp_mediaplans>();
			mp_positions = new HashSet<mp_positions>();
		}

		public int id { get; set; }
		public string Login { get; set; }
		public string password { get; set; }
		public byte[] stamp { get; set; }
		public virtual ICollection<mp_covenantees> mp_covenantees { get; set; }
		public virtual ICollection<mp_mediaplans> mp_mediaplans { get; set; }
		public virtual ICollection<mp_positions> mp_positions { get; set; }
	}

	/// <summary>
	/// API client of the integration service; configJson holds its serialized settings, and a
	/// non-zero deleted hides it from every cache.
	/// </summary>
	public class ApiUsers
	{
		/// <summary>
		/// Fills all six collections so that a new API user has no null navigations.
		/// </summary>
		public ApiUsers()
		{
			ApiUserHooks = new HashSet<ApiUserHooks>();
			ApiUser_AttribVals = new HashSet<ApiUser_AttribVals>();
			ApiUser_Schedules = new HashSet<ApiUser_Schedules>();
			ApiUsers_PlayBlocks = new HashSet<ApiUsers_PlayBlocks>();
			dmdb_PlayerProfiles = new HashSet<dmdb_PlayerProfiles>();
			dmdb_Players = new HashSet<dmdb_Players>();
		}

		public int id { get; set; }
		public string name { get; set; }
		public int type { get; set; }
		public string apiKey { get; set; }
		public string details { get; set; }
		public string configJson { get; set; }
		public int? covenanteeId { get; set; }
		public int? networkId { get; set; }
		public int? phCategoryId { get; set; }
		public int deleted { get; set; }
		public byte[] stamp { get; set; }
		/// <summary>
		/// [ForeignKey] ties this navigation to covenanteeId. The opposite end,
		/// mp_covenantees.ApiUsers, pairs with it through [InverseProperty], so both sides describe
		/// the same relation.
		/// </summary>
		[ForeignKey(nameof(covenanteeId))]
		public virtual mp_covenantees mp_covenantees { get; set; }
		/// <summary>
		/// phCategoryId points to an ATTRIB_VALS row, so an API user's category is an attribute
		/// value. The key is nullable, so the category is optional.
		/// </summary>
		[ForeignKey(nameof(phCategoryId))]
		public virtual ATTRIB_VALS ATTRIB_VALS { get; set; }
		public virtual ICollection<ApiUserHooks> ApiUserHooks { get; set; }
		public virtual ICollection<ApiUser_AttribVals> ApiUser_AttribVals { get; set; }
		public virtual ICollection<ApiUser_Schedules> ApiUser_Schedules { get; set; }
		public virtual ICollection<ApiUsers_PlayBlocks> ApiUsers_PlayBlocks { get; set; }
		public virtual ICollection<dmdb_PlayerProfiles> dmdb_PlayerProfiles { get; set; }
		public virtual ICollection<dmdb_Players> dmdb_Players { get; set; }
	}

	/// <summary>
	/// Callback entry that holds a url and its own configJson. An API user can have many of them
	/// through apiUserId.
	/// </summary>
	public class ApiUserHooks
	{
		public int id { get; set; }
		public int apiUserId { get; set; }
		public string url { get; set; }
		public string configJson { get; set; }
		public byte[] stamp { get; set; }
		public virtual ApiUsers apiUser { get; set; }
	}

	/// <summary>
	/// Ties an API user to a schedule together with a tariff scale. All three keys are required
	/// ints, so each row names all three.
	/// </summary>
	public class ApiUser_Schedules
	{
		public int id { get; set; }
		public int apiUserId { get; set; }
		public int scheduleId { get; set; }
		public int tariffScaleId { get; set; }
		public byte[] stamp { get; set; }
		public virtual ApiUsers apiUser { get; set; }
		public virtual SCHEDULES schedule { get; set; }
		public virtual mp_tariff_scales tariffScale { get; set; }
	}

	/// <summary>
	/// Join row that links an API user to an attribute value.
	/// </summary>
	public class ApiUser_AttribVals
	{
		public int id { get; set; }
		public int apiUserId { get; set; }
		public int attribValsId { get; set; }
		public byte[] stamp { get; set; }
		public virtual ApiUsers apiUser { get; set; }
		public virtual ATTRIB_VALS attribVals { get; set; }
	}

	/// <summary>
	/// Join row that links an API user to a play block. Its keys are snake_case (api_user_id,
	/// play_block_id), unlike the camelCase keys of the other ApiUser join tables.
	/// </summary>
	public class ApiUsers_PlayBlocks
	{
		public int id { get; set; }
		public int api_user_id { get; set; }
		public int play_block_id { get; set; }
		public byte[] stamp { get; set; }
		public virtual ApiUsers ApiUsers { get; set; }
		public virtual PLAY_BLOCKS PLAY_BLOCKS { get; set; }
	}

	/// <summary>
	/// Attribute definition. It owns ATTRIB_VALS rows through their nullable attr_id. GetTableName
	/// maps no PelrodexTable member to this table.
	/// </summary>
	public class ATTRIBS
	{
		public ATTRIBS()
		{
			ATTRIB_VALS = new HashSet<ATTRIB_VALS>();
		}

		public int id { get; set; }
		public string Name { get; set; }
		public int Type { get; set; }
		public byte[] TmStamp { get; set; }
		public virtual ICollection<ATTRIB_VALS> ATTRIB_VALS { get; set; }
	}

	/// <summary>
	/// Phonogram category; like PH it uses PascalCase columns and a TmStamp version column.
	/// </summary>
	public class ATTRIB_VALS
	{
		public ATTRIB_VALS()
		{
			ApiUser_AttribVals = new HashSet<ApiUser_AttribVals>();
			ApiUsers = new HashSet<ApiUsers>();
			PH_TO_ATTRVALS = new HashSet<PH_TO_ATTRVALS>();
		}

		public int id { get; set; }
		public int? attr_id { get; set; }
		public string Name { get; set; }
		public MediaType Type { get; set; }
		public byte[] TmStamp { get; set; }
		public virtual ATTRIBS ATTRIBS { get; set; }
		public virtual ICollection<ApiUser_AttribVals> ApiUser_AttribVals { get; set; }
		/// <summary>
		/// API users that take this value as their category through phCategoryId.
		/// </summary>
		public virtual ICollection<ApiUsers> ApiUsers { get; set; }
		public virtual ICollection<PH_TO_ATTRVALS> PH_TO_ATTRVALS { get; set; }
	}

	/// <summary>
	/// Grid that belongs to a network and to a schedule, both through nullable ids. It owns
	/// GRID_DAYS rows through their grid_id.
	/// </summary>
	public class GRIDS
	{
		public GRIDS()
		{
			GRID_DAYS = new HashSet<GRID_DAYS>();
		}

		public int id { get; set; }
		public string name { get; set; }
		/// <summary>
		/// bdate is nullable, while last_changed_dt is always set.
		/// </summary>
		public DateTime? bdate { get; set; }
		public DateTime last_changed_dt { get; set; }
		public int? network_id { get; set; }
		public int? schedule_id { get; set; }
		public byte[] stamp { get; set; }
		public virtual NETWORKS network_ { get; set; }
		public virtual SCHEDULES schedule_ { get; set; }
		public virtual ICollection<GRID_DAYS> GRID_DAYS { get; set; }
	}

	/// <summary>
	/// Template day of a grid; the null-able day fields select the dates it applies to.
	/// </summary>
	public class GRID_DAYS
	{
		public GRID_DAYS()
		{
			GRID_CLOCK_POS = new HashSet<GRID_CLOCK_POS>();
		}

		public int id { get; set; }
		public int grid_id { get; set; }
		public int? week_day { get; set; }
		public int? month_num { get; set; }
		public int? month_day { get; set; }
		public int? week { get; set; }
		public byte[] stamp { get; set; }
		public virtual GRIDS grid_ { get; set; }
		public virtual ICollection<GRID_CLOCK_POS> GRID_CLOCK_POS { get; set; }
	}

	/// <summary>
	/// Clock template. sch_id is its schedule key and sch_ the matching navigation. It owns grid
	/// blocks and is placed into days by GRID_CLOCK_POS.
	/// </summary>
	public class GRID_CLOCKS
	{
		public GRID_CLOCKS()
		{
			GRID_BLOCKS = new HashSet<GRID_BLOCKS>();
			GRID_CLOCK_POS = new HashSet<GRID_CLOCK_POS>();
		}

		public int id { get; set; }
		public string name { get; set; }
		public int? network_id { get; set; }
		public int? sch_id { get; set; }
		public byte[] stamp { get; set; }
		public virtual NETWORKS network_ { get; set; }
		public virtual SCHEDULES sch_ { get; set; }
		public virtual ICollection<GRID_BLOCKS> GRID_BLOCKS { get; set; }
		public virtual ICollection<GRID_CLOCK_POS> GRID_CLOCK_POS { get; set; }
	}

	/// <summary>
	/// Places a clock in a grid day at hour_num (0-23).
	/// </summary>
	public class GRID_CLOCK_POS
	{
		public int id { get; set; }
		public int day_id { get; set; }
		public int clock_id { get; set; }
		public int hour_num { get; set; }
		public byte[] stamp { get; set; }
		public virtual GRID_CLOCKS clock_ { get; set; }
		public virtual GRID_DAYS day_ { get; set; }
	}

	/// <summary>
	/// Puts a play block into a clock. Media plan positions can point to it through their nullable
	/// grid_block_id.
	/// </summary>
	public class GRID_BLOCKS
	{
		public GRID_BLOCKS()
		{
			mp_positions = new HashSet<mp_positions>();
		}

		public int id { get; set; }
		public int clock_id { get; set; }
		public int play_block_id { get; set; }
		public byte[] stamp { get; set; }
		public virtual GRID_CLOCKS clock_ { get; set; }
		public virtual PLAY_BLOCKS play_block_ { get; set; }
		public virtual ICollection<mp_positions> mp_positions { get; set; }
	}

	/// <summary>
	/// Player row with optional links to a schedule and an API user. Media plans and profiles
	/// attach to it through two join tables.
	/// </summary>
	public class dmdb_Players
	{
		public dmdb_Players()
		{
			dmdb_Player_MediaPlan = new HashSet<dmdb_Player_MediaPlan>();
			dmdb_Player_PlayerProfile = new HashSet<dmdb_Player_PlayerProfile>();
		}

		public int id { get; set; }
		public string name { get; set; }
		public string description { get; set; }
		public string extName { get; set; }
		public string extPlayerId { get; set; }
		public string remoteName { get; set; }
		public string ipAddress { get; set; }
		/// <summary>
		/// 1 means sync is enabled; any other value, or null, means it is not.
		/// </summary>
		public int? activated { get; set; }
		/// <summary>
		/// playbackEnabled is a separate non-null bool, read apart from activated.
		/// </summary>
		public bool playbackEnabled { get; set; }
		/// <summary>
		/// requestPeriod, schedulePeriodOffset and scheduleLiveTime are nullable, so a player can
		/// leave any of them unset.
		/// </summary>
		public int? requestPeriod { get; set; }
		public int? schedulePeriodOffset { get; set; }
		public int? scheduleLiveTime { get; set; }
		public int? scheduleId { get; set; }
		public int? apiUserId { get; set; }
		public byte[] stamp { get; set; }
		public virtual ApiUsers apiUser { get; set; }
		public virtual SCHEDULES schedule { get; set; }
		/// <summary>
		/// A single state object, not a collection, so each player is modelled with at most one
		/// dmdb_PlayerStates row.
		/// </summary>
		public virtual dmdb_PlayerStates dmdb_PlayerStates { get; set; }
		public virtual ICollection<dmdb_Player_MediaPlan> dmdb_Player_MediaPlan { get; set; }
		public virtual ICollection<dmdb_Player_PlayerProfile> dmdb_Player_PlayerProfile { get; set; }
	}

	/// <summary>
	/// Sync state of one player, tied to it through playerId. A null time means no such event has
	/// been recorded.
	/// </summary>
	public class dmdb_PlayerStates
	{
		public int id { get; set; }
		public int playerId { get; set; }
		public DateTime? lastSync { get; set; }
		public DateTime? fullLogUploadTime { get; set; }
		public byte[] stamp { get; set; }
		public virtual dmdb_Players player { get; set; }
	}

	/// <summary>
	/// Player group; pathToRootId holds the '/'-separated ids of its ancestors from the root.
	/// </summary>
	public class dmdb_PlayerProfiles
	{
		public dmdb_PlayerProfiles()
		{
			dmdb_PlayerProfile_MediaPlan = new HashSet<dmdb_PlayerProfile_MediaPlan>();
			dmdb_Player_PlayerProfile = new HashSet<dmdb_Player_PlayerProfile>();
		}

		public int id { get; set; }
		/// <summary>
		/// Unlike dmdb_Players.apiUserId, this key is required, so every profile belongs to exactly
		/// one API user.
		/// </summary>
		public int apiUserId { get; set; }
		public string name { get; set; }
		public string address { get; set; }
		public string pathToRootId { get; set; }
		public byte[] stamp { get; set; }
		public virtual ApiUsers apiUser { get; set; }
		public virtual ICollection<dmdb_PlayerProfile_MediaPlan> dmdb_PlayerProfile_MediaPlan { get; set; }
		public virtual ICollection<dmdb_Player_PlayerProfile> dmdb_Player_PlayerProfile { get; set; }
	}

	/// <summary>
	/// Join row that assigns a media plan directly to a single player.
	/// </summary>
	public class dmdb_Player_MediaPlan
	{
		public int id { get; set; }
		public int playerId { get; set; }
		public int mediaPlanId { get; set; }
		public byte[] stamp { get; set; }
		public virtual dmdb_Players player { get; set; }
		public virtual mp_mediaplans mediaPlan { get; set; }
	}

	/// <summary>
	/// Join row that assigns a media plan to a whole player profile.
	/// </summary>
	public class dmdb_PlayerProfile_MediaPlan
	{
		public int id { get; set; }
		public int playerProfileId { get; set; }
		public int mediaPlanId { get; set; }
		public byte[] stamp { get; set; }
		public virtual dmdb_PlayerProfiles playerProfile { get; set; }
		public virtual mp_mediaplans mediaPlan { get; set; }
	}

	/// <summary>
	/// Join row that puts a player into a profile. Nothing here limits how many profiles one player
	/// joins.
	/// </summary>
	public class dmdb_Player_PlayerProfile
	{
		public int id { get; set; }
		public int playerId { get; set; }
		public int playerProfileId { get; set; }
		public byte[] stamp { get; set; }
		public virtual dmdb_Players player { get; set; }
		public virtual dmdb_PlayerProfiles playerProfile { get; set; }
	}

	/// <summary>
	/// Covenantee that belongs to an application user through users_id. Media plans and an API user
	/// point to it.
	/// </summary>
	public class mp_covenantees
	{
		public mp_covenantees()
		{
			mp_mediaplans = new HashSet<mp_mediaplans>();
		}

		public int id { get; set; }
		public int users_id { get; set; }
		public string name { get; set; }
		public byte[] stamp { get; set; }
		public virtual USERS USERS { get; set; }
		/// <summary>
		/// Inside this class, the name ApiUsers means the property below, so the type is qualified
		/// with DataModels. nameof keeps the pairing checked by the compiler if the other property
		/// is renamed.
		/// </summary>
		[InverseProperty(nameof(DataModels.ApiUsers.mp_covenantees))]
		public virtual ApiUsers ApiUsers { get; set; }
		public virtual ICollection<mp_mediaplans> mp_mediaplans { get; set; }
	}

	/// <summary>
	/// One price of a tariff scale; cost is money, so it keeps four decimal places.
	/// </summary>
	public class mp_base_costs
	{
		public int id { get; set; }
		public int tariff_scales_id { get; set; }
		/// <summary>
		/// date, day, hour and holiday are all nullable, so a cost row can leave any of them unset.
		/// </summary>
		public DateTime? date { get; set; }
		public short? day { get; set; }
		public decimal cost { get; set; }
		public short? hour { get; set; }
		/// <summary>
		/// Any stored integer is kept in this SpotShowType enum, even one that has no member.
		/// </summary>
		public SpotShowType show_type { get; set; }
		public short? tariff_type { get; set; }
		public int spot_duration { get; set; }
		public int? broadcast_id { get; set; }
		public bool? holiday { get; set; }
		public byte[] stamp { get; set; }
		public virtual mp_tariff_scales tariff_scales_ { get; set; }
	}

	/// <summary>
	/// Discount type. It has no stamp column and no PelrodexTable case, so change detection does
	/// not cover it. base_discount_id is a nullable id with no navigation.
	/// </summary>
	public class mp_discount_types
	{
		public mp_discount_types()
		{
			mp_discount_values = new HashSet<mp_discount_values>();
		}

		public int id { get; set; }
		public string name { get; set; }
		public short apply_method { get; set; }
		public int? base_discount_id { get; set; }
		public virtual ICollection<mp_discount_values> mp_discount_values { get; set; }
	}

	/// <summary>
	/// Discount value of a tariff scale. Each limit is stored twice, as a short and as a double
	/// with the _f suffix, and nothing in this class keeps the two in step.
	/// </summary>
	public class mp_discount_values
	{
		public int id { get; set; }
		public int tariff_scales_id { get; set; }
		public int? type_id { get; set; }
		public string name { get; set; }
		public short default_value { get; set; }
		public short min_value { get; set; }
		public short max_value { get; set; }
		public short apply_method { get; set; }
		/// <summary>
		/// apply_type, combination_type and use_in_max_discount_calculation are nullable, while
		/// apply_method is not.
		/// </summary>
		public short? apply_type { get; set; }
		public short? combination_type { get; set; }
		public double default_value_f { get; set; }
		public double min_value_f { get; set; }
		public double max_value_f { get; set; }
		public bool? use_in_max_discount_calculation { get; set; }
		public virtual mp_tariff_scales tariff_scales_ { get; set; }
		public virtual mp_discount_types type_ { get; set; }
	}
}

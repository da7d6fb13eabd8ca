/*
 * Defines one AutoMapper profile that turns application DTOs into the persistence data models for
 * covenantees, users, media plans, positions, phonograms, categories, players and player profiles.
 * Members are matched by converting PascalCase source names to lower_underscore destination names.
 * Explicit member rules cover names that the conversion cannot reach, navigation properties and
 * type changes. DTO collections held as dictionaries are flattened to their values and turned into
 * hash sets for the data model's collections. Nested DTOs are mapped through the other maps in
 * this profile, so related objects map in one pass.
 */
using System.Linq;
using AutoMapper;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Infrastructure.DataModels;

namespace MediaIntegration.Infrastructure.MapProfiles
{
    public class ToDataProfile: Profile
    {
        public ToDataProfile()
        {
            // Together with the destination convention, a source member such as LastName is
            // matched to a destination member last_name without an explicit rule.
            SourceMemberNamingConvention = new PascalCaseNamingConvention();
            // The convention splits on capital letters, so MediaPlanId becomes media_plan_id and
            // not mediaplans_id; such mismatches need the ForMember rules below.
            DestinationMemberNamingConvention = new LowerUnderscoreNamingConvention();

            // MediaPlans is a dictionary, so only its values go into the destination collection,
            // and ToHashSet drops any values that compare equal.
            CreateMap<CovenanteeDto, mp_covenantees>()
                .ForMember(d => d.mp_mediaplans,
                    o => o.MapFrom(s => s.MediaPlans.Values.ToHashSet()))
                .ForMember(d => d.users_id,
                    o => o.MapFrom(s => s.UserId))
                .ForMember(d => d.USERS,
                    o => o.MapFrom(s => s.User))
                .ForMember(d => d.ApiUsers,
                    o => o.MapFrom(s => s.ApiUser));

            CreateMap<UserDto, USERS>()
                .ForMember(d => d.mp_covenantees,
                    o => o.MapFrom(s => s.Covenantees));

            // The ignore rules leave reserv_from and reserv_term unset by this map, so they keep
            // whatever value the destination object already holds.
            CreateMap<MediaPlanDto, mp_mediaplans>()
                .ForMember(d => d.reserv_from,
                    o => o.Ignore())
                .ForMember(d => d.reserv_term,
                    o => o.Ignore())
                .ForMember(d => d.users_id,
                    o => o.MapFrom(s => s.UserId))
                .ForMember(d => d.covenantees_id,
                    o => o.MapFrom(s => s.CovenanteeId))
                .ForMember(d => d.schedules_id,
                    o => o.MapFrom(s => s.ScheduleId))
                .ForMember(d => d.last_position_changed_time,
                    o => o.MapFrom(s => s.LastPositionChangedTime));

            CreateMap<MpPositionDto, mp_positions>()
                .ForMember(d => d.mediaplans_id,
                    o => o.MapFrom(s => s.MediaPlanId))
                .ForMember(d => d.clock_id,
                    o => o.MapFrom(s => s.ClockID))
                .ForMember(d => d.mp_mediaplans,
                    o => o.MapFrom(s => s.MediaPlan));

            CreateMap<MpPhonogramDto, mp_phonograms>()
                .ForMember(d => d.mediaplan_id,
                    o => o.MapFrom(s => s.MediaPlanId))
                .ForMember(d => d.ph_id,
                    o => o.MapFrom(s => s.PhId))
                .ForMember(d => d.ph_,
                    o => o.MapFrom(s => s.Ph));

            // The upper-case and mixed-case data model names such as Ph_Start and TmStamp do not
            // follow the lower_underscore form, so each one is listed explicitly.
            CreateMap<PhDto, PH>()
                .ForMember(d => d.TmStamp,
                    o => o.MapFrom(s => s.Stamp))
                .ForMember(d => d.Ph_Start,
                    o => o.MapFrom(s => s.PhStart))
                .ForMember(d => d.Ph_Stop,
                    o => o.MapFrom(s => s.PhStop))
                .ForMember(d => d.PH_TO_ATTRVALS,
                    o => o.MapFrom(s => s.PhToCategories));

            CreateMap<PhToCategoryDto, PH_TO_ATTRVALS>()
                .ForMember(d => d.ATTRIB_VALS,
                    o => o.MapFrom(s => s.PhCategory))
                .ForMember(d => d.attrval_id,
                    o => o.MapFrom(s => s.PhCategoryId))
                .ForMember(d => d.TmStamp,
                    o => o.MapFrom(s => s.Stamp));

            // This map and the PH_TO_ATTRVALS map point at each other, so a category and its links
            // are mapped as one connected graph.
            CreateMap<PhCategoryDto, ATTRIB_VALS>()
                .ForMember(d => d.PH_TO_ATTRVALS,
                    o => o.MapFrom(s => s.PhToCategories.Values.ToHashSet()))
                .ForMember(d => d.TmStamp,
                    o => o.MapFrom(s => s.Stamp));

	        // The data model stores the sync flag as a number, so SyncEnabled true becomes
	        // activated 1 and false becomes 0.
	        CreateMap<PlayerDto, dmdb_Players>()
		        .ForMember(d => d.dmdb_PlayerStates,
			        o => o.MapFrom(s => s.PlayerState))
		        .ForMember(d => d.dmdb_Player_MediaPlan,
			        o => o.MapFrom(s => s.PlayerToMediaPlans.Values.ToHashSet()))
                .ForMember(d => d.activated,
                    o => o.MapFrom(s => s.SyncEnabled ? 1 : 0))
                .ForMember(d => d.requestPeriod,
                    o => o.MapFrom(s => s.SyncPeriod))
                .ForMember(d => d.dmdb_Player_PlayerProfile,
                    o => o.MapFrom(s => s.PlayerToPlayerProfiles.Values.ToHashSet()));

	        // The state maps back to its player, and the player map maps forward to the state, so
	        // the two objects reference each other after mapping.
	        CreateMap<PlayerStateDto, dmdb_PlayerStates>()
		        .ForMember(d => d.player,
			        o => o.MapFrom(s => s.Player));

            CreateMap<PlayerProfileDto, dmdb_PlayerProfiles>()
                .ForMember(d => d.dmdb_Player_PlayerProfile,
                    o => o.MapFrom(s => s.PlayerProfileToPlayers.Values.ToHashSet()))
                .ForMember(d => d.dmdb_PlayerProfile_MediaPlan,
                    o => o.MapFrom(s => s.PlayerProfileToMediaPlans.Values.ToHashSet()));

            // Each link DTO carries both of its ends, and both ends are mapped through their own
            // maps in this profile.
            CreateMap<PlayerToPlayerProfileDto, dmdb_Player_PlayerProfile>()
                .ForMember(d => d.player,
                    o => o.MapFrom(s => s.Player))
                .ForMember(d => d.playerProfile,
                    o => o.MapFrom(s => s.PlayerProfile));

            CreateMap<PlayerToMediaPlanDto, dmdb_Player_MediaPlan>()
	            .ForMember(d => d.player,
		            o => o.MapFrom(s=>s.Player))
	            .ForMember(d => d.mediaPlan,
		            o => o.MapFrom(s => s.MediaPlan));
	        // This link map is the media-plan side of the dmdb_PlayerProfile_MediaPlan collection
	        // that the player profile map fills.
	        CreateMap<PlayerProfileToMediaPlanDto, dmdb_PlayerProfile_MediaPlan>()
		        .ForMember(d => d.playerProfile,
			        o => o.MapFrom(s=>s.PlayerProfile))
		        .ForMember(d => d.mediaPlan,
			        o => o.MapFrom(s => s.MediaPlan));

        }
    }
}

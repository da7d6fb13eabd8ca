/*
 * Converts data-layer entity rows, whose members use lower_underscore names, into application DTOs
 * for three areas: broadcast grids, media plans with tariffs and phonograms, and players.
 * Same-named members are matched through the naming conventions, and ForMember calls bind the
 * remaining members by hand. Navigation properties and child collections are mapped through the
 * other maps in this profile, so one Map call can carry a whole entity graph. Child collections
 * whose DTO side is keyed are routed through the KeyValuePair maps built by CreateKeyedMap at the
 * end of the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Infrastructure.DataModels;

namespace MediaIntegration.Infrastructure.MapProfiles
{
    public class FromDataProfile : Profile
    {
        public FromDataProfile()
        {
            // Source names are split on underscores and destination names on capital letters, so a
            // source member last_changed_dt could be matched to LastChangedDt without a ForMember
            // line. Members whose words do not line up this way need the explicit bindings below.
            SourceMemberNamingConvention = new LowerUnderscoreNamingConvention();
            DestinationMemberNamingConvention = new PascalCaseNamingConvention();

            // Every member here is matched by the naming conventions alone.
            CreateMap<NETWORKS, NetworkDto>();

            // LastChanged is left at the DTO's default value instead of being read from the
            // entity.
            CreateMap<SCHEDULES, ScheduleDto>()
                .ForMember(d => d.LastChanged, o => {
                    o.Ignore();
                });

            #region
            // Each day's Grid back-reference maps through this same GRIDS map, so the grid and its
            // days point at each other in both the entity graph and the DTO graph.
            CreateMap<GRIDS, GridDto>()
                .ForMember(d => d.BeginDate, o => {
                    o.MapFrom(s => s.bdate);
                })
                .ForMember(d => d.GridDays, o => {
                    o.MapFrom(s => s.GRID_DAYS);
                })
                .ForMember(d => d.LastChanged, o => {
                    o.MapFrom(s => s.last_changed_dt);
                })
                .ForMember(d => d.Network, o => {
                    o.MapFrom(s => s.network_);
                });

            CreateMap<GRID_DAYS, GridDayDto>()
                .ForMember(d => d.GridClockPos, o => {
                    o.MapFrom(s => s.GRID_CLOCK_POS);
                })
                .ForMember(d => d.Grid, o => {
                    o.MapFrom(s => s.grid_);
                });

            // A clock position links one clock to one day, and both sides are mapped through the
            // GRID_CLOCKS and GRID_DAYS maps.
            CreateMap<GRID_CLOCK_POS, GridClockPosDto>()
                .ForMember(d => d.GridClock, o => {
                    o.MapFrom(s => s.clock_);
                })
                .ForMember(d => d.GridDay, o => {
                    o.MapFrom(s => s.day_);
                });

            // A clock's GridClockPos collection and each position's GridClock point back at each
            // other, the same two-way pattern as grids and days.
            CreateMap<GRID_CLOCKS, GridClockDto>()
                .ForMember(d => d.ScheduleId, o => {
                    o.MapFrom(s => s.sch_id);
                })
                .ForMember(d => d.GridBlocks, o => {
                    o.MapFrom(s => s.GRID_BLOCKS);
                })
                .ForMember(d => d.Network, o => {
                    o.MapFrom(s => s.network_);
                })
                .ForMember(d => d.GridClockPos, o => {
                    o.MapFrom(s => s.GRID_CLOCK_POS);
                });

            CreateMap<GRID_BLOCKS, GridBlockDto>()
                .ForMember(d => d.PlayBlock, o => {
                    o.MapFrom(s => s.play_block_);
                })
                .ForMember(d => d.GridClock, o => {
                    o.MapFrom(s => s.clock_);
                });

            // Block timing comes from the abbreviated columns b_time and dur.
            CreateMap<PLAY_BLOCKS, PlayBlockDto>()
                .ForMember(d => d.BeginTime, o => {
                    o.MapFrom(s => s.b_time);
                })
                .ForMember(d => d.Duration, o => {
                    o.MapFrom(s => s.dur);
                })
                .ForMember(d => d.GridBlocks, o => {
                    o.MapFrom(s => s.GRID_BLOCKS);
                });
            #endregion

            #region

            CreateMap<mp_settings, MpSettingDto>();

            // Each step value belongs to a tariff scale and holds a ratio for spots whose duration
            // lies between min_spot_duration and max_spot_duration.
            CreateMap<mp_step_tariffing_values, StepTarifficationDto>()
                .ForMember(d=>d.TariffScaleId,o=>{
                    o.MapFrom(s=>s.tariff_scales_id);
                })
                .ForMember(d => d.Ratio, o => {
                    o.MapFrom(s => s.ratio);
                })
                .ForMember(d => d.MinDuration, o => {
                    o.MapFrom(s => s.min_spot_duration);
                })
                .ForMember(d => d.MaxDuration, o => {
                    o.MapFrom(s => s.max_spot_duration);
                })
                .ForMember(d => d.Stamp, o => {
                    o.MapFrom(s => s.stamp);
                });

            // StepTariffications is filled element by element through the mp_step_tariffing_values
            // map above.
            CreateMap<mp_tariff_scales, TariffScaleDto>()
                .ForMember(d => d.MaxPercent, o => {
                    o.MapFrom(s => s.max_persent);
                })
                .ForMember(d => d.Network, o => {
                    o.MapFrom(s => s.network_);
                })
                .ForMember(d => d.StepTariffications, o => {
                    o.MapFrom(s => s.mp_step_tariffing_values);
                });

            // The plural source name tariff_scales_id does not line up with the singular
            // destination TariffScaleID, so it is bound by hand.
            CreateMap<mp_base_costs, BaseCostDto>()
                .ForMember(d=>d.TariffScaleID,o=>{
                    o.MapFrom(s=>s.tariff_scales_id);
                })
                .ForMember(d => d.TariffScale, o => {
                    o.MapFrom(s => s.tariff_scales_);
                });

            // Type receives the related discount-type entity, and TypeID receives only its key.
            CreateMap<mp_discount_values, DiscountValueDto>()
                .ForMember(d => d.TariffScaleId, o => {
                    o.MapFrom(s => s.tariff_scales_id);
                })
                .ForMember(d => d.TariffScale, o => {
                    o.MapFrom(s => s.tariff_scales_);
                })
                .ForMember(d => d.Type, o => {
                    o.MapFrom(s => s.type_);
                })
                .ForMember(d => d.TypeID, o => {
                    o.MapFrom(s => s.type_id);
                });

            // DiscountValues reuses the mp_discount_values map, whose Type member points back at
            // this discount type.
            CreateMap<mp_discount_types, DiscountTypeDto>()
                .ForMember(d => d.DiscountValues, o => {
                    o.MapFrom(s => s.mp_discount_values);
                });

            // If MediaPlans is a keyed collection, each plan goes through the mp_mediaplans keyed
            // map at the end of the constructor, and its key is the plan id.
            CreateMap<mp_covenantees, CovenanteeDto>()
                .ForMember(d => d.MediaPlans, o => {
                    o.MapFrom(s => s.mp_mediaplans);
                })
                .ForMember(d => d.UserId, o => {
                    o.MapFrom(s => s.users_id);
                })
                .ForMember(d => d.User, o => {
                    o.MapFrom(s => s.USERS);
                })
                .ForMember(d => d.ApiUser, o => {
                    o.MapFrom(s => s.ApiUsers);
                });

            // Users and covenantees reference each other, since CovenanteeDto.User maps back
            // through this map.
            CreateMap<USERS, UserDto>()
                .ForMember(d => d.Covenantees, o => {
                    o.MapFrom(s => s.mp_covenantees);
                });

            // UsedDiscounts stays at the DTO's default and is not filled from the entity.
            CreateMap<mp_mediaplans, MediaPlanDto>()
                .ForMember(d=>d.UserId,o=>{
                    o.MapFrom(s=>s.users_id);
                })
                .ForMember(d=>d.CovenanteeId,o=>{
                    o.MapFrom(s=>s.covenantees_id);
                })
                .ForMember(d=>d.ScheduleId,o=>{
                    o.MapFrom(s=>s.schedules_id);
                })
                .ForMember(d => d.LastPositionChangedTime, o => {
                    o.MapFrom(s => s.last_position_changed_time);
                })
                .ForMember(d=>d.UsedDiscounts,o=>{
                    o.Ignore();
                });

            // Here MediaPlan receives a single plan through the MediaPlanDto map, while
            // MediaPlanId carries only its key.
            CreateMap<mp_positions, MpPositionDto>()
                .ForMember(d => d.MediaPlanId, o => {
                    o.MapFrom(s => s.mediaplans_id);
                })
                .ForMember(d => d.ClockID, o => {
                    o.MapFrom(s => s.clock_id);
                })
                .ForMember(d => d.MediaPlan, o => {
                    o.MapFrom(s => s.mp_mediaplans);
                });

            CreateMap<mp_phonograms, MpPhonogramDto>()
                .ForMember(d => d.MediaPlanId, o => {
                    o.MapFrom(s => s.mediaplan_id);
                })
                .ForMember(d => d.Ph, o => {
                    o.MapFrom(s => s.ph_);
                });

            // The stamp and start/stop members use names that the conventions cannot pair, so each
            // one is bound explicitly.
            CreateMap<PH, PhDto>()
                .ForMember(d => d.Stamp, o => {
                    o.MapFrom(s => s.TmStamp);
                })
                .ForMember(d => d.PhStart, o => {
                    o.MapFrom(s => s.Ph_Start);
                })
                .ForMember(d => d.PhStop, o => {
                    o.MapFrom(s => s.Ph_Stop);
                })
                .ForMember(d => d.PhToCategories, o => {
                    o.MapFrom(s => s.PH_TO_ATTRVALS);
                });

            // PhCategory maps the attribute-value row through the ATTRIB_VALS map below, and
            // PhCategoryId keeps its key.
            CreateMap<PH_TO_ATTRVALS, PhToCategoryDto>()
                .ForMember(d => d.PhCategory, o => {
                    o.MapFrom(s => s.ATTRIB_VALS);
                })
                .ForMember(d => d.PhCategoryId, o => {
                    o.MapFrom(s => s.attrval_id);
                })
                .ForMember(d => d.Stamp, o => {
                    o.MapFrom(s => s.TmStamp);
                });

            // Categories and their link rows reference each other through PH_TO_ATTRVALS in both
            // directions.
            CreateMap<ATTRIB_VALS, PhCategoryDto>()
                .ForMember(d => d.PhToCategories, o => {
                    o.MapFrom(s => s.PH_TO_ATTRVALS);
                })
                .ForMember(d => d.Stamp, o => {
                    o.MapFrom(s => s.TmStamp);
                });

            #endregion

            #region

            CreateMap<dmdb_Players, PlayerDto>()
                .ForMember(d => d.PlayerState, o => {
                    o.MapFrom(s => s.dmdb_PlayerStates);
                })
                .ForMember(d => d.PlayerToMediaPlans, o => {
                    o.MapFrom(s => s.dmdb_Player_MediaPlan);
                })
                .ForMember(d => d.SyncEnabled, o => {
                    // Only an activated value equal to 1 enables sync. For example, null gives
                    // false, 0 gives false, 1 gives true and 2 gives false.
                    o.MapFrom(s => s.activated.HasValue && s.activated.Value == 1);
                })
                .ForMember(d => d.SyncPeriod, o => {
                    // A missing request period becomes 0 rather than leaving the DTO without a
                    // value.
                    o.MapFrom(s => s.requestPeriod ?? 0);
                })
                .ForMember(d => d.PlayerToPlayerProfiles, o => {
                    o.MapFrom(s => s.dmdb_Player_PlayerProfile);
                });

            CreateMap<dmdb_PlayerStates, PlayerStateDto>()
                .ForMember(d => d.Player, o => {
                    o.MapFrom(s => s.player);
                });

            // Both link collections hold the join rows, and each row is mapped with the player or
            // media plan it points to.
            CreateMap<dmdb_PlayerProfiles, PlayerProfileDto>()
                .ForMember(d => d.PlayerProfileToPlayers, o => {
                    o.MapFrom(s => s.dmdb_Player_PlayerProfile);
                })
                .ForMember(d => d.PlayerProfileToMediaPlans, o => {
                    o.MapFrom(s => s.dmdb_PlayerProfile_MediaPlan);
                })
                .AfterMap((s, d) => {
                    // AfterMap runs after the member mappings, so PlayerProfileToPlayers already
                    // holds its key/value pairs from the keyed link map. For example, link rows
                    // for players 3 and 7 give PlayerIds [3, 7].
                    d.PlayerIds = d.PlayerProfileToPlayers.Select(x => x.Value.PlayerId).ToList();
                });

            // Each link row carries both ends, and each end is mapped through the player map and
            // the player-profile map.
            CreateMap<dmdb_Player_PlayerProfile, PlayerToPlayerProfileDto>()
                .ForMember(d => d.Player, o => {
                    o.MapFrom(s => s.player);
                })
                .ForMember(d => d.PlayerProfile, o => {
                    o.MapFrom(s => s.playerProfile);
                });

            // The mediaPlan end goes through the mp_mediaplans map, so each link holds a full
            // MediaPlanDto.
            CreateMap<dmdb_Player_MediaPlan, PlayerToMediaPlanDto>()
                .ForMember(d => d.Player, o => {
                    o.MapFrom(s => s.player);
                })
                .ForMember(d => d.MediaPlan, o => {
                    o.MapFrom(s => s.mediaPlan);
                });

            CreateMap<dmdb_PlayerProfile_MediaPlan, PlayerProfileToMediaPlanDto>()
                .ForMember(d => d.PlayerProfile, o => {
                    o.MapFrom(s => s.playerProfile);
                })
                .ForMember(d => d.MediaPlan, o => {
                    o.MapFrom(s => s.mediaPlan);
                });

            #endregion

            // Child rows kept in ConcurrentDictionary members are keyed by their id.
            CreateKeyedMap<PH_TO_ATTRVALS, PhToCategoryDto>(s => s.id);
            // Plans are keyed by their own id, so a plan with id 42 becomes the pair (42, plan
            // DTO).
            CreateKeyedMap<mp_mediaplans, MediaPlanDto>(s => s.id);
            CreateKeyedMap<dmdb_Player_MediaPlan, PlayerToMediaPlanDto>(s => s.id);
            // This keyed map produces the pairs whose Value.PlayerId is read by the AfterMap on
            // the player-profile map.
            CreateKeyedMap<dmdb_Player_PlayerProfile, PlayerToPlayerProfileDto>(s => s.id);
            CreateKeyedMap<dmdb_PlayerProfile_MediaPlan, PlayerProfileToMediaPlanDto>(s => s.id);
        }

        /// <summary>
        /// ConvertUsing replaces member-by-member mapping for the pair type. The key comes from
        /// get_key, and the value comes from a nested ctx.Mapper.Map call, so a plain TSource to
        /// TDestination map must also be defined in this profile, as it is for all five keyed maps.
        /// </summary>
        private void CreateKeyedMap<TSource, TDestination>(Func<TSource, int> get_key)
        {
            CreateMap<TSource, KeyValuePair<int, TDestination>>()
                .ConvertUsing((s, d, ctx) => new KeyValuePair<int, TDestination>(get_key(s), ctx.Mapper.Map<TDestination>(s)));
        }
    }
}

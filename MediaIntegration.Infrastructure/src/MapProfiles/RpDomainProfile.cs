/*
 * Registers AutoMapper type maps between the remote-player and media-plan DTOs and the domain API
 * models. Members not named in a ForMember are left to AutoMapper's matching by name. Some pairs
 * map both ways through ReverseMap, while others map one way only or declare each direction
 * separately. Every ForMember on IgnoreByMediaPlaner sets it to true, whatever the source holds.
 */
using AutoMapper;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;

namespace MediaIntegration.Infrastructure.MapProfiles
{
    public class RpDomainProfile : Profile
    {
        public RpDomainProfile()
        {
            // The DTO stores the player's name in ExtName, and Player maps back into it below.
            CreateMap<PlayerDto, PlayerInfo>()
                .ForMember(d => d.Name, o => o.MapFrom(s => s.ExtName))
                .ForMember(d => d.LastSync, o => o.MapFrom(s => s.LastSync))
                .ForMember(d => d.ComputerName, o => o.MapFrom(s => s.RemoteName));

            CreateMap<PlayerProfileDto, PlayerProfile>()
                .ForMember(d => d.PathToRootId, o => o.MapFrom(s => s.PathToRootId));

            // ReverseMap adds the inverse map with name matching, so this pair converts in either
            // direction.
            CreateMap<MediaPlanToPlayerAndProfilesDto, MediaPlanToPlayerAndProfiles>().ReverseMap();

            // These two maps run DTO to domain only, so mapping a PlayerMediaPlanFullResult or
            // PlayerPlayHistoryItem back into a DTO has no map here.
            CreateMap<PlayerMediaPlanFullResultDto, PlayerMediaPlanFullResult>();
            CreateMap<PlayerMediaPlanFullInfoDto, PlayerMediaPlanFullInfo>().ReverseMap();
            CreateMap<PlayerMediaPlanFullDto, PlayerMediaPlanFull>().ReverseMap();
            CreateMap<PlayerPlayHistoryItemDto, PlayerPlayHistoryItem>();
            // The ForMember after ReverseMap configures the reverse map, so IgnoreByMediaPlaner is
            // true in both directions.
            CreateMap<MediaPlanDto, PlayerMediaPlanInfo>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true))
                .ReverseMap()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));
            CreateMap<MediaPlanDto, PlayerMediaPlan>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true))
                .ReverseMap()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));

            CreateMap<Player, PlayerDto>()
                .ForMember(d => d.ExtName, o => o.MapFrom(s => s.Name));

            // Id is always set to 0, whatever the source holds.
            CreateMap<BasePlayerProfile, PlayerProfileDto>()
                .ForMember(d => d.Id, o => o.MapFrom(s => 0))
                .ForMember(d => d.PathToRootId, o => o.MapFrom(s => s.PathToRootId));

            CreateMap<PlayerProfile, PlayerProfileDto>()
                .ForMember(d => d.PathToRootId, o => o.MapFrom(s => s.PathToRootId));

            CreateMap<MediaPlanInfo, PlayerMediaPlanInfo>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));
            CreateMap<MediaPlan, PlayerMediaPlanInfo>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));
            CreateMap<MediaPlan, PlayerMediaPlan>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));

            // These maps are declared separately rather than through ReverseMap, so each direction
            // needs its own IgnoreByMediaPlaner rule.
            CreateMap<PlayerMediaPlanInfo, MediaPlanInfo>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));
            CreateMap<PlayerMediaPlan, MediaPlan>()
                .ForMember(d => d.IgnoreByMediaPlaner, o => o.MapFrom(s => true));
        }
    }
}

/*
 * Registers AutoMapper conversions in both directions between the API-user persistence entities
 * and the application DTOs, covering users, schedules, category links, hooks and play blocks.
 * Config values are stored on entities as JSON strings in configJson and become typed Config
 * objects through the helper Serialize and Deserialize calls. The user maps carry schedule,
 * category-link and play-block collections through the pair maps declared further down.
 */
using AutoMapper;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Infrastructure.DataModels;

namespace MediaIntegration.Infrastructure.MapProfiles
{
    public class AdministrationProfile : Profile
    {
        public AdministrationProfile()
        {
            CreateMap<ApiUsers, ApiUserKeyInfoDto>();
            CreateMap<UserDto, AuthRequest>();
            
            // IncludeBase reuses the member rules of the ApiUsers to ApiUserKeyInfoDto map, so
            // those members are set up only once. Network is ignored, so this mapping leaves it
            // unset.
            CreateMap<ApiUsers, ApiUserDto>()
            .IncludeBase<ApiUsers, ApiUserKeyInfoDto>() 
            .ForMember(d => d.Config, o => o.MapFrom(s => ApiUserDtoConfigHelper.Deserialize(s.configJson)))
            .ForMember(d => d.ApiUserSchedules, o => o.MapFrom(s => s.ApiUser_Schedules))
            .ForMember(d => d.Network, o => o.Ignore())
            .ForMember(d => d.Covenantee, o => o.MapFrom(s => s.mp_covenantees))
            .ForMember(d => d.ApiUserPlayBlocks, o => o.MapFrom(s => s.ApiUsers_PlayBlocks))
            .ForMember(d => d.PhCategory, o => o.MapFrom(s => s.ATTRIB_VALS))
            .ForMember(d => d.ApiUserToCategories, o => o.MapFrom(s => s.ApiUser_AttribVals));

            // Config is written back into configJson as JSON. Any member not listed here maps by
            // matching name.
            CreateMap<ApiUserDto, ApiUsers>()
            .ForMember(d => d.configJson, o => o.MapFrom(s => ApiUserDtoConfigHelper.Serialize(s.Config)))
            .ForMember(d => d.ApiUser_Schedules, o => o.MapFrom(s => s.ApiUserSchedules))
            .ForMember(d => d.mp_covenantees, o => o.MapFrom(s => s.Covenantee))
            .ForMember(d => d.ApiUsers_PlayBlocks, o => o.MapFrom(s => s.ApiUserPlayBlocks))
            .ForMember(d => d.ATTRIB_VALS, o => o.MapFrom(s => s.PhCategory))
            .ForMember(d => d.ApiUser_AttribVals, o => o.MapFrom(s => s.ApiUserToCategories));

            CreateMap<ApiUser_Schedules, ApiUserScheduleDto>().ReverseMap();
            // ReverseMap inverts both MapFrom rules, so in the reverse direction CategoryId fills
            // attribValsId and Category fills attribVals.
            CreateMap<ApiUser_AttribVals, ApiUserToCategoryDto>()
                .ForMember(d => d.CategoryId, o => o.MapFrom(s => s.attribValsId))
                .ForMember(d => d.Category, o => o.MapFrom(s => s.attribVals))
                .ReverseMap();

            CreateMap<ApiUserHooks, ApiUserHookDto>()
            .ForMember(d => d.Config, o => o.MapFrom(s => ApiUserHookDtoConfigHelper.Deserialize(s.configJson)));

            // Ignoring apiUser means mapping a hook DTO never sets the entity's reference to its
            // user.
            CreateMap<ApiUserHookDto, ApiUserHooks>()
            .ForMember(d => d.apiUser, o => o.Ignore())
            .ForMember(d => d.configJson, o => o.MapFrom(s => ApiUserHookDtoConfigHelper.Serialize(s.Config)));

            // The snake_case columns are paired with the DTO's names explicitly.
            CreateMap<ApiUsers_PlayBlocks, ApiUserPlayBlockDto>()
            .ForMember(d => d.Id, o => o.MapFrom(s => s.id))
            .ForMember(d => d.ApiUserId, o => o.MapFrom(s => s.api_user_id))
            .ForMember(d => d.PlayBlockId, o => o.MapFrom(s => s.play_block_id))
            .ForMember(d => d.ApiUser, o => o.MapFrom(s => s.ApiUsers));

            // PLAY_BLOCKS is ignored, so the link to the play block comes only from play_block_id.
            // Id reaches id by AutoMapper's case-insensitive name matching.
            CreateMap<ApiUserPlayBlockDto, ApiUsers_PlayBlocks>()
            .ForMember(d => d.ApiUsers, o => o.MapFrom(s => s.ApiUser))
            .ForMember(d => d.PLAY_BLOCKS, o => o.Ignore())
            .ForMember(d => d.api_user_id, o => o.MapFrom(s => s.ApiUserId))
            .ForMember(d => d.play_block_id, o => o.MapFrom(s => s.PlayBlockId));

        }     
    }
}

/*
 * Registers AutoMapper conversions between the application DTOs and the domain API models, in both
 * directions. Inbound maps turn network, schedule, play history, media plan and item records into
 * domain info objects. Outbound maps turn domain media items and plans back into DTOs. AutoMapper
 * runs the constructor once when it loads the profile, and every map is defined there. Destination
 * members with no map of their own are matched to source members by name.
 */
using AutoMapper;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;

namespace MediaIntegration.Infrastructure.MapProfiles
{
    /// <summary>
    /// !!! Не совсем верно так делать, мапинг доменных классов в классы другого домена, т.к. не исключаются зависимости,
    /// но как временное проверочное решение - подойдет
    /// </summary>
    public class DomainProfile : Profile
    {
        /// <summary>
        /// Each explicit Ignore marks a destination member as deliberately unmapped. It keeps its
        /// default value, and configuration validation does not report it as missing.
        /// </summary>
        public DomainProfile()
        {
            // No member settings, so every member is matched by name only.
            this.CreateMap<NetworkDto, NetworkInfo>();

            // CostType and VatValue have no counterpart in the source, so they stay at their
            // defaults after mapping.
            this.CreateMap<ScheduleDto, ScheduleInfo>()
                .ForMember(d => d.CostType, o => o.Ignore())
                .ForMember(d => d.VatValue, o => o.Ignore());

            this.CreateMap<BasePlayHistoryDto, PlayHistoryItem>();

            this.CreateMap<MediaPlanDto, MediaPlanInfo>();

            // Base map whose member settings the MediaItemInfo map below reuses through
            // IncludeBase.
            this.CreateMap<PhDto, MediaItem>();
            // Renamed members are wired by hand. Status is computed by calling GetStatus on the
            // source rather than copied. Runtime takes RuntimeMs as is, with no unit conversion.
            this.CreateMap<PhDto, MediaItemInfo>()
                .IncludeBase<PhDto, MediaItem>()
                .ForMember(d => d.LastModified, o => o.MapFrom(s => s.ModifyDate))
                .ForMember(d => d.Created, o => o.MapFrom(s => s.AddDate))
                .ForMember(d => d.Status, o => o.MapFrom(ph => ph.GetStatus()))
                .ForMember(d => d.Runtime, o => o.MapFrom(s => s.RuntimeMs));

            // Only RuntimePlanned gets an explicit value, taken from the item's Duration. The
            // destination's own Duration is ignored, so the source duration lands in
            // RuntimePlanned only.
            this.CreateMap<MediaItem, PhonogramDto>()
                .ForMember(d => d.Id, o => o.Ignore())
                .ForMember(d => d.AddDate, o => o.Ignore())
                .ForMember(d => d.Album, o => o.Ignore())
                .ForMember(d => d.Artist, o => o.Ignore())
                .ForMember(d => d.Attributes, o => o.Ignore())
                .ForMember(d => d.Author, o => o.Ignore())
                .ForMember(d => d.Comment, o => o.Ignore())
                .ForMember(d => d.Duration, o => o.Ignore())
                .ForMember(d => d.FadeIn, o => o.Ignore())
                .ForMember(d => d.FadeOut, o => o.Ignore())
                .ForMember(d => d.FileName, o => o.Ignore())
                .ForMember(d => d.Format, o => o.Ignore())
                .ForMember(d => d.Freq, o => o.Ignore())
                .ForMember(d => d.IdNumber, o => o.Ignore())
                .ForMember(d => d.Intro, o => o.Ignore())
                .ForMember(d => d.LastPlayTime, o => o.Ignore())
                .ForMember(d => d.ModifyDate, o => o.Ignore())
                .ForMember(d => d.OnAir, o => o.Ignore())
                .ForMember(d => d.Outro, o => o.Ignore())
                .ForMember(d => d.PhStart, o => o.Ignore())
                .ForMember(d => d.PhStop, o => o.Ignore())
                .ForMember(d => d.RuntimePlanned, o => o.MapFrom(s => s.Duration))
                .ForMember(d => d.PhStop, o => o.Ignore())
                .ForMember(d => d.SmplSize, o => o.Ignore())
                .ForMember(d => d.StartNext, o => o.Ignore())
                .ForMember(d => d.StartThis, o => o.Ignore())
                .ForMember(d => d.Version, o => o.Ignore());

            // A bare MediaPlan fills only the same-named members that are not listed here. Dates,
            // ownership, positions and status stay unset.
            this.CreateMap<MediaPlan, MediaPlanDto>()
                .ForMember(d => d.BeginDate, o => o.Ignore())
                .ForMember(d => d.CovenanteeId, o => o.Ignore())
                .ForMember(d => d.CreationDate, o => o.Ignore())
                .ForMember(d => d.EndDate, o => o.Ignore())
                .ForMember(d => d.ForceSimplifiedStateCheckMode, o => o.Ignore())
                .ForMember(d => d.LastPositionChangedTime, o => o.Ignore())
                .ForMember(d => d.Mode, o => o.Ignore())
                .ForMember(d => d.ModifyDate, o => o.Ignore())
                .ForMember(d => d.MpPhonograms, o => o.Ignore())
                .ForMember(d => d.MpPositions, o => o.Ignore())
                .ForMember(d => d.NetworkId, o => o.Ignore())
                .ForMember(d => d.PaymentWay, o => o.Ignore())
                .ForMember(d => d.ScheduleId, o => o.Ignore())
                .ForMember(d => d.Stamp, o => o.Ignore())
                .ForMember(d => d.Status, o => o.Ignore())
                .ForMember(d => d.TariffScalesId, o => o.Ignore())
                .ForMember(d => d.UsedDiscounts, o => o.Ignore())
                .ForMember(d => d.UserId, o => o.Ignore());

            // Inherits every Ignore from the MediaPlan map. The two MapFrom settings then override
            // the inherited Ignore for ScheduleId and Status, so only the info type carries them
            // over.
            this.CreateMap<MediaPlanInfo, MediaPlanDto>()
                .IncludeBase<MediaPlan, MediaPlanDto>()
                .ForMember(d => d.ScheduleId, o => o.MapFrom(s => s.ScheduleId))
                .ForMember(d => d.Status, o => o.MapFrom(s =>s.Status));

            // Reverse of the PhDto to MediaItem map above. File, sample, position and flag members
            // are ignored, so they keep their defaults.
            this.CreateMap<MediaItem, PhDto>()
                .ForMember(d => d.MpPhonograms, o => o.Ignore())
                .ForMember(d => d.FileName, o => o.Ignore())
                .ForMember(d => d.Freq, o => o.Ignore())
                .ForMember(d => d.SmplSize, o => o.Ignore())
                .ForMember(d => d.PhStart, o => o.Ignore())
                .ForMember(d => d.PhStop, o => o.Ignore())
                .ForMember(d => d.StartThis, o => o.Ignore())
                .ForMember(d => d.StartNext, o => o.Ignore())
                .ForMember(d => d.PhToCategories, o => o.Ignore())
                .ForMember(d => d.Cmd2, o => o.Ignore())
                .ForMember(d => d.Stamp, o => o.Ignore())
                .ForMember(d => d.Archive, o => o.Ignore())
                .ForMember(d => d.Deleted, o => o.Ignore());
        }
    }
}

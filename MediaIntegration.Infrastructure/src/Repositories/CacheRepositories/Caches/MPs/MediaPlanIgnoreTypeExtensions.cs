/*
 * Collapses a MediaPlanIgnoreType to a bool: true only for IgnoreByMediaPlanner, otherwise false.
 */
namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public static class MediaPlanIgnoreTypeExtensions
    {
        public static bool ToBool(this MediaPlanIgnoreType type) =>
            type == MediaPlanIgnoreType.IgnoreByMediaPlanner;
    }
}

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    /// <summary>
    ///     Варианты использования медиаплана медиапланировщиком
    /// </summary>
    public enum MediaPlanIgnoreType
    {
        /// <summary>
        /// Matches the ignoreByMediaPlaner value that the used-time query filters on, where 0 is
        /// included.
        /// </summary>
        UseByMediaPlanner = 0,
        IgnoreByMediaPlanner = 1
    }
}

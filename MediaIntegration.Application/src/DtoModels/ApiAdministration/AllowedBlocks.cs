namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// Blocked to All are ordered from most to least restrictive; OnlyExplicitly opens only the
    /// user's own play blocks. An unset value defaults to Blocked.
    /// </summary>
    public enum AllowedBlocks
    {
        Blocked = 0,
        OnlyLinked = 1,
        AllMedia = 2,
        All = 3,
        OnlyExplicitly = 4
    }
}

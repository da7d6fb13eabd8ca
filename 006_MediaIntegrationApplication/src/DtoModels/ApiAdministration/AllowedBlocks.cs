namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// Ordered from most to least restrictive, and an unset value defaults to Blocked.
    /// </summary>
    public enum AllowedBlocks
    {
        Blocked = 0,
        OnlyLinked = 1,
        AllMedia = 2,
        All = 3
    }
}

namespace MediaIntegration.Domain.ApiModels.Enums
{
    /// <summary>
    /// Stored as an int in mp_mediaplans.force_simplified_state_check_mode.
    /// </summary>
    public enum EstimatesStateCheckMode : int
    {
        NoEstimates = 0,
    }
}

namespace MediaIntegration.Domain.ApiModels.Enums
{
    /// <summary>
    /// How a media plan is paid for; stored as a short in mp_mediaplans.payment_way.
    /// </summary>
    public enum PaymentWay : short
    {
        PerSec = 0,
    }
}

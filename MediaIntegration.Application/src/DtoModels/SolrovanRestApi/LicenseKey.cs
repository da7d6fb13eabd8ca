namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    /// <summary>
    /// The reply of api/Info/LicenseKey: the licence key and the system key it is bound to.
    /// </summary>
    public class LicenseKey
    {
        public string Key { get; set; }

        public string SysKey { get; set; }
    }
}

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    /// <summary>
    /// The signed-in user as the sign-in reply describes it; nothing of it is read.
    /// </summary>
    public class UserInfo
    {
    }
}

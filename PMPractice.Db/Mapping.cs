namespace PMPractice.Db.Web.Mapping
{
    /// <summary>
    /// The AutoMapper profile of the Exchange mail objects, registered at the site's start. The
    /// site sends its mail over SMTP and maps no Exchange objects, so the profile declares no maps.
    /// </summary>
    public class MsExchangeProfile : AutoMapper.Profile
    {
    }
}

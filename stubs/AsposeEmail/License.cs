// Stand-in for the paid Aspose.Email library, which is not served here: only its License class,
// which the site sets at start. No file is accepted as a licence, so the library stays
// unlicensed; the site uses none of its licensed features.
namespace Aspose.Email
{
    public class License
    {
        public bool IsLicensed { get; private set; }

        public void SetLicense(string licenseFile)
        {
            IsLicensed = false;
        }
    }
}

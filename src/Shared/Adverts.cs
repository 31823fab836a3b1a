using Xamarin.Forms;

namespace RunToRace.Adverts
{
    /// <summary>
    /// Full-screen adverts; the platform's implementation comes from DependencyService.
    /// </summary>
    public interface IAdverts
    {
        void ShowInter();
    }

    /// <summary>
    /// A banner advert; PersonalizedAds true asks for personalised ads, false or unset for none.
    /// </summary>
    public class AdmobControl : View
    {
        public string AdUnitId { get; set; }
        public bool? PersonalizedAds { get; set; }
    }
}

// Stands where aapt's generated Resource class would: the ids of Resources/values/strings.xml.
namespace RunToRace.Droid
{
    public partial class Resource
    {
        public partial class String
        {
            public const int default_web_client_id = 0x7f0f0044;
        }
    }
}

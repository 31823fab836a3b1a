namespace RunToRace
{
    /// <summary>
    /// Authorises Strava requests with an access token the user already holds.
    /// </summary>
    public class TestAuthenticator : StravaSharp.IAuthenticator
    {
        public TestAuthenticator(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }
}

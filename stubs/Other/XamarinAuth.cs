// Stand-in for Xamarin.Auth's Account: a user name with string properties (e.g. "access_token").
using System.Collections.Generic;

namespace Xamarin.Auth
{
    public class Account
    {
        public Account()
        {
        }

        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            if (properties != null)
                Properties = new Dictionary<string, string>(properties);
        }

        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }
}

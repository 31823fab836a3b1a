// Stand-in for Firebase Dynamic Links (Firebase.DynamicLinks): builds the long link from its
// parts and makes a short link locally (domain prefix + a code hashed from the long link).
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Firebase.DynamicLinks
{
    public interface IShortDynamicLink
    {
        /// <summary>
        /// Only the short link is given here; the real interface also gives a preview link and a
        /// list of warnings.
        /// </summary>
        Android.Net.Uri ShortLink { get; }
    }

    public class FirebaseDynamicLinks : Java.Lang.Object
    {
        FirebaseDynamicLinks() { }

        public static FirebaseDynamicLinks Instance { get; } = new FirebaseDynamicLinks();

        public DynamicLink.Builder CreateDynamicLink()
        {
            return new DynamicLink.Builder();
        }
    }

    public class DynamicLink : Java.Lang.Object
    {
        DynamicLink() { }

        public class Builder : Java.Lang.Object
        {
            Android.Net.Uri link;
            string prefix;
            SocialMetaTagParameters social;
            IosParameters ios;
            AndroidParameters android;

            internal Builder() { }

            public Builder SetLink(Android.Net.Uri value) { link = value; return this; }
            public Builder SetDomainUriPrefix(string value) { prefix = value; return this; }
            public Builder SetSocialMetaTagParameters(SocialMetaTagParameters value) { social = value; return this; }
            public Builder SetIosParameters(IosParameters value) { ios = value; return this; }
            public Builder SetAndroidParameters(AndroidParameters value) { android = value; return this; }

            /// <summary>suffix 2 (SHORT) gives a 4-character code, any other (UNGUESSABLE) 17.</summary>
            public Android.Gms.Tasks.Task BuildShortDynamicLink(int suffix)
            {
                var task = new Android.Gms.Tasks.Task();
                if (string.IsNullOrEmpty(prefix))
                {
                    task.Finish(null, new Java.Lang.Exception("No domain URI prefix set: call SetDomainUriPrefix."));
                    return task;
                }
                // The code is hashed locally from the long link, so the same parts always give the
                // same short link and no network call is made. The real Firebase service creates
                // the short link by a request to its server.
                string code = Code(LongLink(), suffix == 2 ? 4 : 17);
                string shortLink = prefix.TrimEnd('/') + "/" + code;
                task.Finish(new ShortDynamicLink(Android.Net.Uri.Parse(shortLink)), null);
                return task;
            }

            string LongLink()
            {
                var text = new StringBuilder(prefix ?? "");
                char separator = '?';
                void Add(string key, string value)
                {
                    if (value == null)
                        return;
                    text.Append(separator).Append(key).Append('=').Append(System.Uri.EscapeDataString(value));
                    separator = '&';
                }
                Add("link", link?.ToString());
                Add("apn", android?.PackageName);
                Add("ibi", ios?.BundleId);
                Add("isi", ios?.AppStoreId);
                Add("st", social?.Title);
                Add("sd", social?.Description);
                Add("si", social?.ImageUrl?.ToString());
                return text.ToString();
            }

            static string Code(string longLink, int length)
            {
                const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(longLink));
                var number = new BigInteger(hash, isUnsigned: true);
                var code = new StringBuilder();
                for (int i = 0; i < length; i++)
                {
                    code.Append(digits[(int)(number % 62)]);
                    number /= 62;
                }
                return code.ToString();
            }
        }

        public class SocialMetaTagParameters : Java.Lang.Object
        {
            internal string Title;
            internal string Description;
            internal Android.Net.Uri ImageUrl;

            public class Builder : Java.Lang.Object
            {
                readonly SocialMetaTagParameters value = new SocialMetaTagParameters();
                public Builder SetTitle(string title) { value.Title = title; return this; }
                public Builder SetImageUrl(Android.Net.Uri imageUrl) { value.ImageUrl = imageUrl; return this; }
                public Builder SetDescription(string description) { value.Description = description; return this; }
                public SocialMetaTagParameters Build() => value;
            }
        }

        public class IosParameters : Java.Lang.Object
        {
            internal string BundleId;
            internal string AppStoreId;

            public class Builder : Java.Lang.Object
            {
                readonly IosParameters value = new IosParameters();
                public Builder(string bundleId) { value.BundleId = bundleId; }
                public Builder SetAppStoreId(string appStoreId) { value.AppStoreId = appStoreId; return this; }
                public IosParameters Build() => value;
            }
        }

        public class AndroidParameters : Java.Lang.Object
        {
            internal string PackageName;

            public class Builder : Java.Lang.Object
            {
                readonly AndroidParameters value = new AndroidParameters();
                public Builder(string packageName) { value.PackageName = packageName; }
                public AndroidParameters Build() => value;
            }
        }

        sealed class ShortDynamicLink : Java.Lang.Object, IShortDynamicLink
        {
            public ShortDynamicLink(Android.Net.Uri shortLink)
            {
                ShortLink = shortLink;
            }

            public Android.Net.Uri ShortLink { get; }
        }
    }
}

using System;

namespace Nucleus.Coop.Services.Startup
{
    /// <summary>The content hub's site: its address (the NUCLEUS_HUB_URL setting points it elsewhere), API and documentation.</summary>
    public static class HubSite
    {
        public static string Url { get; } = Normalize(Environment.GetEnvironmentVariable("NUCLEUS_HUB_URL")) ?? "https://hub.nucleus.example/";

        /// <summary>An absolute http(s) URL ending in '/', or null.</summary>
        public static string Normalize(string url)
        {
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            string text = uri.GetLeftPart(UriPartial.Path);
            return text.EndsWith("/") ? text : text + "/";
        }

        /// <summary>The API root of a site, ending in '/'.</summary>
        public static string ApiUrl(string siteUrl) => Normalize(siteUrl) + "api/v1/";

        public static string DocUrl(string relative) => Url + "docs/" + relative.TrimStart('/');
    }
}

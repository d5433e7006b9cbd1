using System;
using System.Net;

namespace XL5Dash
{
    /// <summary>
    /// All requests from one instance share a CookieContainer, so cookies set by a response are
    /// sent on later requests.
    /// </summary>
    public class CookieWebClient : WebClient
    {
        public CookieContainer CookieContainer { get; private set; }

        public CookieWebClient()
        {
            CookieContainer = new CookieContainer();
        }

        public CookieWebClient(CookieContainer cookieContainer)
        {
            CookieContainer = cookieContainer;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;

            // Non-HTTP requests get a fresh base request without cookies.
            if(request == null)
            {
                return base.GetWebRequest(address);
            }

            request.CookieContainer = CookieContainer;

            return request;
        }
    }
}

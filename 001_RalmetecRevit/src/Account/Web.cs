using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Ralmetec.Revit.Account
{
    /// HTTP helpers for the accounts service.
    internal static class Web
    {
        /// A client that goes through the system proxy with the signed in
        /// Windows user's credentials.
        public static HttpClient Client(TimeSpan timeout) =>
            new HttpClient(new HttpClientHandler { DefaultProxyCredentials = CredentialCache.DefaultCredentials })
            {
                // This timeout covers each whole request, including reading the body when it is
                // buffered.
                Timeout = timeout,
            };
    }
}

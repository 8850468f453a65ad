using System;

namespace Ralmetec.Revit.Account
{
    /// Fixed settings of the accounts service: where it lives, the sign in
    /// app, the browser sign in's return address and the product's links.
    internal static class Config
    {
        /// The AWS region the service is deployed in.
        public const string Region = "us-east-2";

        /// The production API address.
        private const string ProdApi =
            "https://YOUR_API_ID.execute-api.us-east-2.amazonaws.com/prod";

        /// The public key the production licence service signs its answers
        /// with. Not a secret.
        private const string ProdLicenceKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEECT8w7Mljg8MTcvgEyMSfAFZgzZKAyNCnPpECT8IQ6l9HeFpQDW/XRwUMRM/mRAXGRHiwdApZXgSu8LMs7FXUQ==";

        /// <summary>
        /// Env always returns null, so these fields always take their literal values.
        /// </summary>
        public static readonly string ClientId =
            Env("RALMETEC_COGNITO_CLIENT") ?? "YOUR_COGNITO_CLIENT_ID";

        public static readonly string Domain =
            Env("RALMETEC_COGNITO_DOMAIN") ?? "dalribexapp.auth.us-east-2.amazoncognito.com";

        public static readonly string Api =
            Env("RALMETEC_API_BASE") ?? "https://YOUR_API_ID.execute-api.us-east-2.amazonaws.com/prod";

        /// The public half of Api's licence key, as a DER blob. Only given
        /// for the production address; null on any other.
        public static byte[]? LicenceKey =>
            Api.TrimEnd('/') == ProdApi ? Key(ProdLicenceKey) : null;

        /// Ports tried in order for the browser sign in's return address.
        public static readonly int[] RedirectPorts = new[] { 51947, 51948, 51949 };

        /// When the current deal ends.
        public static readonly DateTime DealEnds = new DateTime(2026, 12, 31);

        /// <summary>
        /// An empty key string gives null, the same as having no key at all.
        /// </summary>
        private static byte[]? Key(string base64) =>
            string.IsNullOrEmpty(base64) ? null : Convert.FromBase64String(base64);

        /// Overrides from the environment are not read; this always
        /// answers null.
        private static string? Env(string name) => null;

        /// <summary>
        /// Must stay identical to the path in the redirect URI registered for the sign in app, and
        /// Serve matches it exactly.
        /// </summary>
        public const string RedirectPath = "/revit-signin";

        /// <summary>
        /// The address the sign in page sends the browser back to, on the
        /// port this sign in is listening on. Only ever the computer itself.
        /// </summary>
        public static string Redirect(int port) =>
            $"http://localhost:{port}{RedirectPath}";

        /// Which build is running.
        public const int Release = 1;
        /// <summary>
        /// Version is const, so assemblies that use it copy its value when they are built.
        /// </summary>
        public const string Version = "1.0";

        /// The website.
        public const string Site = "https://www.dalribex.com";

        /// Where this product is bought, its plans shown and its licences
        /// managed, and where accounts are made or recovered.
        public const string BuyUrl = "https://www.dalribex.com/plugins?buy=1&utm_source=revit&utm_medium=plugin&utm_campaign=licence";
        /// <summary>
        /// The utm query values only label where the visit came from; the pages are reachable
        /// without them.
        /// </summary>
        public const string PlansUrl = "https://www.dalribex.com/pricing?utm_source=revit&utm_medium=plugin&utm_campaign=licence";
        public const string ManageUrl = "https://www.dalribex.com/dashboard/billing";
        public const string SignUpUrl = "https://www.dalribex.com/signup?utm_source=revit&utm_medium=plugin&utm_campaign=account";
        public const string ForgotUrl = "https://www.dalribex.com/login";
    }
}

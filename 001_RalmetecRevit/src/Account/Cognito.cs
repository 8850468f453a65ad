using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmetec.Revit.Account
{
    /// Talks to the user pool and its sign in app and reads the replies.
    internal static class Cognito
    {
        /// <summary>
        /// One shared client for the process; its 20 second timeout shows up as a
        /// TaskCanceledException while the caller's token is still not cancelled.
        /// </summary>
        private static readonly HttpClient http = Web.Client(TimeSpan.FromSeconds(20));

        /// Signs in with the website account's email address and password.
        public static async Task<Tokens> Password(string username, string password, CancellationToken cancel)
        {
            JsonElement body = await Call("InitiateAuth", new
            {
                AuthFlow = "USER_PASSWORD_AUTH",
                ClientId = Config.ClientId,
                AuthParameters = new Dictionary<string, string>
                {
                    ["USERNAME"] = username,
                    ["PASSWORD"] = password,
                },
            }, cancel);

            // A sign in that asks for a further step can't be finished here.
            if (body.TryGetProperty("ChallengeName", out JsonElement challenge))
            {
                // A challenge reply carries no AuthenticationResult, so it must be caught before
                // Read, which would otherwise report the reply as unreadable.
                throw challenge.ValueKind == JsonValueKind.String &&
                    challenge.GetString() == "NEW_PASSWORD_REQUIRED"
                    ? new AccountException("NewPassword",
                        "This account needs a new password. Set it on dalribex.com, then sign in here.")
                    : new AccountException("Challenge",
                        "This account needs a sign in step the plugin can't show yet. Sign in on dalribex.com first, or use Google or Apple.");
            }

            return Read(body, null);
        }

        /// Gets fresh tokens with a refresh token. The reply may leave the
        /// refresh token out, so the token just used is kept then.
        public static async Task<Tokens> Refresh(string refreshToken, CancellationToken cancel)
        {
            JsonElement body = await Call("InitiateAuth", new
            {
                AuthFlow = "REFRESH_TOKEN_AUTH",
                ClientId = Config.ClientId,
                AuthParameters = new Dictionary<string, string> { ["REFRESH_TOKEN"] = refreshToken },
            }, cancel);

            // Refresh replies normally leave RefreshToken out, so the one passed in is carried
            // forward.
            return Read(body, refreshToken);
        }

        /// Redeems the code from the browser sign in, together with the
        /// verifier for its challenge, at the sign in app's token endpoint.
        public static async Task<Tokens> Exchange(
            string code, string verifier, string redirect, CancellationToken cancel)
        {
            // This form goes to the token endpoint without a client secret, so the verifier is
            // what proves this process made the request.
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = Config.ClientId,
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier,
            });

            HttpResponseMessage response;
            try
            {
                response = await http.PostAsync(
                    "https://" + Config.Domain + "/oauth2/token", form, cancel);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancel.IsCancellationRequested))
            {
                // The timeout is treated as a network failure, and cancellation by the caller
                // passes through.
                throw Offline();
            }

            using (response)
            {
                string text = await Body(response, cancel);
                if (!response.IsSuccessStatusCode)
                {
                    // Only the status and the start of the reply are logged.
                    Log.Info($"account: code exchange refused ({(int)response.StatusCode}) {Log.Private(text, 200)}");
                    throw new AccountException("Exchange", "DalriBex couldn't finish signing you in. Try again.");
                }
                using JsonDocument document = Json(text, (int)response.StatusCode);
                JsonElement result = document.RootElement;
                return new Tokens
                {
                    Id = Need(result, "id_token"),
                    Access = Need(result, "access_token"),
                    Refresh = Need(result, "refresh_token"),
                    Expires = DateTime.UtcNow.AddSeconds(Seconds(result, "expires_in")),
                };
            }
        }

        private static Tokens Read(JsonElement result, string? keptRefresh)
        {
            if (!result.TryGetProperty("AuthenticationResult", out JsonElement auth) ||
                auth.ValueKind != JsonValueKind.Object)
            {
                throw Missing("AuthenticationResult");
            }

            return new Tokens
            {
                Id = Need(auth, "IdToken"),
                Access = Need(auth, "AccessToken"),
                Refresh = Text(auth, "RefreshToken") ?? keptRefresh ?? throw Missing("RefreshToken"),
                Expires = DateTime.UtcNow.AddSeconds(Seconds(auth, "ExpiresIn")),
            };
        }

        private static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

        /// A reply that is missing what the next step needs is a change in
        /// the service, not a network failure, so it gets no help text.
        private static string Need(JsonElement element, string name) =>
            Text(element, name) is { Length: > 0 } value ? value : throw Missing(name);

        /// <summary>
        /// A missing, non-integer or non-positive lifetime falls back to 3600 seconds, so Expires
        /// is always in the future.
        /// </summary>
        private static int Seconds(JsonElement element, string name) =>
            element.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int seconds) && seconds > 0
            ? seconds
            : 3600;

        private static AccountException Missing(string name)
        {
            Log.Info("account: reply without " + name);
            return Unreadable();
        }

        /// The reply's body, or an error of our own.
        public static async Task<string> Body(HttpResponseMessage response, CancellationToken cancel)
        {
            try
            {
                return await NetFramework.ReadAsStringAsync(response.Content, cancel);
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested)
            {
                Log.Info($"account: reply ({(int)response.StatusCode}) unreadable: {Log.Private(ex)}");
                // Half a body and a stream that goes quiet both say the
                // network dropped the connection.
                throw ex is HttpRequestException or System.IO.IOException or OperationCanceledException
                    ? Offline()
                    : Unreadable();
            }
        }

        /// The reply as a JSON object; anything else, such as a web sign in
        /// page in the way, is unreadable.
        public static JsonDocument Json(string text, int status) =>
            TryJson(text) ?? throw NotJson(text, status);

        private static JsonDocument? TryJson(string text)
        {
            JsonDocument document;
            // Null text parses as an empty string, which fails and gives null like any other
            // non-JSON.
            try { document = JsonDocument.Parse(text ?? ""); }
            catch (JsonException) { return null; }
            // Only an object counts; an array or bare value is disposed here, since the caller
            // never owns it.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                return null;
            }
            return document;
        }

        private static AccountException NotJson(string text, int status)
        {
            Log.Info($"account: reply ({status}) is not DalriBex's: " + Log.Private(text, 120));
            return Unreadable();
        }

        public static AccountException Unreadable() =>
            new AccountException("Unreadable",
                "DalriBex's reply didn't come through. If this network asks you to sign in on a web page first, do that, then try again.");

        /// Posts one action to the user pool's API and gives back its reply.
        private static async Task<JsonElement> Call(string action, object body, CancellationToken cancel)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "https://cognito-idp.us-east-2.amazonaws.com/")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/x-amz-json-1.1"),
            };
            // The service expects the content type without a character set.
            request.Content.Headers.ContentType!.CharSet = null;
            request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService." + action);

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, cancel);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancel.IsCancellationRequested))
            {
                throw Offline();
            }

            using (response)
            {
                string text = await Body(response, cancel);
                // An empty error body is treated as "{}", so the type falls back to Http plus the
                // status code.
                if (string.IsNullOrEmpty(text)) text = "{}";

                if (response.IsSuccessStatusCode)
                {
                    using JsonDocument ok = Json(text, (int)response.StatusCode);
                    // Clone because the document is disposed when this block ends.
                    return ok.RootElement.Clone();
                }

                // Errors are a JSON object with a "__type" of the form
                // "com.amazonaws.cognito.identity.model#UserNotFoundException",
                // or the shorter "#UserNotFoundException", and a message.
                using JsonDocument? error = TryJson(text);
                if (error == null) Log.Info($"account: cognito answered {(int)response.StatusCode}: " + Log.Private(text, 120));
                string type = (error == null ? null : Text(error.RootElement, "__type")) ?? $"Http{(int)response.StatusCode}";
                string message = (error == null ? null : Text(error.RootElement, "message") ?? Text(error.RootElement, "Message")) ?? "";
                // Everything up to and including the last '#' is dropped, so both forms of __type
                // give the bare name; a type with no '#' is kept whole.
                throw Refused(type.Substring(type.LastIndexOf('#') + 1), message);
            }
        }

        /// Turns the service's error type into what the screen says.
        /// Anything not listed gets a line of its own rather than being
        /// passed off as a wrong password, and its own message stays off
        /// the screen.
        private static AccountException Refused(string type, string message)
        {
            Log.Info("account: cognito refused " + type + ": " + Log.Private(message, 200));
            return type switch
            {
                // By default Cognito answers an unknown user and a wrong
                // password alike, so neither is told apart here.
                "NotAuthorizedException" when message.AsSpan().Contains("attempts".AsSpan(), StringComparison.OrdinalIgnoreCase) =>
                    new AccountException("TooMany", "Too many attempts. Wait a minute and try again."),
                "NotAuthorizedException" when message.AsSpan().Contains("Refresh Token".AsSpan(), StringComparison.OrdinalIgnoreCase) =>
                    new AccountException("SessionExpired", "Your sign in has expired. Sign in again."),
                "NotAuthorizedException" or "UserNotFoundException" =>
                    new AccountException("WrongPassword", "That email and password don't match an DalriBex account. If you joined with Google or Apple, use those buttons below."),
                "UserNotConfirmedException" =>
                    new AccountException("NotConfirmed", "Confirm your email first with the link DalriBex sent you, then sign in."),
                "PasswordResetRequiredException" =>
                    new AccountException("ResetPassword", "Reset your password on dalribex.com, then sign in here."),
                "TooManyRequestsException" or "LimitExceededException" =>
                    new AccountException("TooMany", "Too many attempts. Wait a minute and try again."),
                _ => new AccountException(type, "DalriBex couldn't sign you in. Try again."),
            };
        }

        /// A network failure, said plainly rather than with the client's
        /// own message.
        public static AccountException Offline() =>
            new AccountException("Offline", "Can't reach DalriBex. Check your internet connection and try again.");

        /// Reads a token's payload. This only picks out what the screen
        /// needs; nothing in it is authorisation, and the signature is not
        /// checked.
        public static Dictionary<string, JsonElement> Claims(string jwt)
        {
            var result = new Dictionary<string, JsonElement>();
            string[] parts = (jwt ?? "").Split('.');
            if (parts.Length < 2) return result;
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Restores padding: a length of 6 gets 2 '=' and a length of 8 gets none.
                payload += new string('=', (4 - payload.Length % 4) % 4);
                using JsonDocument document = JsonDocument.Parse(Convert.FromBase64String(payload));
                foreach (JsonProperty claim in document.RootElement.EnumerateObject())
                {
                    result[claim.Name] = claim.Value.Clone();
                }
            }
            catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
            {
                // A badly shaped token gives no claims at all.
                Log.Info("account: token claims unreadable: " + ex.GetType().Name);
                // Clear so a failure partway through never returns only some of the claims.
                result.Clear();
            }
            return result;
        }
    }
}

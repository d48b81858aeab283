/*
 * Signs a user in interactively through Azure AD B2C with MSAL and the Windows embedded browser,
 * then posts the resulting ID token to the service's app-authentication endpoint to get a bearer
 * token. AuthenticateB2C keeps both tokens in fields and, on success, replaces AuthInfo with an
 * AuthenticationInfo built from the response's data object. If no ID token comes back or the
 * exchange response lacks a token, it logs an error and returns without touching AuthInfo.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;

namespace CalraNo.evvera
{
    public class AHWebServicesWindows : AHWebServicesBase
    {
        public AHWebServicesWindows() : base() { }

        public async override Task AuthenticateB2C(CancellationToken ct)
        {
            var authority = "https://tenantb2c.b2clogin.example/tfp/tenantb2c.onmicrosoft.example/B2C_1_ah_login";
            // The scope list is empty, so MSAL requests only the OpenID scopes it adds by itself,
            // which is what yields the ID token checked below.
            var scopes = new string[] { };

            Log($"Info: Creating PublicClientApplicationBuilder");
            var clientApp = PublicClientApplicationBuilder.Create(ClientId)
                .WithB2CAuthority(authority)
                .WithRedirectUri(RedirectURI)
                .WithWindowsEmbeddedBrowserSupport()
                .Build();

            Log($"Info: Acquiring Token");
            // Opens the sign-in window and waits for the user; ct is passed through so the caller
            // can abandon the wait.
            var authResult = await clientApp.AcquireTokenInteractive(scopes).ExecuteAsync(ct);
            if (authResult.IdToken != null)
            {
                _IdToken = authResult.IdToken;
                Log("CheckOK: Acquired ID Token");
            }
            else
            {
                Log("Error: Failed to acquire ID Token");
                return;
            }

            // Exchange ID Token for Bearer Token
            using HttpClient httpClient = new HttpClient();
            // The request body is the JSON object {"id_token": "<token>"} sent as UTF-8.
            var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { id_token = _IdToken }),
                Encoding.UTF8,
                "application/json"
            );
            var authenticationUrl = ApiBaseUrl + "/api/v1/app-authentication";
            var authenticationResponse = await httpClient.PostAsync(authenticationUrl, content, ct);
            if (authenticationResponse.IsSuccessStatusCode)
            {
                var responseContent = await authenticationResponse.Content.ReadAsStringAsync(ct);
                using var jsonData = JsonDocument.Parse(responseContent);
                // Success needs data.token to be present and not JSON null; a 2xx reply without it
                // is logged with its full body as an error.
                if (jsonData.RootElement.TryGetProperty("data", out var data) && data.TryGetProperty("token", out var token) && token.GetString() != null)
                {
                    _BearerToken = token.GetString()!;
                    var authenticationInfo = new AuthenticationInfo()
                    {
                        AuthenticationType = AuthenticationMethod.B2C
                    };
                    // The user object is optional; a missing displayName leaves the default value,
                    // and null entries in roles or permissions are stored as empty strings.
                    if (data.TryGetProperty("user", out var user))
                    {
                        if (user.TryGetProperty("displayName", out var displayName))
                        {
                            authenticationInfo.DisplayName = displayName.GetString() ?? "";
                        }
                        if (user.TryGetProperty("roles", out var roles) && roles.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var role in roles.EnumerateArray())
                            {
                                authenticationInfo.Roles.Add(role.GetString()??"");
                            }
                        }
                        if (user.TryGetProperty("permissions", out var permissions) && permissions.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var permission in permissions.EnumerateArray())
                            {
                                authenticationInfo.Permissions.Add(permission.GetString() ?? "");
                            }
                        }
                    }
                    // expires_in must be a number that fits in Int32; for example 3600 sets
                    // ValidUntil to one hour after the current UTC time, otherwise ValidUntil
                    // stays at its default.
                    if (data.TryGetProperty("expires_in", out var expiresIn) && expiresIn.TryGetInt32(out var expirySeconds))
                    {
                        authenticationInfo.ValidUntil = DateTime.UtcNow.AddSeconds(expirySeconds);
                    }
                    authenticationInfo.BearerToken = _BearerToken;
                    // AuthInfo is swapped in only after every field is filled, so readers never
                    // see a half-built object.
                    AuthInfo = authenticationInfo;
                    Log("CheckOk: Successfully acquired Token and filled AuthenticationInfo");
                }
                else
                {
                    Log("Error: Authentication response does not contain Token: " + responseContent);
                    return;
                }
             }
            else
            {
                // The error body is read so the log shows the server's reason beside the status
                // code.
                var responseContent = await authenticationResponse.Content.ReadAsStringAsync(ct);
                Log($"Error: Failed to authenticate with ID Token: {authenticationResponse.StatusCode} - {responseContent}");
                return;
            }
        }
    }
}

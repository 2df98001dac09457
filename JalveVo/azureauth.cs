/*
 * Gets an Azure AD access token through ADAL and sets it as the Bearer authorization header on the
 * client passed in. The authority comes from AADInstance with Tenant, and the resource and client
 * IDs from settings. That same client is returned, or null when no token came back.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace JalveVo
{
    /// <summary>
    /// Single sign-on through Azure AD: an ADAL token for the server's resource becomes the
    /// client's Bearer header.
    /// </summary>
    class azureauth
    {
        private static readonly Uri redirectUri = new Uri("urn:ietf:wg:oauth:2.0:oob");

        public static async Task<HttpClient> azurize(HttpClient client)
        {
            var context = new AuthenticationContext(string.Format(TFSettings.AADInstance, TFSettings.Tenant));
            // PromptBehavior.Auto shows a sign-in window only when no usable cached token exists.
            AuthenticationResult result = await context.AcquireTokenAsync(TFSettings.ResourceId, TFSettings.ClientId, redirectUri, new PlatformParameters(PromptBehavior.Auto));
            if (result == null || string.IsNullOrEmpty(result.AccessToken))
            {
                return null;
            }
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
            return client;
        }
    }
}

/*
 * Starts the server's SAML login for the configured identity provider. It then follows at most ten
 * redirects or auto-posting SAMLResponse forms and asks the server's check endpoint whether the
 * session is signed in. The same client is returned on an OK answer, otherwise null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace JalveVo
{
    /// <summary>
    /// Single sign-on through the server's SAML login: the client's handler keeps the session
    /// cookie, so the given client is signed in in place.
    /// </summary>
    class samlauth
    {
        private const int maxHops = 10;

        public static async Task<HttpClient> samlize(HttpClient client)
        {
            Uri host = new Uri(TFSettings.serverUrl);
            // The provider name is escaped so that characters such as & or spaces cannot break the
            // query.
            Uri next = new Uri(host, "/saml/login/?idp=" + Uri.EscapeDataString(TFSettings.samlIdp));
            HttpResponseMessage response = await client.GetAsync(next);

            // The handler does not follow redirects, so each redirect and each identity provider's
            // auto-submit form is followed here.
            for (int hop = 0; hop < maxHops; hop++)
            {
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400 && response.Headers.Location != null)
                {
                    // Location may be relative, so it is resolved against the URL just requested.
                    next = new Uri(next, response.Headers.Location);
                    response = await client.GetAsync(next);
                    continue;
                }

                string html = await response.Content.ReadAsStringAsync();
                Match form = Regex.Match(html, "<form[^>]*action=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                // An error status, a page without a form action or a page without a SAMLResponse
                // ends the loop, as does running out of hops. None of these counts as failure
                // here, because only the final check decides.
                if (!response.IsSuccessStatusCode || !form.Success || !html.Contains("SAMLResponse"))
                {
                    break;
                }

                var fields = new List<KeyValuePair<string, string>>();
                foreach (Match input in Regex.Matches(html, "<input[^>]*>", RegexOptions.IgnoreCase))
                {
                    Match name = Regex.Match(input.Value, "name=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                    Match value = Regex.Match(input.Value, "value=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                    if (name.Success)
                    {
                        // An input without a value attribute is posted with an empty value, since
                        // a failed match's group text is empty.
                        fields.Add(new KeyValuePair<string, string>(HttpUtility.HtmlDecode(name.Groups[1].Value), HttpUtility.HtmlDecode(value.Groups[1].Value)));
                    }
                }
                next = new Uri(next, HttpUtility.HtmlDecode(form.Groups[1].Value));
                response = await client.PostAsync(next, new FormUrlEncodedContent(fields));
            }

            HttpResponseMessage check = await client.GetAsync(new Uri(host, "/outlook/checkauth/"));
            Globals.ThisAddIn.logger.writelog("SAML sign-in: " + check.StatusCode, logger.loglevel.debug);
            return check.StatusCode == HttpStatusCode.OK ? client : null;
        }
    }
}

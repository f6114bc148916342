/*
 * Wraps three SOAP services (problem logging, activation and deactivation) so that each call
 * returns a string and never throws. Each public method clears the error flag, creates a new
 * client and rewrites its URL through initCall. It then calls the service in a loop, and on each
 * failure retryCall decides whether to prompt for proxy credentials and try again. The loop ends
 * only with the server's reply or a fixed failure message, and the failure message also sets
 * errorContactingServer. The flag is instance state shared by all three calls, so it describes
 * only the latest one and should be read right after it.
 */
using System;
using System.Net;
using System.Web.Services.Protocols;
using Voltaic.UI;
using Voltaic.UI.ActivationService;
using Voltaic.UI.DeactivationService;
using Voltaic.UI.SupportService;

namespace Voltaic.Util
{
    class WebServiceUtil
    {
        /// <summary>
        /// True means the string last returned was the local failure message, not a server reply.
        /// </summary>
        private Boolean errorContactingServer = false;

        public bool getErrorContactingServer()
        {
            return errorContactingServer;
        }

        /// <summary>
        /// Returns true only once the user has entered credentials and they are on the client's
        /// proxy, which tells the caller's loop to send the request again.
        /// </summary>
        private Boolean retryCall(Exception ex, SoapHttpClientProtocol service)
        {
            // When there is no HTTP response the null-conditional chain adds nothing. A
            // WebException carrying a 407 response appends "ProxyAuthenticationRequired", which
            // lowercases to contain "authentica".
            string message = ex.Message + " " + ((ex as WebException)?.Response as HttpWebResponse)?.StatusCode;
            if (message != null)
            {
                message = message.ToLower();
                // Matched on message text and the HTTP status, if any (Mono's SOAP client leaves
                // the status out of its message), so any message containing "407" or "authentica"
                // triggers the credential prompt, whatever the exception type.
                if (message.Contains("407") || message.Contains("authentica"))
                {
                    NetworkCredential creds = getNetworkCredential();
                    if (creds == null)
                    {
                        // A cancelled prompt ends the retry loop with the failure message.
                        return false;
                    }
                    // requery the webservice
                    service.Proxy = WebRequest.DefaultWebProxy;
                    service.Proxy.Credentials = creds;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when getUserDetails reports false, so that no credential object is built.
        /// </summary>
        private NetworkCredential getNetworkCredential()
        {
            CredentialForm form = new CredentialForm();
            if (form.getUserDetails())
            {
                return new NetworkCredential(form.getUser(), form.getPassword(), form.getDomain());
            }
            return null;
        }

        /// <summary>
        /// Runs before any request, and callers treat an exception here the same as an unreachable
        /// server.
        /// </summary>
        private void initCall(SoapHttpClientProtocol service)
        {
            service.Url = VoltaicConstants.fixServiceUrl(service.Url);
        }

        public String logProblem(int productId, String version, int customerId, String subject, String text)
        {
            // Reset first so that a failure from an earlier call does not carry into this result.
            errorContactingServer = false;
            SupportBeanService support = new SupportBeanService();
            try
            {
                initCall(support);
            }
            catch (Exception)
            {
                errorContactingServer = true;
                return "Problem contacting server, please try again later or email help@support.example.";
            }
            // Every pass after a credential prompt resends the same arguments, and the loop keeps
            // going for as long as failures match and the user keeps entering credentials.
            while (true)
            {
                try
                {
                    return support.logProblem(productId, version, customerId, subject, text);
                }
                catch (Exception ex)
                {
                    if (!retryCall(ex, support))
                    {
                        errorContactingServer = true;
                        return "Problem contacting server, please try again later or email help@support.example.";
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same sequence as logProblem, passing the key and parameters through
        /// unchanged.
        /// </summary>
        public String activate(int productId, String key, String[] parameters)
        {
            errorContactingServer = false;
            ActivationBeanService activation = new ActivationBeanService();
            try
            {
                initCall(activation);
            }
            catch (Exception)
            {
                errorContactingServer = true;
                return "Problem contacting server, please try again later or email help@support.example.";
            }
            while (true)
            {
                try
                {
                    return activation.activate(productId, key, parameters);
                }
                catch (Exception ex)
                {
                    if (!retryCall(ex, activation))
                    {
                        errorContactingServer = true;
                        return "Problem contacting server, please try again later or email help@support.example.";
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors activate against the deactivation service, with the same error flag and retry
        /// behaviour.
        /// </summary>
        public String deactivate(int productId, String key, String[] parameters)
        {
            errorContactingServer = false;
            DeactivationBeanService deactivation = new DeactivationBeanService();
            try
            {
                initCall(deactivation);
            }
            catch (Exception)
            {
                errorContactingServer = true;
                return "Problem contacting server, please try again later or email help@support.example.";
            }
            while (true)
            {
                try
                {
                    return deactivation.deactivate(productId, key, parameters);
                }
                catch (Exception ex)
                {
                    if (!retryCall(ex, deactivation))
                    {
                        errorContactingServer = true;
                        return "Problem contacting server, please try again later or email help@support.example.";
                    }
                }
            }
        }
    }
}

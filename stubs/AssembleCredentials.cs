// Stand-in for the site's sign-in service: no prompt and no tokens. A user name that the site data
// file lists as a member of a project is accepted and remembered until Logout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Assemble.Api.Auth
{
    public class AssembleCredentials
    {
        /// <summary>Signed-in users, by site URI and user name.</summary>
        static readonly HashSet<string> _remembered = new HashSet<string>();

        /// <summary>Empty when the sign-in was refused.</summary>
        public string Email { get; private set; }
        public DateTime ExpirationDateUtc { get; private set; }
        public Uri SiteUri { get; set; }

        /// <summary>Answers later, on the caller's context, as a lookup over the network does.</summary>
        public static async Task<string> GetAuthority(string uri)
        {
            await Task.Yield();
            return uri;
        }

        /// <summary>
        /// Stands in for the sign-in prompt; with autoLogin only a remembered user is signed in.
        /// </summary>
        public static AssembleCredentials Authorize(string authority, string appName, string uri, string userName, bool autoLogin)
        {
            var key = authority + "\n" + userName;
            var credential = new AssembleCredentials { SiteUri = new Uri(uri) };
            lock (_remembered)
            {
                if (autoLogin ? _remembered.Contains(key)
                    : userName != null && Site.Load(credential.SiteUri).Projects.Any(p => p.Members.ContainsKey(userName)))
                {
                    _remembered.Add(key);
                    credential.Email = userName;
                    credential.ExpirationDateUtc = DateTime.UtcNow.AddHours(1);
                }
            }
            return credential;
        }

        public static void Logout(string authority, string appName, string uri, string userName)
        {
            lock (_remembered)
                _remembered.Remove(authority + "\n" + userName);
        }
    }
}

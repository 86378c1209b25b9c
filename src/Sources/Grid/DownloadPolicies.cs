/*
 * Keeps a registry that maps each download policy's id to its type, and creates a policy instance
 * for an id on request. Load makes one throwaway instance of each of the three policy types to
 * read its Id. GetInstance then creates a new instance for each call and sets its Account. Load
 * must run before GetInstance, because until then the map is empty and every lookup returns null.
 */
using System;
using System.Collections.Generic;

namespace MyInventory.Sources.Grid
{
    /// <summary>
    /// The known download policies, by policy id
    /// </summary>
    public static class DownloadPolicies
    {
        private static readonly Dictionary<Guid, Type> mKnownPolicies = new Dictionary<Guid, Type>();

        public static IDictionary<Guid, Type> KnownPolicies
        {
            get { return mKnownPolicies; }
        }

        public static void Load()
        {
            foreach (var type in new[] { typeof(PermissiveDownloadPolicy), typeof(PermissiveSecondlifePolicy), typeof(RestrictedSecondlifePolicy) })
            {
                var policy = (IDownloadPolicy)Activator.CreateInstance(type);
                // If two types report the same Id, the later one replaces the earlier, and running
                // Load again simply overwrites the same entries.
                mKnownPolicies[policy.Id] = type;
            }
        }

        public static IDownloadPolicy GetInstance(Guid policyId, Account account)
        {
            Type type;
            if (!mKnownPolicies.TryGetValue(policyId, out type))
                return null;

            var policy = (IDownloadPolicy)Activator.CreateInstance(type);
            policy.Account = account;
            return policy;
        }

        /// <summary>
        /// Linden Lab's grids allow downloading only what the avatar created
        /// </summary>
        public static bool IsGridRestricted(string loginUrl)
        {
            Uri uri;
            // Only the host part is checked, so a host like "x.lindenlab.com" matches while
            // "xlindenlab.com" does not. A string that is not an absolute URI gives false.
            return Uri.TryCreate(loginUrl, UriKind.Absolute, out uri)
                && (uri.Host == "lindenlab.com" || uri.Host.EndsWith(".lindenlab.com"));
        }

        public static bool IsSafe(IDownloadPolicy policy)
        {
            return policy is RestrictedSecondlifePolicy;
        }
    }
}

/*
 * Bundles what the viewer needs once a view is loaded: the API client, the view and the set of
 * viewer ids, each stored as passed and read-only afterwards.
 */
using System.Collections.Generic;
using Assemble.Api;
using Assemble.Public.Data.Projects;

namespace Assemble.Desktop.Common.Models
{
    /// <summary>
    /// What the viewer needs to show a loaded view
    /// </summary>
    public class LoadHoopsViewControlParams
    {
        public LoadHoopsViewControlParams(AssembleClient client, FederatedView view, HashSet<string> viewerIds)
        {
            Client = client;
            View = view;
            ViewerIds = viewerIds;
        }

        public AssembleClient Client { get; }
        public FederatedView View { get; }
        public HashSet<string> ViewerIds { get; }
    }
}

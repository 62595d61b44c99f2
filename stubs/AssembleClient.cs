// Stand-in for the site's API client: an in-process site that computes every answer from one JSON
// site data file, the credential's SiteUri (a file:// URI), read afresh on each call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Assemble.Api.Auth;
using Assemble.Public.Data.Details;
using Assemble.Public.Data.Grid;
using Assemble.Public.Data.Projects;
using Assemble.Public.Data.Users;
using Assemble.Public.Exceptions;

namespace Assemble.Api
{
    /// <summary>The site data file: projects with their members, views and model versions.</summary>
    internal class Site
    {
        public class SiteProject : Project
        {
            /// <summary>E-mail to role.</summary>
            public Dictionary<string, string> Members { get; set; } = new Dictionary<string, string>();
        }

        public class ModelVersion
        {
            public int Id { get; set; }
            public List<Property> Properties { get; set; } = new List<Property>();
            /// <summary>Flat maps of property id to text value, each with its own row Id.</summary>
            public List<Dictionary<string, string>> Objects { get; set; } = new List<Dictionary<string, string>>();
        }

        public List<SiteProject> Projects { get; set; } = new List<SiteProject>();
        public List<FederatedView> Views { get; set; } = new List<FederatedView>();
        public List<ModelVersion> ModelVersions { get; set; } = new List<ModelVersion>();

        public static Site Load(Uri uri) => JsonConvert.DeserializeObject<Site>(File.ReadAllText(uri.LocalPath));

        public ModelVersion Version(int id) => Find(ModelVersions, m => m.Id == id, "model version " + id);

        public static T Find<T>(IEnumerable<T> items, Func<T, bool> match, string what)
            where T : class
            => items.FirstOrDefault(match) ?? throw new AssembleNotFoundException("Unknown " + what);
    }

    public class AssembleClient : IDisposable
    {
        public AssembleClient(AssembleCredentials credential)
        {
            Projects = new ProjectsApi(credential);
            Views = new ViewsApi(credential);
            ModelVersions = new ModelVersionsApi(credential);
            Data = new DataApi(credential);
        }

        public ProjectsApi Projects { get; }
        public ViewsApi Views { get; }
        public ModelVersionsApi ModelVersions { get; }
        public DataApi Data { get; }

        public void Dispose() { }
    }

    public abstract class SiteApi
    {
        protected SiteApi(AssembleCredentials credential) { Credential = credential; }
        protected AssembleCredentials Credential { get; }
        internal Site Site => Site.Load(Credential.SiteUri);
    }

    public class ProjectsApi : SiteApi
    {
        internal ProjectsApi(AssembleCredentials credential) : base(credential) { }

        public Task<IEnumerable<Project>> GetAllAsync()
            => Task.FromResult<IEnumerable<Project>>(Site.Projects
                .Where(p => p.Members.ContainsKey(Credential.Email))
                .Select(p => new Project { Id = p.Id, ProjectName = p.ProjectName }).ToList());

        public Task<IEnumerable<FederatedView>> GetAllViewsAsync(Project project)
            => Task.FromResult<IEnumerable<FederatedView>>(Site.Views.Where(v => v.ProjectId == project.Id).ToList());

        /// <summary>Null when the signed-in user is not a member of the project.</summary>
        public Task<UserRole> GetUserRoleAsync(int projectId)
        {
            var project = Site.Projects.FirstOrDefault(p => p.Id == projectId);
            string role = null;
            project?.Members.TryGetValue(Credential.Email, out role);
            return Task.FromResult(role == null ? null : new UserRole { Role = role });
        }
    }

    public class ViewsApi : SiteApi
    {
        internal ViewsApi(AssembleCredentials credential) : base(credential) { }

        public Task<FederatedView> GetOneAsync(string id)
            => Task.FromResult(Site.Find(Site.Views, v => v.Id.ToString() == id, "view " + id));
    }

    public class ModelVersionsApi : SiteApi
    {
        internal ModelVersionsApi(AssembleCredentials credential) : base(credential) { }

        public Task<List<Property>> GetPropertiesAsync(int versionId)
            => Task.FromResult(Site.Version(versionId).Properties);
    }

    public class DataApi : SiteApi
    {
        const string _rowId = "Id", _assembleName = "AssembleName", _quantity = "TakeoffQuantity";

        internal DataApi(AssembleCredentials credential) : base(credential) { }

        /// <summary>
        /// The kept objects as a depth-first tree: a level of group rows per grouping property, then
        /// item rows (objects sharing AssembleName), then instance rows.
        /// </summary>
        public Task<GridDataSlim> GetGridDataAsync(int projectId, GridDataRequest req)
        {
            var site = Site;
            var rules = req.RuleSet?.Rules ?? new List<Rule>();
            var objects = req.VersionIds
                .SelectMany(v => site.Version(v).Objects.Select(o => (Version: v, Values: o)))
                .Where(o => (rules.All(r => r.IsExcluded) || rules.Any(r => !r.IsExcluded && Matches(o.Values, r)))
                    && !rules.Any(r => r.IsExcluded && Matches(o.Values, r)))
                .ToList();
            var groupBy = req.GroupingId == null ? new List<string>()
                : Site.Find(site.Views.Select(v => v.Grouping), g => g?.Id == req.GroupingId, "grouping").Properties;
            var rows = new List<Dictionary<string, string>>();
            AddRows(rows, objects, groupBy, 0, "", req);
            return Task.FromResult(new GridDataSlim { Rows = rows.Count == 0 ? null : rows });
        }

        /// <summary>The object of the first version whose row id is the first selected one.</summary>
        public Task<Details> GetGridRowProperties(int projectId, DetailsRequest req)
        {
            var version = Site.Version(req.VersionIds[0]);
            var values = Site.Find(version.Objects, o => Value(o, _rowId) == req.SelectedRowIds[0], "row " + req.SelectedRowIds[0]);
            return Task.FromResult(new Details
            {
                Properties = version.Properties.Where(p => values.ContainsKey(p.Id))
                    .Select(p => new DetailProperty { Id = p.Id, Name = p.Name, Value = values[p.Id], IsNumeric = p.Type == "numeric" })
                    .ToList()
            });
        }

        /// <summary>
        /// Every condition must hold (EqualTo, the only operator, compares text); a rule also needs
        /// each constraint to match, and each excluded one not to.
        /// </summary>
        static bool Matches(Dictionary<string, string> values, Constraint c)
            => c.Conditions.All(k => values.TryGetValue(c.Property, out var v) && v == k.Value)
               && (!(c is Rule r) || r.Constraints.All(x => Matches(values, x) != x.IsExcluded));

        static void AddRows(List<Dictionary<string, string>> rows, List<(int Version, Dictionary<string, string> Values)> objects,
            List<string> groupBy, int level, string parentId, GridDataRequest req)
        {
            if (level > req.ExpandLevel)
                return;
            bool grouping = level < groupBy.Count;
            foreach (var g in objects.GroupBy(o => Value(o.Values, grouping ? groupBy[level] : _assembleName)))
            {
                string id = parentId + "/" + g.Key;
                rows.Add(Row(id, grouping ? "group" : "item", level, g.ToList(), req, grouping ? g.Key : null));
                if (grouping)
                    AddRows(rows, g.ToList(), groupBy, level + 1, id, req);
                else if (level < req.ExpandLevel)
                    foreach (var o in g)
                    {
                        var row = Row(Value(o.Values, _rowId), "instance", level + 1, new[] { o }, req, null);
                        row["ModelVersionId"] = o.Version.ToString(CultureInfo.InvariantCulture);
                        rows.Add(row);
                    }
            }
        }

        static Dictionary<string, string> Row(string id, string rowType, int level,
            IList<(int Version, Dictionary<string, string> Values)> objects, GridDataRequest req, string name)
        {
            var row = new Dictionary<string, string>
            {
                [_rowId] = id,
                ["RowType"] = rowType,
                ["tree_level"] = level.ToString(CultureInfo.InvariantCulture),
                [_assembleName] = name ?? Shared(objects, _assembleName),
                [_quantity] = objects.Sum(o => decimal.Parse(Value(o.Values, _quantity), CultureInfo.InvariantCulture))
                    .ToString(CultureInfo.InvariantCulture),
                ["TakeoffUnitAbbreviation"] = Shared(objects, "TakeoffUnitAbbreviation"),
            };
            foreach (var c in req.AdditionalColumns ?? new List<FederatedColumn>())
                row[c.Id + ":::" + c.Type] = Shared(objects, c.Id);
            return row;
        }

        /// <summary>The value all the objects share, else empty.</summary>
        static string Shared(IList<(int Version, Dictionary<string, string> Values)> objects, string key)
        {
            var values = objects.Select(o => Value(o.Values, key)).Distinct().ToList();
            return values.Count == 1 ? values[0] : "";
        }

        static string Value(Dictionary<string, string> values, string key)
            => values.TryGetValue(key, out var v) ? v : "";
    }
}

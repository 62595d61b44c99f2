using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using Assemble.Api;
using Assemble.Api.Auth;
using Assemble.Desktop.Common;
using Assemble.Desktop.Common.Models;
using Assemble.Desktop.Login.Models;
using Assemble.Public.Data.Details;
using Assemble.Public.Data.Grid;
using Assemble.Public.Data.Projects;
using Assemble.Public.Data.Users;
using Assemble.Public.Exceptions;

namespace Assemble.Desktop.WpfControl.Models
{
    /// <summary>
    /// Base for derived "Apps"
    /// </summary>
    public abstract class AssembleBase : IDisposable
    {
        /// <summary>
        /// Logger
        /// </summary>
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Grid values
        /// </summary>
        public ObservableCollection<TreeGridRow> _grid;
        public List<FederatedColumn> _columns;
        public LoginParams _loginParams;

        /// <summary>
        /// Required for semaphore
        /// </summary>
        SemaphoreSlim _columnsSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Required for client semaphore
        /// </summary>
        SemaphoreSlim _clientSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Semaphore for projects
        /// </summary>
        SemaphoreSlim _projectsSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Semaphore for Views
        /// </summary>
        SemaphoreSlim _viewsSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Semaphore for view
        /// </summary>
        SemaphoreSlim _viewSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Semaphore for required for
        /// user acess
        /// </summary>
        SemaphoreSlim _userRoleSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Semaphore for property
        /// </summary>
        SemaphoreSlim _propertiesSemaphore = new SemaphoreSlim(1);

        protected static readonly List<FederatedColumn> _sourceIDColumns = new List<FederatedColumn> { new FederatedColumn { Id = _sourceId, Type="numeric" }, new FederatedColumn { Id = _sourceDocumentId, Type="numeric" } };
        /// <summary>
        /// Reserved value for coloring rows
        /// </summary>
        const string _rowType = "RowType";
        const string _sourceId = "SourceId";
        const string _sourceDocumentId = "SourceDocumentId";
        const string _colors = "Colors";
        public const string _treeLevel = "tree_level";
        public const string _activityIdRegex = @"ActivityID\d_AssembleProperty";
        /// <summary>
        /// This field is static and mutable: it is set from property ids and row keys and shared by
        /// all instances.
        /// </summary>
        public static string _siteActivityId = "ActivityID_AssembleProperty";
        public const string _activityId = "ActivityID_AssembleProperty";
        const string _assembleName = "AssembleName";
        const string _takeOffQuantity = "TakeoffQuantity";
        const string _takeOffUnitAbbreviation = "TakeoffUnitAbbreviation";
        /// <summary>
        /// This list is shared by every instance; GetColumns copies it before adding to it.
        /// </summary>
        static List<FederatedColumn> _standardGridColumns = new List<FederatedColumn>
        {
            new FederatedColumn{ Id = _assembleName, Type = "string" },
            new FederatedColumn{ Id = _takeOffQuantity, Type = "numeric" },
            new FederatedColumn{ Id = _takeOffUnitAbbreviation, Type = "string" },
        };
        /// <summary>
        /// These values are compared case-sensitively with each row's RowType value.
        /// </summary>
        const string _group = "group";
        const string _item = "item";
        const string _instance = "instance";
        /// <summary>
        /// Assemble API client
        /// </summary>
        AssembleClient _client = null;
        /// <summary>
        /// Instance rows by viewer id
        /// </summary>
        public Dictionary<string, TreeGridRow> HoopsViewerIdToRowDict { get; private set; }
        /// <summary>
        /// Assemble projects
        /// </summary>
        IEnumerable<Project> _projects;
        /// <summary>
        /// Assemble project
        /// </summary>
        Project _project;
        /// <summary>
        /// Assemble Federated Views
        /// </summary>
        IEnumerable<FederatedView> _views;
        /// <summary>
        /// Assemble Federated View
        /// </summary>
        FederatedView _view;
        /// <summary>
        /// Cached values per property id
        /// </summary>
        Dictionary<string, List<string>> _propertyValues;
        /// <summary>
        /// Date/time that "login token" expires in UTC
        /// </summary>
        DateTime _credentialExpirationDateUtc = DateTime.Now.ToUniversalTime();
        /// <summary>
        /// Name of the app used to authorize
        /// </summary>
        public abstract string GetAppName();
        /// <summary>
        /// Assemble client to access site's API
        /// NOTE: GetClient must be used to obtain client to insure authentication
        /// token is valid/up-to-date
        /// </summary>
        public AssembleClient Client => _client;
        /// <summary>
        /// Provide an Assemble project to extract values and perform
        /// other Assemble operations
        /// </summary>
        public Project GetProject() => _project;
        /// <summary>
        /// Access the current Assemble federated view
        /// </summary>
        public FederatedView GetView() => _view;
        /// <summary>
        /// Retrieve all Projects
        /// </summary>
        public async Task<IEnumerable<Project>> GetProjects()
        {
            // The cache is checked before the semaphore is taken. A null result is fetched again
            // on the next call.
            if (_projects != null)
                return _projects;


            try
            {
                await _projectsSemaphore.WaitAsync();
                _projects = await (await GetClient()).Projects.GetAllAsync();
                return _projects;
            }
            catch (Exception ex)
            {
                // Any failure, including sign-in, is rethrown with the original as the inner
                // exception.
                throw new AssembleDesktopException(
                    "Unable to retrieve Projects list for current login", ex);
            }
            finally
            {
                _projectsSemaphore.Release();

            }
        }
        /// <summary>
        /// Obtain all the views that a user has for an project
        /// </summary>
        public async Task<IEnumerable<FederatedView>> GetViews()
        {
            // Views are cached for the current project; SetProject and SetLoginParams clear them.
            if (_views != null)
                return _views;
            try
            {
                await _viewsSemaphore.WaitAsync();
                _views = await (await GetClient()).Projects.GetAllViewsAsync(_project);
                return _views;
            }
            finally
            {
                _viewsSemaphore.Release();
            }
        }
        /// <summary>
        /// This method must be used to make all Api calls to insure
        /// token is valid/updated
        /// </summary>
        protected async Task<AssembleClient> GetClient(bool autoLogin=false)
        {
            if (_client != null)
            {
                // A cached client is reused only while more than 30 seconds remain before expiry.
                // Otherwise it is disposed and sign-in runs again.
                if (_credentialExpirationDateUtc.Subtract(DateTime.UtcNow).TotalSeconds > 30)
                {
                    return _client;
                }
                else
                {
                    _client.Dispose();
                    _client = null;
                }
            }
            try
            {
                // The semaphore lets only one sign-in run at a time; the expiry check above runs
                // before it is taken.
                await _clientSemaphore.WaitAsync();
                // A sign-in that ran while this call waited has already set a fresh client.
                if (_client != null)
                    return _client;
                string authority = await AssembleCredentials.GetAuthority(_loginParams.URI);
                var cred = AssembleCredentials.Authorize(
                    authority, GetAppName(), _loginParams.URI, _loginParams.UserName, autoLogin);
                // A credential with no email counts as a failed sign-in: null is returned and
                // _client stays null.
                if (cred != null && !string.IsNullOrEmpty(cred.Email))
                {
                    _credentialExpirationDateUtc = cred.ExpirationDateUtc;
                    cred.SiteUri = new Uri(_loginParams.URI);
                    // The signed-in email replaces the user name, and Logout later passes that
                    // name back.
                    _loginParams.UserName = cred.Email;
                    return _client = new AssembleClient(cred);
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                _clientSemaphore.Release();
            }
        }
        /// <summary>
        /// This mehtod shoud logout the current user
        /// If user attempts to retrieve client (GetClient), they will
        /// be prompted to login
        /// </summary>
        public async Task Logout()
        {
            try
            {
                await _clientSemaphore.WaitAsync();
                // With no site or user there is nothing to log out of. Returning here still
                // releases the semaphore through finally.
                if (_loginParams is null ||
                    string.IsNullOrEmpty(_loginParams.URI) ||
                    string.IsNullOrEmpty(_loginParams.UserName))
                    return;
                var authority = await AssembleCredentials.GetAuthority(_loginParams.URI);
                AssembleCredentials.Logout(authority, GetAppName(), _loginParams.URI, _loginParams.UserName);
                // Clearing the user name makes a second Logout return early.
                _loginParams.UserName = string.Empty;
                _client?.Dispose();
                _client = null;
            }
            finally
            {
                _clientSemaphore.Release();
            }
        }
        /// <summary>
        /// This method should return the Client the original user
        /// </summary>
        public async Task<AssembleClient> Login(bool autoLogin = false) => await GetClient(autoLogin);
        /// <summary>
        /// This method will update the login params
        /// </summary>
        public void SetLoginParams(LoginParams projectLoginParams)
        {
            // Equal params keep every cache. New params drop all cached data, because it belongs
            // to the previous site or user.
            if (_loginParams?.Equals(projectLoginParams) == true)
                return;
            _loginParams = projectLoginParams;
            if (_client != null)
            {
                //This will insure that new login params
                //are used to connect to an Assemble instance
                _client.Dispose();
                _client = null;
            }
            _projects = null;
            _project = null;
            _views = null;
            _view = null;
            _properties = null;
            _propertyValues = null;
            _grid = null;
            _columns = null;
            _userRole = null;
        }
        /// <summary>
        /// Return the current grid
        /// </summary>
        public ObservableCollection<TreeGridRow> GetGrid() => _grid;
        List<Property> _properties;
        /// <summary>
        /// Retrieve the properties for the active view
        /// </summary>
        public async Task<List<Property>> GetProperties()
        {
            if (_properties != null)
            {
                return _properties;
            }
            try
            {
                await _propertiesSemaphore.WaitAsync();
                // Properties come only from the first selected model's active version. First
                // throws if the view has no selected models.
                _properties = (await (await GetClient()).ModelVersions.GetPropertiesAsync(
               GetView()
                   .SelectedModels.First().ActiveVersionId
               )).ToList();

                //See CleanseRowData:_siteActivityId for information
                var activityIdProp = _properties.FirstOrDefault(p => Regex.Match(p.Id, _activityIdRegex).Success);
                if (activityIdProp != null)
                {
                    _siteActivityId = activityIdProp.Id;
                    activityIdProp.Id = Regex.Replace(activityIdProp.Id, _activityIdRegex, _activityId);
                }
                return _properties;
            }
            finally
            {
                _propertiesSemaphore.Release();
            }
        }
        /// <summary>
        /// Gather all the columns for GetView()
        /// </summary>
        public async Task<List<FederatedColumn>> GetColumns()
        {
            if (_columns != null)
                return _columns;
            try
            {
                await _columnsSemaphore.WaitAsync();
                // The list is copied so AddRange never changes the shared static list. It is
                // cached only once complete.
                var columns = new List<FederatedColumn>(_standardGridColumns);
                var appSpecific = GetAppSpecificColumns();
                if (appSpecific != null)
                {
                    columns.AddRange(appSpecific);
                }
                var props = await GetProperties();
                var propIds = new HashSet<string>(props.Select(p => p.Id));
                // View columns are kept only when a property of the first selected model has that
                // id, and the Colors column is always dropped. The final order is standard
                // columns, app-specific columns, then view columns.
                columns.AddRange(GetView()
                    .AdditionalColumns
                    .Where(fvc => fvc.Id != _colors && propIds.Contains(fvc.Id)));
                return _columns = columns;
            }
            finally
            {
                _columnsSemaphore.Release();

            }
        }
        /// <summary>
        /// Can return null to use default behavior
        /// </summary>
        protected virtual List<FederatedColumn> GetAppSpecificColumns() => null;
        /// <summary>
        /// Loads/retrieves the current grid data and loads it into an Observable object
        /// which can be used to update the app UI/UX
        /// </summary>
        public async Task<LoadHoopsViewControlParams> LoadView()
        {
            // Prepend Source Id & Document Id which are both
            // hidden columns used for navigation
            var columns = _sourceIDColumns.Concat(GetView().AdditionalColumns).ToList();
            // Columns are sent in this order: SourceId, SourceDocumentId, the view's columns, then
            // app-specific columns. ExpandLevel follows the same rule as in SelectByRule.
            var additionalCols = GetAppSpecificColumns();
            if (additionalCols != null)
            {
                columns.AddRange(additionalCols);
            }
            // Now retrieve the actual data
            var req = new GridDataRequest
            {
                VersionIds = GetView().SelectedModels.Select(x => x.ActiveVersionId).ToList(),
                GroupingId = GetView().TakeoffGroupingId,
                RuleSet = GetView().VisibilityRules,
                ExpandLevel = GetView().Grouping?.Properties.Count + 2 ?? 1, // for plus item and instance
                AdditionalColumns = columns,
            };
            var vals = await (await GetClient()).Data.GetGridDataAsync(GetView().ProjectId, req);
            // Cleansing must run before the tree is built, so that keys such as RowType,
            // tree_level and the activity id match the constants used below.
            CleanseGridData(vals);
            List<TreeGridNode> currentNodes = new List<TreeGridNode>();
            HashSet<AssembleId> viewObjectsIds = new HashSet<AssembleId>();
            // A new collection and map are made on every load; anything still holding the previous
            // _grid keeps the old rows.
            _grid = new ObservableCollection<TreeGridRow>();
            HoopsViewerIdToRowDict = new Dictionary<string, TreeGridRow>();
            foreach (var r in vals.Rows ?? new List<Dictionary<string, string>>())
            {
                await GetTreeGrid(currentNodes, r, viewObjectsIds);
            }
            // Duplicate viewer ids collapse into one entry in the set.
            return new LoadHoopsViewControlParams(await GetClient(),
                GetView(),
                new HashSet<string>(viewObjectsIds.Select(voi => voi.HoopViewerId))
                );
        }
        /// <summary>
        /// Gathers the tree grid for a federated/Assemble view
        /// </summary>
        async Task GetTreeGrid(List<TreeGridNode> currentNodes, Dictionary<string, string> r, HashSet<AssembleId> viewObjectsIds)
        {
            // Rows arrive depth first, each with its depth in tree_level. currentNodes[n] always
            // holds the latest node seen at depth n, so a row at depth n attaches to
            // currentNodes[n-1]. A missing or non-numeric tree_level throws here.
            int treeLevel = int.Parse(r[_treeLevel]);
            // List index preparation
            while (currentNodes.Count < treeLevel + 1)
            {
                currentNodes.Add(null);
            }
            // Configure current trunk/base branch nodes
            if (r[_rowType] == _group || r[_rowType] == _item)
            {
                // Special case: first row is group level after another group
                if (treeLevel == 0)
                {
                    // first row/root node
                    TreeGridNode root = await CreateTreeGridNode(r, null);
                    currentNodes[treeLevel] = root;
                    _grid.Add(root);
                    return;
                }
            }
            // A group or item at depth n replaces the node held for depth n, so later deeper rows
            // hang under it until another row at depth n arrives. Example: levels 0,1,2,1,2 give
            // one root with two children, each with one child.
            if(r[_rowType] == _group || r[_rowType] == _item)
            {
                // Add node to previous row
                TreeGridNode node = await CreateTreeGridNode(r, currentNodes[treeLevel - 1]);
                currentNodes[treeLevel - 1].AddChild(node);
                currentNodes[treeLevel] = node;
                return;
            }
            // Instance rows are leaves and are not stored in currentNodes. A later, deeper row
            // would therefore attach to an older node.
            if(r[_rowType] == _instance)
            {
                // Add instance row to specific node already in the tree
                // Use the parent node to create this row
                var row = await CreateTreeGridRow(currentNodes, r, treeLevel);
                currentNodes[treeLevel - 1].AddChild(row);
                // Prepare for highlight sesion
                // Identify viewer Ids
                viewObjectsIds.Add(new AssembleId(r,GetView()));
                // Dictionary.Add throws if two instance rows share a viewer id.
                HoopsViewerIdToRowDict.Add(row.AssembleId.HoopViewerId, row);
                return;
            }
            // Any RowType other than group, item or instance ends the load. An instance at depth 0
            // fails before this point, because it has no parent slot.
            throw new AssembleDesktopException(
                "Unexpected rowtype group/item/instance/treelevel combination encountered.");

        }
        /// <summary>
        /// Both factories await GetColumns, which is cached after the first call, so every row and
        /// node receives the same column list.
        /// </summary>
        protected virtual async Task<TreeGridRow> CreateTreeGridRow(
            List<TreeGridNode> currentNodes,
            Dictionary<string, string> r, int treeLevel)
            => new TreeGridRow(r,
                await GetColumns(),
                currentNodes[treeLevel - 1], GetView());
        protected virtual async Task<TreeGridNode> CreateTreeGridNode(
            Dictionary<string, string> row, TreeGridNode parent)
            => new TreeGridNode(row, await GetColumns(), parent);
        /// <summary>
        /// Rows are replaced by new dictionaries; a null Rows is left unchanged.
        /// </summary>
        protected void CleanseGridData(GridDataSlim gd)
        {
            if(gd.Rows == null)
            {
                return;
            }
            var cleanRows = new List<Dictionary<string, string>>();
            gd.Rows.ForEach(r => {
                cleanRows.Add(CleanseRowData(r));
            });
            gd.Rows = cleanRows;
        }

        /// <summary>
        /// Regular expression for Assemble properties
        /// {\p{L} is any letter (both unicode and non-unicode accented and rejects foreign non-accented characters)}
        /// {\d is any digit (0-9)}
        /// {\s is any whitespace (space, tab, return, new line)}
        /// {\! is an exclamation mark}
        /// {\@ is the "at" sign}
        /// {\# is a hash}
        /// {\$ is an "S" or dollar sign}
        /// {\% a percent sign}
        /// {\_ is an underscore}
        /// {\* is a star/asterisk}
        /// {\( is a left parenthesis}
        /// {\) is a right parenthesis}
        /// {\- a hyphen/-}
        /// {\/ is a forward slash}
        /// {\+ is a plus sign}
        /// {+  matches repeats of the previous pattern one or more times (without limit)},
        /// {\w is a letter, digit or underscore}
        /// </summary>
        static Regex _assemblePropertyNameRX = new Regex(@"^([\p{L}\d\s\!\@\#\$%\ _\*\(\)\-\/\+]+):{0,3}\w*$");
        /// <summary>
        /// Every key must fully match the pattern, or the whole load fails. The capture keeps only
        /// the part before the colons, e.g. "Area:sum" becomes "Area" while "Name" stays "Name".
        /// When two keys reduce to the same name, the later value is kept.
        /// </summary>
        public static Dictionary<string, string> CleanseRowData(Dictionary<string, string> row)
        {
            var cleanRow = new Dictionary<string, string>();
            foreach (var pair in row)
            {

                if (!_assemblePropertyNameRX.IsMatch(pair.Key))
                {
                    /*
                     * Throwing exceptions for unknown/unexpected properties may
                     * not be the smartest approach as we may not want to sacrifice
                     * forward compatible plugins.  However, this approach will
                     * behave in a more deterministic manner for plugin development
                     * "Code above/earlier version will always work with code
                     * below/later"...
                     */
                    throw new Exception("Unexpected Assemble Property Name Detected");
                }

                // Retrieve property name and replace if *parent:child - use the parent name
                // Also capture and scrub Site's activity 
                var prop = _assemblePropertyNameRX.Replace(pair.Key, "$1");
                // Site-numbered activity keys such as "ActivityID3_AssembleProperty" are renamed
                // to the fixed _activityId so code can address them by one name. The site's own
                // name goes into the static _siteActivityId, which every instance shares and the
                // last match overwrites.
                if (Regex.Match(prop, _activityIdRegex).Success)
                {
                    _siteActivityId = prop;
                    prop = Regex.Replace(prop, _activityIdRegex, _activityId);
                }
                cleanRow[prop] = pair.Value;
            }
            return cleanRow;
        }
        /// <summary>
        /// Change the Active project
        /// </summary>
        public void SetProject(Project proj)
        {
            if (proj == null)
                throw new AssembleDesktopException("Project cannot be null");
            // Selecting the same project id again keeps the cached views, view, columns and grid.
            if (_project?.Id == proj.Id)
                return;

            // Clear a lot of data snce this is a different project
            _project = proj;
            _views = null;
            _view = null;
            _properties = null;
            _propertyValues = null;
            _columns = null;
            _grid = null;
            _userRole = null;
        }
        /// <summary>
        /// Change the Active view
        /// </summary>
        public async Task SetView(FederatedView view)
        {
            if (view == null)
                throw new AssembleDesktopException("View cannot be null");
            //Always pull in the latest copy of the federated view 
            try
            {
                await _viewSemaphore.WaitAsync();
                // The view is fetched by id even when the same view is passed, so changed models,
                // rules or columns are picked up.
                _view = await (await GetClient()).Views.GetOneAsync(view.Id.ToString());
            }
            finally
            {
                _viewSemaphore.Release();
            }
            // The federated view selected models may have changed so
            // these objects need to refreshed:
            _properties = null;
            _propertyValues = null;
            _grid = null;
            _columns = null;
        }
        /// <summary>
        /// Private data to help/protect unecesssary repetitive calls
        /// to GetUserRole
        /// </summary>
        UserRole _userRole;
        /// <summary>
        /// This method should ascertain the role of
        /// the logged in user
        /// </summary>
        private async Task<UserRole> GetUserRole()
        {
            if (_userRole != null)
                return _userRole;
            try
            {
                await _userRoleSemaphore.WaitAsync();
                _userRole = await (await GetClient()).Projects.
                GetUserRoleAsync(_project.Id);
                // A null role is logged but not cached, so the next call asks again.
                if (_userRole == null)
                {
                    string msg = "Unable to retrieve role for user " +
                        $"{_loginParams?.UserName} in project {_project?.ProjectName}";
                    _logger.Debug(msg);
                }
                return _userRole;
            }
            finally
            {
                _userRoleSemaphore.Release();

            }
        }
        /// <summary>
        /// Select rows by PropertyValue
        /// </summary>
        public async Task<HashSet<AssembleId>> SelectByProperties(
            IEnumerable<PropertyRow> selectedProps)
        {
            var rule = PropertyRow.GetRule(selectedProps);
            return await SelectByRule(rule);
        }
        /// <summary>
        /// Select rows by PropertyRow
        /// </summary>
        public async Task<HashSet<AssembleId>> SelectByRule(Rule rule)
        {
            // Equivalent to: New Grid Request and Add Viz
            var rules = this.GetVisibilityRules(rule);
            // ExpandLevel is the grouping property count plus one level for items and one for
            // instances, e.g. 2 grouping properties give 4. With no grouping, the null passes
            // through "+ 2" and 1 is used. SourceId and SourceDocumentId are added so each
            // instance row can be turned into an AssembleId.
            GridDataRequest req = new GridDataRequest
            {
                VersionIds = GetView().SelectedModels
                    .Select(x => x.ActiveVersionId).ToList(),
                GroupingId = GetView().TakeoffGroupingId,
                RuleSet = new RuleSet { Rules = rules },
                ExpandLevel = GetView().Grouping?.Properties.Count + 2 ?? 1, // for plus item and instance
                AdditionalColumns = GetView().AdditionalColumns.Concat(_sourceIDColumns).ToList(),
            };
            GridDataSlim vals = await (await GetClient()).Data.GetGridDataAsync(
                GetView().ProjectId, req);
            var oids = new HashSet<AssembleId>();
            // No rows means nothing matched, so an empty set is returned before cleansing.
            if (vals.Rows == null)
                return oids;
            CleanseGridData(vals);
            // Only instance rows map to model objects; group and item rows are skipped.
            vals.Rows.Where(r => r[_rowType] == _instance)
                .ToList().ForEach(r => {
                    oids.Add(new AssembleId(r, GetView()));
                    });
            return oids;
        }
        /// <summary>
        /// With no rule, the view's own visibility rules are sent. Otherwise only the given rule is
        /// sent, without the view's rules.
        /// </summary>
        protected List<Rule> GetVisibilityRules(Rule rule)
            => rule == null
                ? GetView().VisibilityRules.Rules.ToList()
                : new List<Rule> { rule };
        /// <summary>
        /// Will convert basic rule constraints into geometry constraints
        /// </summary>
        [Obsolete("This method has been deprecated and replaced by GetVisibilityRules(Rule rule). Merging the rules is not necessary because the retrieved list is mapped back to the starting view's list of Ids.")]
        protected List<Rule> CloneRuleWithVisibilityRules(Rule rule)
        {
            var viewRules = GetView().VisibilityRules.Rules;
            var allRules = new List<Rule>();
            foreach (var r in viewRules)
            {
                allRules.Add(new Rule(r.Property, r.Conditions.Select(c=> new Condition(c.Operator, c.Value)).ToArray())
                {
                    Constraints = r.Constraints.Select(c => new Constraint(c.Property,
                        c.Conditions.Select(co => new Condition(co.Operator,co.Value)).ToArray()) 
                    { Count = c.Count, IsExcluded = c.IsExcluded, PropertyType = c.PropertyType}).ToList(),
                    Count = r.Count,
                    IsExcluded = r.IsExcluded,
                    MergeDisabled = r.MergeDisabled,
                    PropertyType = r.PropertyType,
                    TargetId = r.TargetId,
                    VersionId = r.VersionId
                });
            }
            if(rule == null)
            {
                return allRules;
            }
            // SingleOrDefault throws when more than one non-excluded rule exists. The new rule is
            // added as a constraint, followed by its own constraints.
            var existingRule = allRules.SingleOrDefault(r => !r.IsExcluded);
            if(existingRule != null)
            {
                //Merge with existing rule
                var parentRule = new Constraint(rule.Property,rule.Conditions.ToArray());
                parentRule.PropertyType = rule.PropertyType;
                existingRule.Constraints.Add(parentRule);
                foreach(var rs in rule.Constraints)
                {
                    existingRule.Constraints.Add(rs);
                }
            }
            else
            {
                allRules.Add(rule);
            }
            return allRules;
        }
        /// <summary>
        /// Will provide properties of Assemble Rows
        /// </summary>
        public async Task<Details> GetProperties(HashSet<string> viewerSelectedIds)
        {
            // Only the first selected viewer id is used. An empty set, or an id not loaded by
            // LoadView, throws.
            var row = HoopsViewerIdToRowDict[viewerSelectedIds.ElementAt(0)];

            // Details are requested for a single row at its own level in its model version.
            DetailsRequest req = new DetailsRequest
            {
                VersionIds = new[] { (int)row.AssembleId.ModelVersionId },
                GroupingId = GetView().Grouping?.Id,
                SelectedRowIds = new List<string> { row.RowId },
                SelectedRowLevels = new List<int> { row.RowLevel },
            };
            return await (await GetClient()).Data.GetGridRowProperties(GetView().ProjectId, req);
        }
        /// <summary>
        /// Indicates whether the user is allowed to publish
        /// </summary>
        public async Task<bool> IsUserAuthorizedToPublish()
        {
            var userRole = await GetUserRole();
            // Only Administrator and Contributor may publish, compared case-sensitively; a missing
            // role gives false.
            return userRole?.Role == "Administrator" || userRole?.Role == "Contributor";
        }
        /// <summary>
        /// Obtain all the values for a property from the Assemble Site
        /// </summary>
        public async Task<IEnumerable<string>> GetPropertyValues(string id)
        {
            // Values are cached per property id until the project, view or login params change.
            if (_propertyValues == null)
            {
                _propertyValues = new Dictionary<string, List<string>>();
            }
            // The lock guards only the dictionary; the fetch runs outside it. A SetView or
            // SetProject during the fetch drops the cache, so this call keeps its own reference.
            var propertyValues = _propertyValues;
            lock (propertyValues)
            {
                if (propertyValues.TryGetValue(id, out var values))
                {
                    return values;
                }
            }
            var req = new GridDataRequest
            {
                VersionIds = GetView().SelectedModels
                    .Select(x => x.ActiveVersionId).ToList(),
                GroupingId = GetView().TakeoffGroupingId,
                RuleSet = GetView().VisibilityRules,
                ExpandLevel = GetView().Grouping?.Properties.Count+2 ?? 1,
                AdditionalColumns = new List<FederatedColumn>
                {
                    new FederatedColumn { Id = id, Type="string" }
                }
            };
            var gd = await (await GetClient()).Data.GetGridDataAsync(GetView().ProjectId, req);
            CleanseGridData(gd); // Use _siteActivityId if required
            var vals = new HashSet<string>();
            // Every returned row adds its value for id, and the set keeps each value once. A row
            // without that key throws.
            gd.Rows?.ForEach(r => vals.Add(r[id]));
            lock (propertyValues)
            {
                return propertyValues[id] = vals.ToList();
            }
        }
        /// <summary>
        /// Indicates whether a particular row is an instance row
        /// </summary>
        protected bool IsInstanceRow(Dictionary<string, string> row) => row[_rowType] == _instance;
        #region IDisposable
        /// <summary>
        /// There is no finalizer, so only an explicit Dispose releases the semaphores.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _client?.Dispose();
                _clientSemaphore.Dispose();
                _columnsSemaphore.Dispose();
                _projectsSemaphore.Dispose();
                _propertiesSemaphore.Dispose();
                _userRoleSemaphore.Dispose();
                _viewsSemaphore.Dispose();
                _viewSemaphore.Dispose();
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

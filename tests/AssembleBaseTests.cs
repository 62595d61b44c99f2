/*
 * Exercises AssembleBase through a small subclass against the site data file under stubs. The
 * tests cover sign-in and logout, project and view choice and their caches, the grid tree built by
 * LoadView, row cleansing, details, property values, selection by property rows or rules, rule
 * merging and the row processors that set visibility. Helpers set the login params and pick a
 * project by id and a view by name. UiThread runs async work on one thread with its own
 * synchronization context. The credential code keeps signed-in users in static state, so a sign-in
 * or logout in one test can change what auto sign-in finds in another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Desktop.Common;
using Assemble.Desktop.Common.Models;
using Assemble.Desktop.Login.Models;
using Assemble.Desktop.ViewerControl;
using Assemble.Desktop.WpfControl.Models;
using Assemble.Public.Data.Projects;
using Xunit;

public class AssembleBaseTests
{
    /// <summary>
    /// Merge gives the tests a public way to call the inherited CloneRuleWithVisibilityRules.
    /// </summary>
    class TestApp : AssembleBase
    {
        public override string GetAppName() => "Tests";
        public List<Rule> Merge(Rule rule) => CloneRuleWithVisibilityRules(rule);
    }

    /// <summary>
    /// CallerFilePath supplies the path of this source file at compile time, so the site file is
    /// found beside the tests whatever the working directory, and is returned as a file URI string.
    /// </summary>
    static string SiteUri([CallerFilePath] string here = "")
        => new Uri(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "stubs", "site.json"))).AbsoluteUri;

    /// <summary>Signs in and, where asked, chooses a project by id and a view by name.</summary>
    static async Task<TestApp> App(string user = "ann@example.com", int? projectId = 1, string view = "By level")
    {
        var app = new TestApp();
        app.SetLoginParams(new LoginParams { URI = SiteUri(), UserName = user });
        if (projectId == null)
            return app;
        app.SetProject((await app.GetProjects()).Single(p => p.Id == projectId));
        if (view != null)
            await app.SetView((await app.GetViews()).Single(v => v.Name == view));
        return app;
    }

    static async Task<(TestApp App, LoadHoopsViewControlParams Loaded)> Loaded(string view = "By level")
    {
        var app = await App(view: view);
        return (app, await app.LoadView());
    }

    /// <summary>A UI thread: one thread that runs the work and every continuation posted back to it.</summary>
    sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _posted = new BlockingCollection<Action>();
        /// <summary>
        /// Posting only queues the callback, so a continuation runs when the loop in Run reaches it
        /// on the same thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => _posted.Add(() => d(state));

        /// <summary>
        /// Starts a background thread, installs this context and calls work, which runs until its
        /// first incomplete await. The thread then runs posted callbacks until the task finishes.
        /// If work blocks the thread while it waits on a callback posted to it, the loop never runs
        /// and the ten-second join fails with the message below.
        /// </summary>
        public static T Run<T>(Func<Task<T>> work)
        {
            Task<T> task = null;
            var ui = new UiThread();
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(ui);
                task = work();
                // The continuation runs on the thread pool rather than through the queue, so it
                // can end the loop while the loop waits. Callbacks posted before it are still run,
                // because GetConsumingEnumerable empties the queue after CompleteAdding.
                task.ContinueWith(_ => ui._posted.CompleteAdding(), TaskScheduler.Default);
                foreach (var action in ui._posted.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(10)), "the UI thread is blocked");
            // The thread has ended by now, so GetResult does not wait; it rethrows any exception
            // from work without an AggregateException wrapper.
            return task.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Finds a loaded instance row by row id among the rows keyed by viewer id; it fails if no row,
    /// or more than one, has that id.
    /// </summary>
    static TreeGridRow Instance(TestApp app, string rowId) => app.HoopsViewerIdToRowDict.Values.Single(r => r.RowId == rowId);

    [Fact]
    public async Task SignInReusesTheClientAndRefusesNonMembers()
    {
        var app = await App(projectId: null);
        var client = await app.Login();
        Assert.NotNull(client);
        Assert.Same(client, await app.Login(autoLogin: true));
        // the first call on a UI thread signs in without blocking that thread
        Assert.Equal(2, UiThread.Run(async () => (await (await App(projectId: null)).GetProjects()).Count()));

        var refused = await App("eve@example.com", projectId: null);
        Assert.Null(await refused.Login());
        // After a refused sign-in, GetProjects is expected to throw the library's exception with
        // the underlying failure kept as its inner exception.
        var ex = await Assert.ThrowsAsync<AssembleDesktopException>(() => refused.GetProjects());
        Assert.NotNull(ex.InnerException);
    }

    [Fact]
    public async Task LogoutForgetsTheUserAndASecondCallReturnsEarly()
    {
        var app = await App(projectId: null);
        await app.Login();
        // Logout is expected to drop the client and set the stored user name to an empty string;
        // the second call must return without error.
        await app.Logout();
        Assert.Null(app.Client);
        Assert.Equal("", app._loginParams.UserName);
        await app.Logout();

        var again = await App(projectId: null);
        // A new app with the same site and user cannot auto sign in, because Logout removed the
        // remembered user.
        Assert.Null(await again.Login(autoLogin: true));
    }

    [Fact]
    public async Task ProjectsAreTheUsersAndSetProjectKeepsOrClearsCaches()
    {
        var app = await App(projectId: null);
        // Projects are filtered by membership: this user sees Tower and Depot, and bob sees only
        // Tower.
        Assert.Equal(new[] { "Tower", "Depot" }, (await app.GetProjects()).Select(p => p.ProjectName));
        Assert.Equal(new[] { "Tower" }, (await (await App("bob@example.com", projectId: null)).GetProjects()).Select(p => p.ProjectName));
        Assert.Throws<AssembleDesktopException>(() => app.SetProject(null));

        app.SetProject(new Project { Id = 1 });
        var views = await app.GetViews();
        Assert.True(await app.IsUserAuthorizedToPublish());
        // A project with the same id but another name counts as unchanged, so the cached view list
        // comes back as the same object. A different id clears it, and publishing rights then
        // follow the user's role in the new project.
        app.SetProject(new Project { Id = 1, ProjectName = "same id" });
        Assert.Same(views, await app.GetViews());

        app.SetProject(new Project { Id = 2 });
        Assert.Equal(new[] { "Depot slabs" }, (await app.GetViews()).Select(v => v.Name));
        Assert.False(await app.IsUserAuthorizedToPublish());
    }

    [Fact]
    public async Task SetViewFetchesTheViewAgainById()
    {
        var app = await App(view: null);
        var views = (await app.GetViews()).ToList();
        Assert.Equal(new[] { "By level", "Walls" }, views.Select(v => v.Name));
        await app.SetView(views[1]);
        // SetView fetches the view again by its id, so the stored view is a new object whose id,
        // 11, is that of "Walls".
        Assert.NotSame(views[1], app.GetView());
        Assert.Equal(11, app.GetView().Id);
        await Assert.ThrowsAsync<AssembleDesktopException>(() => app.SetView(null));
    }

    [Fact]
    public async Task PropertiesRenameTheActivityAndColumnsKeepModelProperties()
    {
        var app = await App();
        // The activity property is listed under _activityId, not under its raw id. The columns are
        // the three fixed ones followed by the view's model properties, Material and Area.
        var ids = (await app.GetProperties()).Select(p => p.Id).ToList();
        Assert.Contains(AssembleBase._activityId, ids);
        Assert.DoesNotContain("ActivityID3_AssembleProperty", ids);
        Assert.Equal(new[] { "AssembleName", "TakeoffQuantity", "TakeoffUnitAbbreviation", "Material", "Area" },
            (await app.GetColumns()).Select(c => c.Id));
    }

    [Fact]
    public async Task LoadViewNestsRowsByTreeLevel()
    {
        var (app, loaded) = await Loaded();
        // Six instances load, and their viewer ids are exactly the keys of the row lookup.
        Assert.Equal(6, loaded.ViewerIds.Count);
        Assert.Equal(loaded.ViewerIds, app.HoopsViewerIdToRowDict.Keys.ToHashSet());
        var groups = app.GetGrid().Cast<TreeGridNode>().ToList();
        Assert.Equal(new[] { "L1", "L2" }, groups.Select(g => g.Row[0]));
        var items = groups[0].Children.Cast<TreeGridNode>().ToList();
        Assert.Equal(new[] { "Wall", "Door", "Column" }, items.Select(i => i.Row[0]));
        Assert.Equal(new[] { "a1", "a2" }, items[0].Children.Select(r => r.RowId));
        Assert.All(items[0].Children, r => Assert.Same(items[0], r.Parent));
        // After the name come quantity 12.5, unit m2, Material Concrete and Area 12.50; the
        // numeric Area column gets two decimals, but the quantity does not.
        Assert.Equal(new[] { "12.5", "m2", "Concrete", "12.50" }, items[0].Children[0].Row.Skip(1));
        // a1 and s1 share a source id in different models
        Assert.NotEqual(Instance(app, "a1").AssembleId, Instance(app, "s1").AssembleId);

        // The "Walls" view yields a single top-level node holding all three wall instances.
        var (walls, _) = await Loaded("Walls");
        var wall = Assert.IsType<TreeGridNode>(Assert.Single(walls.GetGrid()));
        Assert.Equal(new[] { "a1", "a2", "a3" }, wall.Children.Select(r => r.RowId));

        // a view whose rules match nothing loads an empty grid
        var nothing = await App(view: "Walls");
        // Changing the cached view's rule changes what LoadView requests: no object has Category
        // Roof, so the site returns no rows and both the viewer ids and the grid are empty.
        nothing.GetView().VisibilityRules.Rules[0] = new Rule("Category", new[] { new Condition(Operator.EqualTo, "Roof") });
        Assert.Empty((await nothing.LoadView()).ViewerIds);
        Assert.Empty(nothing.GetGrid());
    }

    [Fact]
    public void CleanseRowDataStripsTypesRenamesTheActivityAndRejectsOtherKeys()
    {
        // The ":::type" suffix is stripped, the activity key is renamed and tree_level is kept, in
        // the same order. A key containing a dot throws.
        var clean = AssembleBase.CleanseRowData(new Dictionary<string, string>
            { ["Area:::numeric"] = "2", ["tree_level"] = "0", ["ActivityID3_AssembleProperty:::string"] = "A-1" });
        Assert.Equal(new[] { "Area", "tree_level", AssembleBase._activityId }, clean.Keys);
        Assert.Equal("A-1", clean[AssembleBase._activityId]);
        // Assert.Throws passes only for exactly Exception, not for a subclass of it.
        Assert.Throws<Exception>(() => AssembleBase.CleanseRowData(new Dictionary<string, string> { ["a.b"] = "" }));
    }

    [Fact]
    public async Task DetailsOfAViewerSelectedObject()
    {
        var (app, _) = await Loaded();
        // Details follow the model version's property order and list only the properties the
        // object has; s1 is a concrete column on L1.
        var details = await app.GetProperties(new HashSet<string> { Instance(app, "s1").AssembleId.HoopViewerId });
        Assert.Equal(new[] { "Level=L1", "Category=Column", "Material=Concrete" }, details.Properties.Select(p => $"{p.Id}={p.Value}"));
    }

    [Fact]
    public async Task PropertyValuesAreDistinctAndCached()
    {
        var app = await App();
        var values = await app.GetPropertyValues("Material");
        // Objects without a Material give the empty value. The second call is expected to return
        // the cached collection itself.
        Assert.Equal(new HashSet<string> { "", "Concrete", "Wood", "Brick" }, values.ToHashSet());
        Assert.Same(values, await app.GetPropertyValues("Material"));
    }

    [Fact]
    public async Task SelectByPropertiesGivesTheMatchingInstances()
    {
        var (app, _) = await Loaded();
        // Both rows must hold: Concrete on L1 selects a1, a2 and s1, which covers both models.
        var selected = await app.SelectByProperties(new[]
            { new PropertyRow("Material", "Material", "Concrete", false), new PropertyRow("Level", "Level", "L1", false) });
        Assert.Equal(new[] { "a1", "a2", "s1" }.Select(id => Instance(app, id).AssembleId).ToHashSet(), selected);
    }

    [Fact]
    public async Task SelectByRuleWithoutARuleUsesTheViewsRules()
    {
        var (app, loaded) = await Loaded();
        Assert.Equal(loaded.ViewerIds, (await app.SelectByRule(null)).Select(id => id.HoopViewerId).ToHashSet());
        // a given rule replaces the view's rules, which exclude furniture
        Assert.Single(await app.SelectByRule(PropertyRow.GetRule(new[] { new PropertyRow("Category", "Category", "Furniture", false) })));
    }

    [Fact]
    public void PropertyRowFormatsNumbersAndGetRuleBuildsConditionThenConstraints()
    {
        // A numeric 2.5 shows as 2.50, a numeric 3 stays 3 and a text 2.5 is unchanged.
        Assert.Equal(new[] { "2.50", "3", "2.5" }, new[]
            { new PropertyRow("a", "a", "2.5", true), new PropertyRow("b", "b", "3", true), new PropertyRow("c", "c", "2.5", false) }
            .Select(r => r.Value));

        Assert.Null(PropertyRow.GetRule(new PropertyRow[0]));
        // The first row becomes the rule's own property and condition, and each later row becomes
        // one constraint.
        var rule = PropertyRow.GetRule(new[] { new PropertyRow("Level", "Level", "L1", false), new PropertyRow("Area", "Area", "8", true) });
        Assert.Equal(("Level", "L1"), (rule.Property, rule.Conditions.Single().Value));
        var constraint = Assert.Single(rule.Constraints);
        Assert.Equal(("Area", "8"), (constraint.Property, constraint.Conditions.Single().Value));

        // The model group is named "Model" and is listed before its children.
        var group = new PropertyGroup(PropertyGroup._modelPropertyGroup);
        group.AddChild(new PropertyRow("Level", "Level", "L1", false));
        Assert.Equal(new[] { "Model", "Level" }, group.GetNodeAndDescendants().Select(r => r.Name));
    }

    [Fact]
    public async Task CloneRuleWithVisibilityRulesMergesIntoTheViewsRule()
    {
        var app = await App(view: "Walls");
        var rule = PropertyRow.GetRule(new[] { new PropertyRow("Level", "Level", "L1", false), new PropertyRow("Material", "Material", "Brick", false) });
        // The view's single Category rule takes the given rule's property, Level, and its
        // constraint, Material, as its own constraints. With null, the view's rule comes back with
        // no constraints.
        var merged = Assert.Single(app.Merge(rule));
        Assert.Equal("Category", merged.Property);
        Assert.Equal(new[] { "Level", "Material" }, merged.Constraints.Select(c => c.Property));
        Assert.Empty(Assert.Single(app.Merge(null)).Constraints);
    }

    [Fact]
    public async Task RowProcessorsSetVisibleAndTellTheViewer()
    {
        var (app, _) = await Loaded();
        var rows = new[] { Instance(app, "a1"), Instance(app, "s1") };
        var viewer = new HoopsViewControl();
        // Follows the processor protocol: filter the rows, collect their ids, then pass the ids to
        // the viewer.
        void Run(ITreeGridRowProcessor processor, HoopsViewControl vc)
        {
            var ids = new HashSet<AssembleId>();
            foreach (var row in rows.Where(processor.IncludeTreeGridRowForProcessing))
                processor.ProcessTreeGridRow(row, ids);
            processor.SetVisibility(vc, ids.Select(id => id.HoopViewerId).ToHashSet());
        }
        // Hiding clears Visible on both rows and hides their ids in the viewer; showing sets
        // Visible again and empties the viewer's hidden set.
        Run(new HideTreeGridRow(), viewer);
        Assert.All(rows, r => Assert.False(r.Visible));
        Assert.Equal(rows.Select(r => r.AssembleId.HoopViewerId).ToHashSet(), viewer.HiddenIds.ToHashSet());
        Run(new ShowTreeGridRow(), viewer);
        Assert.All(rows, r => Assert.True(r.Visible));
        Assert.Empty(viewer.HiddenIds);

        // Hiding with no viewer still changes the rows. The default processor then leaves them
        // hidden and hides nothing in the viewer.
        Run(new HideTreeGridRow(), null);
        Run(new DefaultTreeGridRowProcessor(), viewer);
        Assert.All(rows, r => Assert.False(r.Visible));
        Assert.Empty(viewer.HiddenIds);
    }

    [Fact]
    public async Task DisposeReleasesTheSemaphores()
    {
        var app = await App(projectId: null);
        app.Dispose();
        // After Dispose, Logout is expected to throw ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => app.Logout());
    }
}

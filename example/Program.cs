// Drives the library on a site data file: dotnet run --project example -- [site.json] [e-mail] [project] [view]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Desktop.Common.Models;
using Assemble.Desktop.Login.Models;
using Assemble.Desktop.ViewerControl;
using Assemble.Desktop.WpfControl.Models;

#pragma warning disable CS0618 // PropertyRow is marked obsolete, yet it is how the library selects by property

/// <summary>
/// Overrides only the app name; sign-in, project and view choice, grid loading, details and
/// selection are all inherited from AssembleBase.
/// </summary>
class ExampleApp : AssembleBase
{
    public override string GetAppName() => "Example";
}

static class Program
{
    /// <summary>
    /// The positional arguments are the site file, the user, the project name and the view name; a
    /// missing one falls back to a default or to the first project or view. Returns 1 when sign-in
    /// is refused and 0 after a full run. The order of calls matters: sign in, choose a project,
    /// choose a view, load it, then read columns and the grid.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        string site = args.Length > 0 ? args[0] : "stubs/site.json";
        string user = args.Length > 1 ? args[1] : "ann@example.com";
        using var app = new ExampleApp();
        // The site path is made absolute and turned into a file URI string, so the default
        // "stubs/site.json" resolves against the current directory.
        app.SetLoginParams(new LoginParams { URI = new Uri(Path.GetFullPath(site)).AbsoluteUri, UserName = user });
        // A null client means the user was refused, so nothing else is tried.
        if (await app.Login() == null)
        {
            Console.WriteLine($"Sign-in refused for {user}");
            return 1;
        }
        var projects = (await app.GetProjects()).ToList();
        Console.WriteLine("Projects: " + string.Join(", ", projects.Select(p => p.ProjectName)));
        // A project name that matches nothing makes First throw, so the run ends with an exception
        // rather than exit code 1.
        app.SetProject(args.Length > 2 ? projects.First(p => p.ProjectName == args[2]) : projects.First());
        var views = (await app.GetViews()).ToList();
        Console.WriteLine("Views: " + string.Join(", ", views.Select(v => v.Name)));
        await app.SetView(args.Length > 3 ? views.First(v => v.Name == args[3]) : views.First());

        // GetColumns and GetGrid below read what this load produced for the chosen view.
        var loaded = await app.LoadView();
        Console.WriteLine($"View {loaded.View.Name}: " + string.Join(" | ", (await app.GetColumns()).Select(c => c.Id)));
        var instances = new List<TreeGridRow>();
        foreach (var row in app.GetGrid())
            Print(row, instances);
        Console.WriteLine($"{loaded.ViewerIds.Count} viewer ids");
        Console.WriteLine("May publish: " + await app.IsUserAuthorizedToPublish());

        // Assumes the grid held at least one instance row; details are asked for by that row's
        // viewer id.
        var details = await app.GetProperties(new HashSet<string> { instances[0].AssembleId.HoopViewerId });
        Console.WriteLine($"Details of {instances[0].RowId}: " + string.Join(", ", details.Properties.Select(p => $"{p.Name}={p.Value}")));
        var first = details.Properties[0];
        // The row is built from the detail's own id, name, value and numeric flag, so it selects
        // the same value the object showed.
        var property = new PropertyRow(first.Id, first.Name, first.Value, first.IsNumeric);
        var selected = await app.SelectByProperties(new[] { property });
        Console.WriteLine($"{selected.Count} objects with {property.Name}={property.Value}");

        var hide = new HideTreeGridRow();
        var viewer = new HoopsViewControl();
        var hidden = new HashSet<AssembleId>();
        // Every instance outside the selection that the processor accepts adds its id to hidden;
        // SetVisibility then sends those ids to the viewer as strings.
        foreach (var row in instances.Where(r => !selected.Contains(r.AssembleId) && hide.IncludeTreeGridRowForProcessing(r)))
            hide.ProcessTreeGridRow(row, hidden);
        hide.SetVisibility(viewer, new HashSet<string>(hidden.Select(id => id.HoopViewerId)));
        Console.WriteLine($"Hidden: {instances.Count(r => !r.Visible)} rows, {viewer.HiddenIds.Count} viewer ids");
        await app.Logout();
        return 0;
    }

    /// <summary>Prints a row indented by its level and collects the instance rows.</summary>
    static void Print(TreeGridRow row, List<TreeGridRow> instances)
    {
        // Indents two spaces per tree level, so a level-2 row starts with four spaces.
        Console.WriteLine(new string(' ', 2 * row.RowLevel) + string.Join(" | ", row.Row));
        // Nodes recurse into their children, with null children treated as none; every other row
        // is an instance and is collected in depth-first order.
        if (row is TreeGridNode node)
            foreach (var child in node.Children ?? Enumerable.Empty<TreeGridRow>())
                Print(child, instances);
        else
            instances.Add(row);
    }
}

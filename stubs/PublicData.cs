// Stand-in for the site API's public data types: only the members the library and the stub site use.
using System;
using System.Collections.Generic;

namespace Assemble.Public.Data
{
    public enum PropertyType { Property }
}

namespace Assemble.Public.Exceptions
{
    /// <summary>Thrown by the site for an id it does not know.</summary>
    public class AssembleNotFoundException : Exception
    {
        public AssembleNotFoundException(string message) : base(message) { }
    }
}

namespace Assemble.Public.Data.Users
{
    public class UserRole
    {
        public string Role { get; set; }
    }
}

namespace Assemble.Public.Data.Projects
{
    using Assemble.Public.Data.Grid;

    public class Project
    {
        public int Id { get; set; }
        public string ProjectName { get; set; }
    }

    public class SelectedModel
    {
        public int ActiveVersionId { get; set; }
    }

    public class Grouping
    {
        public int Id { get; set; }
        public List<string> Properties { get; set; } = new List<string>();
    }

    public class FederatedView
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string Name { get; set; }
        public List<SelectedModel> SelectedModels { get; set; } = new List<SelectedModel>();
        public int? TakeoffGroupingId { get; set; }
        public Grouping Grouping { get; set; }
        public RuleSet VisibilityRules { get; set; } = new RuleSet();
        public List<FederatedColumn> AdditionalColumns { get; set; } = new List<FederatedColumn>();
    }

    public class RuleSet
    {
        public List<Rule> Rules { get; set; } = new List<Rule>();
    }

    public enum Operator { EqualTo }

    public class Condition
    {
        public Condition(Operator @operator, string value)
        {
            Operator = @operator;
            Value = value;
        }
        public Operator Operator { get; }
        public string Value { get; }
    }

    /// <summary>Matches an object whose value of Property meets every condition.</summary>
    public class Constraint
    {
        public Constraint(string property, Condition[] conditions)
        {
            Property = property;
            Conditions = conditions;
        }
        public string Property { get; }
        public Condition[] Conditions { get; }
        public int Count { get; set; }
        public bool IsExcluded { get; set; }
        public PropertyType PropertyType { get; set; }
    }

    /// <summary>A constraint that also needs each of its own constraints to match.</summary>
    public class Rule : Constraint
    {
        public Rule(string property, Condition[] conditions) : base(property, conditions) { }
        public List<Constraint> Constraints { get; set; } = new List<Constraint>();
        public bool MergeDisabled { get; set; }
        public string TargetId { get; set; }
        public int? VersionId { get; set; }
    }

    public class Property
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}

namespace Assemble.Public.Data.Grid
{
    using Assemble.Public.Data.Projects;

    public class FederatedColumn
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }

    public class GridDataRequest
    {
        public List<int> VersionIds { get; set; }
        public int? GroupingId { get; set; }
        public RuleSet RuleSet { get; set; }
        public int ExpandLevel { get; set; }
        public List<FederatedColumn> AdditionalColumns { get; set; }
    }

    public class GridDataSlim
    {
        /// <summary>Null when no object is kept.</summary>
        public List<Dictionary<string, string>> Rows { get; set; }
    }
}

namespace Assemble.Public.Data.Details
{
    public class DetailsRequest
    {
        public int[] VersionIds { get; set; }
        public int? GroupingId { get; set; }
        public List<string> SelectedRowIds { get; set; }
        public List<int> SelectedRowLevels { get; set; }
    }

    public class DetailProperty
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsNumeric { get; set; }
    }

    public class Details
    {
        public List<DetailProperty> Properties { get; set; } = new List<DetailProperty>();
    }
}

/*
 * Models a tree of named property values that can be flattened into a list and turned into
 * equality rules. The constructor may reformat a numeric value. GetRule walks the selected rows in
 * order. The first row creates the rule from its own equality condition, and each later row
 * appends a constraint to that same rule.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Assemble.Desktop.WpfControl.Models {
    [System.Obsolete("Not used anymore, incorporated into PropertyPanelUserControl.")]
    public class PropertyRow {
        public ObservableCollection<PropertyRow> Children { get; set; }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Value { get; private set; }
        public bool IsNumeric { get; private set; }

        public PropertyRow(string id, string name, string value, bool? isNumeric) {
            Id = id;
            Name = name;
            // A null flag counts as non-numeric.
            IsNumeric = isNumeric ?? false;
            if (IsNumeric) {
                // Only non-integer decimals are reformatted. For example, "42" stays "42", while
                // "3.14159" becomes a fixed-point string such as "3.14", with the digit count and
                // separator set by the current culture. Text that parses as neither is kept as
                // given.
                if (!Int32.TryParse(value, out int i) && decimal.TryParse(value, out decimal d)) {
                    Value = d.ToString("F");
                    return;
                }
            }
            Value = value;
        }

        /// <summary>
        /// The walk is pre-order: this row comes first, then each child's subtree in collection
        /// order.
        /// </summary>
        public IEnumerable<PropertyRow> GetNodeAndDescendants() {
            List<PropertyRow> rows = new List<PropertyRow> { this };
            if (Children != null) {
                rows.AddRange(Children.SelectMany(child => child.GetNodeAndDescendants()));
            }
            return rows;
        }

        public static Public.Data.Projects.Rule GetRule(IEnumerable<PropertyRow> selectedProps) {

            // With empty input the loop never runs, so null is returned.
            Public.Data.Projects.Rule rule = null;
            foreach (PropertyRow pr in selectedProps) {
                if (rule == null) {
                    pr.AddCondition(out rule);
                }
                else {
                    pr.AddConstraint(rule);
                }
            }
            return rule;
        }

        public void AddCondition(out Public.Data.Projects.Rule rule) {
            List<Public.Data.Projects.Condition> conditions = new List<Public.Data.Projects.Condition>();
            conditions.Add(new Public.Data.Projects.Condition(Public.Data.Projects.Operator.EqualTo, Value));
            // The rule is keyed by this row's Id, with one condition requiring equality to Value.
            rule = new Public.Data.Projects.Rule(Id, conditions.ToArray()) { PropertyType = Public.Data.PropertyType.Property };
        }

        public void AddConstraint(Public.Data.Projects.Rule rule) {
            List<Public.Data.Projects.Condition> conditions = new List<Public.Data.Projects.Condition>();
            conditions.Add(new Public.Data.Projects.Condition(Public.Data.Projects.Operator.EqualTo, Value));

            // The constraint has the same shape as a condition but is appended to an existing rule
            // instead of creating one.
            rule.Constraints.Add(new Public.Data.Projects.Constraint(Id, conditions.ToArray()) { PropertyType = Public.Data.PropertyType.Property });
        }
    }
}

/*
 * Defines a named header row that holds other property rows beneath it, and static strings for the
 * group names Assemble, Model, Type, Numeric and Misc.
 */
using System.Collections.ObjectModel;

namespace Assemble.Desktop.WpfControl.Models {
    [System.Obsolete("Not used anymore, incorporated into PropertyPanelUserControl.")]
    public class PropertyGroup : PropertyRow {
        public static string _assemblePropertyGroup = "Assemble";
        public static string _modelPropertyGroup = "Model";
        public static string _typePropertyGroup = "Type";
        public static string _numericPropertyGroup = "Numeric";
        public static string _miscPropertyGroup = "Misc";

        /// <summary>
        /// The base gets an empty id and value and a false numeric flag, so a group carries only
        /// its name.
        /// </summary>
        public PropertyGroup(string name) : base("", name, "", false) { }

        public void AddChild(PropertyRow row) {
            // Children stays null until the first child is added.
            if (Children == null) {
                Children = new ObservableCollection<PropertyRow>();
            }
            Children.Add(row);
        }
    }
}

/*
 * Represents a grid row that groups other rows under a tree node. The node has no id of its own.
 * Its children are kept in an observable collection that is only created when the first row is
 * added through AddChild.
 */
using Assemble.Desktop.Common.Models;
using Assemble.Public.Data;
using Assemble.Public.Data.Grid;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Assemble.Desktop.WpfControl.Models {
    /// <summary>
    /// Represents a Grid Row in the federated display for a Tree node in the spatial library.
    /// </summary>
    public class TreeGridNode : TreeGridRow {
        private ObservableCollection<TreeGridRow> _children;
        public ObservableCollection<TreeGridRow> Children { get => _children; private set => _children = value; }

        public TreeGridNode(Dictionary<string, string> row, List<FederatedColumn> gridColumns, TreeGridNode parent) : base(row, gridColumns, parent) { }

        /// <summary>
        /// A node stands for a group rather than an item, so any request for its id throws instead
        /// of returning one.
        /// </summary>
        protected override AssembleId GetAssembleId() {
            throw new Exception("Request for ID for TreeNode invalid");
        }

        public void AddChild(TreeGridRow tgr) {
            // Children reads null until a child has been added.
            if (_children == null) {
                _children = new ObservableCollection<TreeGridRow>();
            }
            _children.Add(tgr);
        }
    }
}

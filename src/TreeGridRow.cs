/*
 * Holds one row of a tree grid built from a dictionary keyed by column id. The constructor reads
 * the row id and tree level, copies the listed columns' values in order and keeps the parent node.
 * The AssembleId is built only when a view is given, and subclasses may override how it is
 * returned.
 */
using Assemble.Desktop.Common.Models;
using Assemble.Public.Data.Grid;
using Assemble.Public.Data.Projects;
using System.Collections.Generic;
using System.ComponentModel;

namespace Assemble.Desktop.WpfControl.Models {
    public class TreeGridRow : INotifyPropertyChanged {

        public const string _rowId = "Id";
        private const string _modelVersionId = "ModelVersionId";
        public const string _treeLevel = "tree_level";

        //primaryKey
        protected AssembleId _assembleId;

        //data
        public List<string> Row { get; private set; }

        //value getters
        public AssembleId AssembleId { get { return GetAssembleId(); } }
        public int RowLevel { get; private set; }
        public string RowId { get; private set; }

        //controls
        public TreeGridNode Parent { get; private set; }// null for root

        public bool Visible { get; set; }

        public TreeGridRow(Dictionary<string, string> row, List<FederatedColumn> gridColumns, TreeGridNode parent, FederatedView view = null) {
            Visible = true;
            this.RowId = row[_rowId];
            // int.Parse throws if the level value is not an integer, and a missing key throws
            // KeyNotFoundException.
            this.RowLevel = int.Parse(row[_treeLevel]);

            if(view != null) {
                // Without a view, _assembleId stays unset.
                SetAssembleId(row, view);
            }


            this.Row = new List<string>();
            // Row index i matches gridColumns[i], and any column id absent from the dictionary
            // throws.
            gridColumns.ForEach(gc => {
                Row.Add(row[gc.Id]);
            });

            this.Parent = parent;

        }

        protected virtual AssembleId GetAssembleId() {
            return _assembleId;
        }
        protected void SetAssembleId(Dictionary<string, string> row, FederatedView view) {
            this._assembleId = new AssembleId(row,  view);
        }

        private event PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Handlers are stored on a private delegate so that only OnPropertyChanged raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }

        protected void OnPropertyChanged(string name) {
            _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    
}

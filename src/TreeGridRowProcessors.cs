/*
 * Defines strategies for a pass over grid rows. IncludeTreeGridRowForProcessing decides whether a
 * row is taken, ProcessTreeGridRow updates the row and records its id in a shared set, and
 * SetVisibility applies the collected viewer ids to the view control. The default processor leaves
 * row flags unchanged, while the show and hide variants set each row's Visible flag to match the
 * viewer state they apply.
 */
using Assemble.Desktop.ViewerControl;
using Assemble.Desktop.Common.Models;
using System.Collections.Generic;

namespace Assemble.Desktop.WpfControl.Models {
    public interface ITreeGridRowProcessor {
        /// <summary>
        /// Since processedItems is a set, an id added twice is kept once.
        /// </summary>
        void ProcessTreeGridRow(TreeGridRow tgr, HashSet<AssembleId> processedItems);
        void SetVisibility(HoopsViewControl vc, HashSet<string> viewerIds);
        bool IncludeTreeGridRowForProcessing(TreeGridRow tgr);
    }

    public class DefaultTreeGridRowProcessor : ITreeGridRowProcessor {
        public bool IncludeTreeGridRowForProcessing(TreeGridRow tgr) => true;

        public void ProcessTreeGridRow(TreeGridRow tgr, HashSet<AssembleId> processedItems) {
            processedItems.Add(tgr.AssembleId);
        }

        /// <summary>
        /// A null view control makes this call do nothing.
        /// </summary>
        public void SetVisibility(HoopsViewControl vc, HashSet<string> viewerIds) => vc?.SetVisibility(viewerIds, true);
    }

    public class ShowTreeGridRow : ITreeGridRowProcessor {
        /// <summary>
        /// Unlike the default processor's filter, this one is virtual, so a subclass can exclude
        /// rows.
        /// </summary>
        public virtual bool IncludeTreeGridRowForProcessing(TreeGridRow tgr) => true;

        public void ProcessTreeGridRow(TreeGridRow tgr, HashSet<AssembleId> processedItems) {
            tgr.Visible = true;
            processedItems.Add(tgr.AssembleId);
        }

        public void SetVisibility(HoopsViewControl vc, HashSet<string> viewerIds) => vc?.SetVisibility(viewerIds, true);
    }

    public class HideTreeGridRow : ITreeGridRowProcessor {
        public virtual bool IncludeTreeGridRowForProcessing(TreeGridRow tgr) => true;

        public void ProcessTreeGridRow(TreeGridRow tgr, HashSet<AssembleId> processedItems) {
            tgr.Visible = false;
            processedItems.Add(tgr.AssembleId);
        }

        public void SetVisibility(HoopsViewControl vc, HashSet<string> viewerIds) => vc?.SetVisibility(viewerIds, false);
    }
}

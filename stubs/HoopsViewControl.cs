// Stand-in for the 3D viewer control: no rendering, it only keeps which viewer ids are hidden.
using System.Collections.Generic;

namespace Assemble.Desktop.ViewerControl
{
    public class HoopsViewControl
    {
        readonly HashSet<string> _hiddenIds = new HashSet<string>();

        public IReadOnlyCollection<string> HiddenIds => _hiddenIds;

        public void SetVisibility(HashSet<string> ids, bool visible)
        {
            if (visible)
                _hiddenIds.ExceptWith(ids);
            else
                _hiddenIds.UnionWith(ids);
        }
    }
}

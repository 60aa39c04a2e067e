using Galdezo.API.Common;
using Galdezo.Config;
using Galdezo.Deploy;
using System.Collections.Generic;

namespace Galdezo.Agent.Tasks
{
    public class PackageIconsTask : TaskHandler
    {
        internal PackageIconsTask(al context, Progress progress = null) : base(context, progress)
        {
        }

        internal override void __naa52cd823b66ae2f51565341()
        {
            if (Configuration.NativeIcons.Primary && !uf.vd)
            {
                return;
            }
            ICollection<s> items = uf.vg.hq();
            List<PackageIcon> list = new List<PackageIcon>(items.Count);
            foreach (s item in items)
            {
                if (!item.tr || (!item.uc.ti && !item.uc.tk && !item.uc.tj))
                {
                    continue;
                }
                string icon = item.ts.HasValue ? uf.ve.vc.co(uf, item.ts.Value) : null;
                list.Add(new Galdezo.Deploy.PackageIcon(item.tl)
                {
                    Name = item.tp,
                    Icon = icon,
                    Desktop = item.uc.ti,
                    StartMenu = item.uc.tj,
                    TaskBar = item.uc.tk
                });
            }
            if (list.Count > 0)
            {
                Shortcut.EnableTaskbarPinSupport();
                uf.vj.UpdateIcons(list);
            }
        }
    }
}

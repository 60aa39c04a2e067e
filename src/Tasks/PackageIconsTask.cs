/*
 * Builds icon placements for the enabled workspace items and passes them to the user icon manager.
 * It does nothing when native icons are primary and client preferences are off.
 */
using Galdezo.API.Common;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using System.Collections.Generic;

namespace Galdezo.Agent.Tasks
{
    public class PackageIconsTask : TaskHandler
    {
        internal PackageIconsTask(ZoneContext context, Progress progress = null) : base(context, progress)
        {
        }

        internal override void Handle()
        {
            if (Configuration.NativeIcons.Primary && !Context.ClientPreferences)
            {
                return;
            }
            ICollection<WorkspaceItem> items = Context.WorkspaceManager.List();
            List<PackageIcon> list = new List<PackageIcon>(items.Count);
            foreach (WorkspaceItem item in items)
            {
                // Items that are disabled, or that have none of the desktop, taskbar and
                // start-menu placements, are skipped.
                if (!item.Enabled || (!item.Icons.Desktop && !item.Icons.Taskbar && !item.Icons.StartMenu))
                {
                    continue;
                }
                // Without a ts value the icon is null, and the item is still added to the list.
                string icon = item.ts.HasValue ? Context.Zone.Contents.co(Context, item.ts.Value) : null;
                list.Add(new Galdezo.Deploy.PackageIcon(item.ID)
                {
                    Name = item.Name,
                    Icon = icon,
                    Desktop = item.Icons.Desktop,
                    StartMenu = item.Icons.StartMenu,
                    TaskBar = item.Icons.Taskbar
                });
            }
            // Taskbar pin support is enabled and icons are updated only when at least one item
            // qualified.
            if (list.Count > 0)
            {
                Shortcut.EnableTaskbarPinSupport();
                Context.UserIconManager.UpdateIcons(list);
            }
        }
    }
}

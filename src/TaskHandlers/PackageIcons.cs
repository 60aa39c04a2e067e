/*
 * Collects the desktop, taskbar and start-menu icon settings of enabled workspace items and passes
 * them in one batch to the user icon manager. Each item's icon resource is first converted with
 * ToIcon. If that conversion fails or throws, the failure is logged and the item is still sent
 * with a null icon. If any item asks for a taskbar icon, pin support is enabled before the update.
 * Failures in pin support and in the update itself are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceProcess;
using Galdezo.Agent;
using Galdezo.Agent.BLL;
using Galdezo.Agent.DAL;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Agent.Extensions;
using Galdezo.Logger;

namespace Galdezo.Agent.TaskHandlers
{
    public class PackageIcons : TaskHandler
    {
        internal PackageIcons(ZoneContext context, Progress progess = null) : base(context, progess)
        {
        }

        internal override void Handle()
        {
            // When native icons are primary, the handler does nothing unless the client
            // preferences flag is set.
            if (Configuration.NativeIcons.Primary)
            {
                if (!this.Context.ClientPreferences)
                {
                    return;
                }
            }

            IEnumerable<WorkspaceItem> items = this.Context.WorkspaceManager.List(this.Context);
            List<PackageIcon> icons = new List<PackageIcon>();
            Boolean taskbar = false;

            foreach (WorkspaceItem item in items)
            {
                if (!item.Enabled)
                {
                    continue;
                }

                // Items that want no placement at all are left out of the list entirely.
                if (!item.Icons.Desktop && !item.Icons.Taskbar && !item.Icons.StartMenu)
                {
                    continue;
                }

                // Stays null when the item has no icon resource or its conversion fails.
                String icon = null;

                if (item.Icon != null)
                {
                    try
                    {
                        icon = item.Icon.ToIcon(this.Context);
                        if (icon == null)
                        {
                            LogManager.Write(LogLevel.Error, "Failed to load icon resource: {0}, package-guid: {1}", item.ID, item.Icon.ID);
                        }
                    }

                    catch (Exception e)
                    {
                        LogManager.Write(LogLevel.Error, "Exception while updating icon resource: {0}, package-guid: {1}, e: {2}", item.ID, item.Icon.ID, e);
                    }
                }

                icons.Add(new PackageIcon(item.ID)
                {
                    Name = item.Name,
                    Icon = icon,
                    Desktop = item.Icons.Desktop,
                    StartMenu = item.Icons.StartMenu,
                    TaskBar = item.Icons.Taskbar
                });

                // Records that at least one item wants the taskbar, so pin support is enabled once
                // after the loop rather than once per item.
                if (item.Icons.Taskbar == true && taskbar == false)
                {
                    taskbar = true;
                }
            }
            
            if (taskbar == true)
            {
                try
                {
                    Shortcut.EnableTaskbarPinSupport();
                }

                catch (Exception e)
                {
                    LogManager.Write(LogLevel.Error, "EnableTaskbarPinSupport Failed, Exception: '{0}'", e.ToString());
                }
            }

            try
            {
                // Called even when no item qualified, in which case the list is empty.
                this.Context.UserIconManager.UpdateIcons(icons);
            }

            catch (Exception e)
            {
                LogManager.Write(LogLevel.Error, "UpdateIcons failed with exception: '{0}'", e.ToString());
            }
        }
    }
}

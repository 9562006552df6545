/*
 * Shows the program's icon in the notification area: the constructor creates a NotifyIcon, Display
 * gives it the application icon, tooltip text and a context menu and makes it visible, and Dispose
 * removes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SystemTrayApp
{
    class ProcessIcon : IDisposable
    {
        NotifyIcon ni;

        public ProcessIcon()
        {
            ni = new NotifyIcon();
        }

        public void Display()
        {
            ni.Icon = SystemIcons.Application;
            ni.Text = "GMS Aztec Remote Server";
            ni.Visible = true;

            // Attach the context menu.
            ni.ContextMenuStrip = new ContextMenus().Create();
        }

        public void Dispose()
        {
            // Remove the icon from the notification area.
            ni.Dispose();
        }
    }
}

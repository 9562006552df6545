/*
 * Builds the tray icon's context menu with a Test Acquire item, a separator and an Exit item, and
 * handles their clicks.
 */
using System;
using System.Windows.Forms;

namespace SystemTrayApp
{
    class ContextMenus
    {
        public ContextMenuStrip Create()
        {
            // Add the default menu options.
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem item;
            ToolStripSeparator sep;

            // Test acquire.
            item = new ToolStripMenuItem();
            item.Text = "Test Acquire";
            item.Click += new EventHandler(Test_Acquire);
            menu.Items.Add(item);

            // Separator.
            sep = new ToolStripSeparator();
            menu.Items.Add(sep);
         
            // Exit.
            item = new ToolStripMenuItem();
            item.Text = "Exit";
            item.Click += new System.EventHandler(Exit_Click);
            menu.Items.Add(item);

            return menu;
        }

        void Test_Acquire(object sender, EventArgs e)
        {
            // This runs on the UI thread, so the menu waits until the connection attempt returns.
            AztecControl.TestAcquire();
         }

        /// <summary>
        /// Stops the TCP server first and ignores any exception, so the listener thread can end.
        /// Application.Exit then ends the message loop started in Main.
        /// </summary>
        void Exit_Click(object sender, EventArgs e)
        {
            try
            {
                Program.threadServer.StopServer();
            }
            catch
            {
            }
            finally
            {
            }

            Application.Exit();
        }
    }
}

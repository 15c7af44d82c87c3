/*
 * Wraps a context menu shown from a notify icon: callers add items by position and text, and one
 * event reports the clicked item's position and text, read back from each item's Tag.
 */
using System;
using System.Windows.Forms;

namespace EposServer
{
    public class MenuStripEx
    {
        public delegate void MenuStripItemClickedEventHandler(object sender, MenuStripExEventArgs e);

        public event MenuStripItemClickedEventHandler MenuStripItemClicked;

        public class MenuStripExEventArgs : EventArgs
        {
            public int MenuItemPos { get; set; }

            public string MenuItemText { get; set; } = "";
        }

        private ContextMenuStrip m_objPopupMenu = new ContextMenuStrip();

        public void AddMenuItem(int pos, string text)
        {
            ToolStripItem item = m_objPopupMenu.Items.Add(text);
            // Stored so the click handler can report it; EnableItem indexes the collection
            // instead, so both match only if positions are added in order from zero.
            item.Tag = pos;
            item.Click += MenuItem_Click;
        }

        public void EnableItem(int pos, bool isEnabled)
        {
            try
            {
                // Any exception, such as an index out of range, is swallowed and the call does
                // nothing.
                m_objPopupMenu.Items[pos].Enabled = isEnabled;
            }
            catch
            {
            }
        }

        public void ClearItems()
        {
            m_objPopupMenu.Items.Clear();
        }

        private void MenuItem_Click(object? sender, EventArgs e)
        {
            int itemPos = 0;
            string itemText = "";
            if (sender is not null)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                itemPos = (int)item.Tag;
                itemText = item.Text;

                MenuStripItemClicked(this, new MenuStripExEventArgs() { MenuItemPos = itemPos, MenuItemText = itemText });
            }
        }

        public void SetNotifyIcon(NotifyIcon icon)
        {
            icon.ContextMenuStrip = m_objPopupMenu;
        }
    }
}

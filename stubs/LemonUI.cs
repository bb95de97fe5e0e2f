// Small working replacement of LemonUI's menus: worked by the frame's controls and drawn as text lines
// on the host's screen (Host.cs). Only what the script uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using LemonUI.Elements;
using LemonUI.Menus;

namespace LemonUI
{
    public class ObjectPool
    {
        private readonly List<NativeMenu> menus = new List<NativeMenu>();

        public void Add(NativeMenu menu) => menus.Add(menu);

        /// <summary>
        /// The menus visible at the start take the frame's controls; a menu that one of them opens
        /// takes controls from the next frame on. Then every visible menu is drawn.
        /// </summary>
        public void Process()
        {
            foreach (NativeMenu menu in menus.Where(menu => menu.Visible).ToList())
            {
                menu.ProcessControls();
            }
            foreach (NativeMenu menu in menus.Where(menu => menu.Visible))
            {
                menu.Draw();
            }
        }
    }
}

namespace LemonUI.Elements
{
    public class ScaledRectangle
    {
        public Color Color { get; set; }
    }
}

namespace LemonUI.Menus
{
    public class NativeMenu
    {
        private readonly List<NativeItem> items = new List<NativeItem>();
        private int index;
        private NativeMenu parent;

        public NativeMenu(string title) : this(title, string.Empty)
        {
        }

        public NativeMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        public string Title { get; }

        public string Subtitle { get; }

        public ScaledRectangle Banner { get; } = new ScaledRectangle();

        public bool Visible { get; set; }

        public void Add(NativeItem item) => items.Add(item);

        public void AddSubMenu(NativeMenu menu)
        {
            menu.parent = this;
            Add(new NativeSubmenuItem(menu));
        }

        internal void ProcessControls()
        {
            if (items.Count == 0)
            {
                return;
            }
            NativeItem current = items[index];
            if (Game.IsControlJustPressed(Control.FrontendUp))
            {
                index = (index + items.Count - 1) % items.Count;
            }
            else if (Game.IsControlJustPressed(Control.FrontendDown))
            {
                index = (index + 1) % items.Count;
            }
            else if (Game.IsControlJustPressed(Control.FrontendLeft))
            {
                (current as NativeListItem)?.Move(-1);
            }
            else if (Game.IsControlJustPressed(Control.FrontendRight))
            {
                (current as NativeListItem)?.Move(1);
            }
            else if (Game.IsControlJustPressed(Control.FrontendAccept) && current.Enabled)
            {
                current.Activate(this);
            }
            else if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                Visible = false;
                if (parent != null)
                {
                    parent.Visible = true;
                }
            }
        }

        internal void Draw()
        {
            Host.Draw("menu " + Title + (Subtitle.Length > 0 ? " / " + Subtitle : string.Empty));
            for (int i = 0; i < items.Count; i++)
            {
                Host.Draw((i == index ? "> " : "  ") + items[i].Title + items[i].ValueText + (items[i].Enabled ? string.Empty : " (disabled)"));
            }
        }
    }

    public class NativeItem
    {
        public NativeItem(string title)
        {
            Title = title;
        }

        public string Title { get; set; }

        /// <summary>
        /// The description is kept but never drawn here, unlike LemonUI, which shows the selected
        /// item's description below the menu.
        /// </summary>
        public string Description { get; set; }

        public bool Enabled { get; set; } = true;

        public event EventHandler Activated;

        internal virtual string ValueText => string.Empty;

        internal virtual void Activate(NativeMenu menu) => Activated?.Invoke(this, EventArgs.Empty);
    }

    public class NativeSubmenuItem : NativeItem
    {
        private readonly NativeMenu menu;

        internal NativeSubmenuItem(NativeMenu menu) : base(menu.Title)
        {
            this.menu = menu;
        }

        internal override void Activate(NativeMenu parent)
        {
            parent.Visible = false;
            menu.Visible = true;
        }
    }

    public abstract class NativeListItem : NativeItem
    {
        protected NativeListItem(string title) : base(title)
        {
        }

        internal abstract void Move(int step);
    }

    public class NativeListItem<T> : NativeListItem
    {
        private readonly T[] items;

        public NativeListItem(string title, params T[] items) : base(title)
        {
            this.items = items;
        }

        public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

        public int SelectedIndex { get; set; }

        public T SelectedItem => items[SelectedIndex];

        internal override string ValueText => " < " + SelectedItem + " >";

        internal override void Move(int step)
        {
            SelectedIndex = (SelectedIndex + step + items.Length) % items.Length;
            // The event arguments carry nothing here, unlike LemonUI, whose arguments give the
            // newly selected item, its index and the direction of the change.
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>());
        }
    }

    public class ItemChangedEventArgs<T> : EventArgs
    {
    }
}

// Stands in for the VSTO ribbon model (Microsoft.Office.Tools.Ribbon): ribbons, their factory and controls, held in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public enum RibbonBoxStyle { Horizontal, Vertical }

    public interface IRibbonExtension
    {
    }

    public class RibbonUIEventArgs : EventArgs
    {
        public IRibbonUI RibbonUI { get; internal set; }
    }

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControl Control { get; internal set; }
    }

    /// <summary>
    /// Unlike Office's IRibbonUI, ActivateTab only records the id and Invalidate only counts calls;
    /// no ribbon is redrawn and no callback is queried again.
    /// </summary>
    public sealed class RibbonUIState : IRibbonUI
    {
        public string ActiveTab { get; private set; }
        public int Invalidations { get; private set; }
        public void ActivateTab(string ControlID) => ActiveTab = ControlID;
        public void Invalidate() => Invalidations++;
    }

    /// <summary>
    /// Creates only these eight kinds of control, where the VSTO factory also creates galleries,
    /// menus, check boxes, edit boxes and others.
    /// </summary>
    public class RibbonFactory
    {
        internal readonly List<IRibbonExtension> Ribbons = new List<IRibbonExtension>();

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonBox CreateRibbonBox() => new RibbonBox();
        public RibbonDropDown CreateRibbonDropDown() => new RibbonDropDown();
        public RibbonDropDownItem CreateRibbonDropDownItem() => new RibbonDropDownItem();
        public RibbonSeparator CreateRibbonSeparator() => new RibbonSeparator();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
    }

    public class RibbonBase : Component, IRibbonExtension
    {
        private IList<RibbonTab> _tabs;
        private int _suspended;

        public RibbonBase() => Factory = new RibbonFactory();
        public RibbonBase(RibbonFactory factory) => Factory = factory;

        public event RibbonUIEventHandler Load;

        public RibbonFactory Factory { get; }
        public IList<RibbonTab> Tabs => _tabs ?? (_tabs = new RibbonComponentCollection<RibbonTab>(this));
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public IRibbonUI RibbonUI { get; private set; }

        public void SuspendLayout() => _suspended++;
        public void ResumeLayout(bool performLayout) => (--_suspended == 0 && performLayout ? RibbonUI : null)?.Invalidate();
        public void PerformLayout() => (_suspended == 0 ? RibbonUI : null)?.Invalidate();

        internal void OnLoad()
        {
            RibbonUI = new RibbonUIState();
            Load?.Invoke(this, new RibbonUIEventArgs { RibbonUI = RibbonUI });
        }
    }

    public class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;

        protected RibbonCollectionBase(RibbonFactory factory) => _factory = factory;

        public IList<IRibbonExtension> Base => _factory.Ribbons;
        public T GetRibbon<T>() => Base.OfType<T>().FirstOrDefault();
    }

    internal sealed class RibbonComponentCollection<T> : Collection<T> where T : RibbonComponent
    {
        private readonly object _owner;

        internal RibbonComponentCollection(object owner) => _owner = owner;

        protected override void InsertItem(int index, T item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            item.Parent = _owner;
            base.SetItem(index, item);
        }
    }

    public abstract class RibbonComponent
    {
        internal object Parent;
        private int _suspended;

        public string Name { get; set; }
        public object Tag { get; set; }
        public IRibbonUI RibbonUI => Parent is RibbonBase ribbon ? ribbon.RibbonUI : (Parent as RibbonComponent)?.RibbonUI;

        public void SuspendLayout() => _suspended++;
        public void ResumeLayout(bool performLayout) => (--_suspended == 0 && performLayout ? RibbonUI : null)?.Invalidate();
        public void PerformLayout() => (_suspended == 0 ? RibbonUI : null)?.Invalidate();
    }

    public abstract class RibbonControl : RibbonComponent
    {
        public string Label { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        internal bool Usable => Enabled && Visible && (Parent as RibbonControl)?.Usable != false;

        internal bool Perform(Action change, RibbonControlEventHandler handler)
        {
            if (!Usable)
            {
                return false;
            }
            change?.Invoke();
            handler?.Invoke(this, new RibbonControlEventArgs { Control = this });
            return true;
        }
    }

    public sealed class RibbonTab : RibbonControl
    {
        public RibbonTab() => Groups = new RibbonComponentCollection<RibbonGroup>(this);

        public IList<RibbonGroup> Groups { get; }
    }

    public sealed class RibbonGroup : RibbonControl
    {
        public RibbonGroup() => Items = new RibbonComponentCollection<RibbonControl>(this);

        public IList<RibbonControl> Items { get; }
    }

    public sealed class RibbonBox : RibbonControl
    {
        public RibbonBox() => Items = new RibbonComponentCollection<RibbonControl>(this);

        public RibbonBoxStyle BoxStyle { get; set; }
        public IList<RibbonControl> Items { get; }
    }

    public sealed class RibbonSeparator : RibbonControl
    {
    }

    public sealed class RibbonDropDownItem : RibbonComponent
    {
        public string Label { get; set; }
    }

    public sealed class RibbonDropDown : RibbonControl
    {
        private int _selected;

        public RibbonDropDown() => Items = new RibbonComponentCollection<RibbonDropDownItem>(this);

        public event RibbonControlEventHandler SelectionChanged;

        public string SizeString { get; set; }
        public IList<RibbonDropDownItem> Items { get; }

        public int SelectedItemIndex
        {
            get => _selected < Items.Count ? _selected : 0;
            set => _selected = value >= 0 && (value < Items.Count || value == 0) ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }

        public RibbonDropDownItem SelectedItem
        {
            get => Items.Count > 0 ? Items[SelectedItemIndex] : null;
            set => SelectedItemIndex = Items.IndexOf(value) is int index && index >= 0 ? index : throw new ArgumentException("The item is not in " + Name + ".");
        }

        public bool PerformSelect(int index) => Perform(() => SelectedItemIndex = index, SelectionChanged);
    }

    public class RibbonButton : RibbonControl
    {
        public event RibbonControlEventHandler Click;

        public RibbonControlSize ControlSize { get; set; }
        public Image Image { get; set; }
        public bool ShowImage { get; set; }
        public string Description { get; set; }

        public bool PerformClick() => Perform(this is RibbonToggleButton toggle ? () => toggle.Checked = !toggle.Checked : (Action)null, Click);
    }

    public sealed class RibbonToggleButton : RibbonButton
    {
        public bool Checked { get; set; }
    }
}

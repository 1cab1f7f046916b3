// Stands in for Office Core (office.dll): document properties, context-menu command bars, language settings, ribbon UI, enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Core
{
    public enum MsoDocProperties { msoPropertyTypeString = 4 }
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionRight = 2 }
    public enum MsoControlType { msoControlButton = 1 }
    public enum MsoButtonStyle { msoButtonIconAndCaption = 3 }
    public enum MsoTriState { msoFalse = 0, msoCTrue = 1 }
    public enum MsoAppLanguageID { msoLanguageIDUI = 2 }
    public enum RibbonControlSize { RibbonControlSizeRegular = 0, RibbonControlSizeLarge = 1 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public interface IRibbonUI
    {
        void ActivateTab(string ControlID);
        void Invalidate();
    }

    internal static class Lookup
    {
        internal static T Pick<T>(IEnumerable<T> items, object index, Func<T, string> name) => index is string key
            ? items.FirstOrDefault(i => string.Equals(name(i), key, StringComparison.OrdinalIgnoreCase)) : items.ElementAtOrDefault(Convert.ToInt32(index) - 1);
    }

    public class DocumentProperties : IEnumerable<DocumentProperty>
    {
        internal readonly List<DocumentProperty> Items = new List<DocumentProperty>();

        internal DocumentProperties(object parent) => Parent = parent;

        public dynamic Parent { get; }
        public int Count => Items.Count;
        public DocumentProperty this[object Index] => Lookup.Pick(Items, Index, p => p.Name) ?? throw new ArgumentException("No document property " + Index + ".");
        public IEnumerator<DocumentProperty> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public DocumentProperty Add(string Name, bool LinkToContent, object Type, object Value)
        {
            if (Lookup.Pick(Items, Name, p => p.Name) != null)
            {
                throw new ArgumentException("The document property " + Name + " already exists.");
            }
            Items.Add(new DocumentProperty { Owner = this, Name = Name, Value = Value });
            return Items.Last();
        }
    }

    public class DocumentProperty
    {
        internal DocumentProperties Owner;

        public string Name { get; internal set; }
        public object Value { get; set; }
        public void Delete() => Owner.Items.Remove(this);
    }

    public class LanguageSettings
    {
        /// <summary>
        /// This stub returns the current UI culture's LCID and ignores the Id argument, while
        /// Office returns the language of the setting that Id names.
        /// </summary>
        public int get_LanguageID(MsoAppLanguageID Id) => CultureInfo.CurrentUICulture.LCID;
    }

    public class CommandBars
    {
        /// <summary>
        /// This stub has only a "Cell" bar, with fixed English captions, while Office provides many
        /// command bars.
        /// </summary>
        private readonly CommandBar[] _bars = { new CommandBar { Name = "Cell" } };

        public CommandBar this[object Index] => Lookup.Pick(_bars, Index, b => b.Name) ?? throw new ArgumentException("No command bar " + Index + ".");
    }

    public class CommandBar
    {
        private static readonly string[] CellMenu =
            { "Cu&t", "&Copy", "&Paste", "Paste &Special...", "&Insert...", "&Delete...", "Clear Co&ntents", "Insert Co&mment", "&Format Cells..." };

        internal CommandBar() => Reset();

        public string Name { get; internal set; }
        public CommandBarControls Controls { get; } = new CommandBarControls();

        public void Reset()
        {
            Controls.Items.Clear();
            Controls.Items.AddRange(CellMenu.Select(caption => new CommandBarButton { Owner = Controls, Caption = caption }));
        }
    }

    public class CommandBarControls : IEnumerable<CommandBarControl>
    {
        internal readonly List<CommandBarControl> Items = new List<CommandBarControl>();

        public int Count => Items.Count;
        public CommandBarControl this[object Index] => Items[Convert.ToInt32(Index) - 1];
        public IEnumerator<CommandBarControl> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// This stub ignores Type, Id, Parameter and Temporary and always adds a button, while
        /// Office creates a control of the given Type.
        /// </summary>
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            var button = new CommandBarButton { Owner = this };
            Items.Insert(Before is int i && i >= 1 && i <= Items.Count ? i - 1 : Items.Count, button);
            return button;
        }
    }

    public abstract class CommandBarControl
    {
        internal CommandBarControls Owner;

        public string Caption { get; set; } = "";
        public bool BeginGroup { get; set; }
        public void Delete(object Temporary) => Owner.Items.Remove(this);
        public abstract void Execute();
    }

    public class CommandBarButton : CommandBarControl
    {
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public MsoButtonStyle Style { get; set; }

        public override void Execute()
        {
            bool cancelDefault = false;
            Click?.Invoke(this, ref cancelDefault);
        }
    }
}

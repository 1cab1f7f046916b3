// Stands in for the VSTO add-in model (Microsoft.Office.Tools): the add-in base, custom task panes and smart tags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Microsoft.Office.Tools
{
    public class AddInBase
    {
        private Application _host;
        private bool _initialized;
        private RibbonBase[] _ribbons = new RibbonBase[0];

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() => _initialized = true;
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual IRibbonExtension[] CreateRibbonObjects() => new IRibbonExtension[0];

        protected virtual void FinishInitialization()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("The add-in was not initialized.");
            }
        }

        protected T GetHostItem<T>(Type type, string name) =>
            name == "Application" && type.IsInstanceOfType(_host) ? (T)(object)_host : throw new ArgumentException("No host item " + name + ".");

        internal RibbonBase[] Load(Application host)
        {
            _host = _host == null ? host : throw new InvalidOperationException("The add-in is already loaded.");
            Initialize();
            FinishInitialization();
            OnStartup();
            _ribbons = (CreateRibbonObjects() ?? new IRibbonExtension[0]).OfType<RibbonBase>().ToArray();
            foreach (var ribbon in _ribbons)
            {
                ribbon.Factory.Ribbons.Add(ribbon);
            }
            foreach (var ribbon in _ribbons)
            {
                ribbon.OnLoad();
            }
            return _ribbons;
        }

        internal void Unload()
        {
            OnShutdown();
            foreach (var ribbon in _ribbons)
            {
                ribbon.Factory.Ribbons.Remove(ribbon);
                ribbon.Dispose();
            }
            _host = null;
        }
    }

    public sealed class CustomTaskPane : IDisposable
    {
        internal CustomTaskPane(UserControl control, string title, object window) => (Control, Title, Window, Width) = (control, title, window, control.Width);

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public int Width { get; set; }
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;
        /// <summary>
        /// Setting Visible only stores the flag and draws no pane, unlike VSTO, which shows or
        /// hides the pane in the Excel window.
        /// </summary>
        public bool Visible { get; set; }

        public void Dispose()
        {
            Visible = false;
            Control.Dispose();
        }
    }

    public sealed class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
        private readonly Application _application;

        public CustomTaskPaneCollection(Application application) => _application = application;

        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, _application.ActiveWindow);
        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            _panes.Add(new CustomTaskPane(control, title, window));
            return _panes.Last();
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            customTaskPane.Dispose();
            return _panes.Remove(customTaskPane);
        }
    }

    public sealed class SmartTagCollection : Collection<object>
    {
    }
}

// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.VisualStudio.Tools.Applications):
// the host side that loads an Office add-in, which these machines lack. It only lets the add-in's
// own code run: the host builds the add-in with a factory and a service provider, calls
// Initialize, InitializeDataBindings and FinishInitialization, and OnShutdown when Office closes.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) => Index = index;

        public int Index { get; }
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>Cache of data the host keeps for an add-in between sessions; nothing is cached here.</summary>
    public interface ICachedDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public abstract class AddInBase
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Excel.ApplicationFactory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>The host's data cache; none without a host.</summary>
        protected ICachedDataHost DataHost => _serviceProvider?.GetService(typeof(ICachedDataHost)) as ICachedDataHost;

        protected virtual void Initialize() { }

        protected virtual void FinishInitialization() { }

        protected virtual void InitializeDataBindings() { }

        /// <summary>The host object (Excel's Application) as the host's service provider hands it.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_serviceProvider?.GetService(type);

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        protected void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        public void BeginInit() { }

        public void EndInit() { }
    }

    /// <summary>A task pane docked in one Excel window, holding a WinForms control.</summary>
    public sealed class CustomTaskPane : IDisposable
    {
        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public bool Visible { get; set; }
        public int Width { get; set; }

        public void Dispose() => Control.Dispose();
    }

    public sealed class CustomTaskPaneCollection : IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(control, title, window);
            _panes.Add(pane);
            return pane;
        }

        public void BeginInit() { }

        public void EndInit() { }

        public void Dispose()
        {
            foreach (var pane in _panes) pane.Dispose();
            _panes.Clear();
        }
    }

    public sealed class SmartTagCollection : IDisposable
    {
        public void BeginInit() { }

        public void EndInit() { }

        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>Creates the add-in's host controls; the host hands it to the add-in's constructor.</summary>
    public class ApplicationFactory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object host,
            string primaryCookie, string identifier, object container) => new CustomTaskPaneCollection();

        public SmartTagCollection CreateSmartTagCollection(IServiceProvider serviceProvider, object host,
            string primaryCookie, string identifier, object container) => new SmartTagCollection();
    }
}

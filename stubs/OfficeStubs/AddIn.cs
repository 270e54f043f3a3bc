// Stands in for the Office add-in runtime's add-in base and factory (Microsoft.Office.Tools.AddInBase,
// Microsoft.Office.Tools.Word.ApplicationFactory): the host raises Startup and Shutdown as the runtime does.
using System;

namespace Microsoft.Office.Tools
{
    public class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        public void OnStartup() { Startup?.Invoke(this, EventArgs.Empty); }
        public void OnShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }
    }
}

namespace Microsoft.Office.Tools.Word
{
    public class ApplicationFactory
    {
        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory() { return new Microsoft.Office.Tools.Ribbon.RibbonFactory(); }
    }
}

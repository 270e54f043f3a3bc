namespace LT_Spelling_1
{
    public partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Microsoft.Office.Interop.Word.Application Application;
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;

        // The host (Word with the add-in runtime) creates the add-in for its application, then
        // raises Startup, creates Ribbon1 into Globals.Ribbons and raises the ribbon's Load.
        public ThisAddIn(Microsoft.Office.Tools.Word.ApplicationFactory factory, Microsoft.Office.Interop.Word.Application application)
        {
            Globals.Factory = factory;
            Globals.ThisAddIn = this;
            this.Application = application;
            this.CustomTaskPanes = new Microsoft.Office.Tools.CustomTaskPaneCollection();
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
    }

    internal sealed partial class Globals
    {
        private Globals() { }

        internal static ThisAddIn ThisAddIn;
        internal static Microsoft.Office.Tools.Word.ApplicationFactory Factory;
        internal static readonly ThisRibbonCollection Ribbons = new ThisRibbonCollection();
    }

    internal sealed partial class ThisRibbonCollection
    {
        internal Ribbon1 Ribbon1;
    }
}

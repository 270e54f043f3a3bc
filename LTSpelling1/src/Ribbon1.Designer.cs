namespace LT_Spelling_1
{
    partial class Ribbon1 : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        private System.ComponentModel.IContainer components = null;

        public Ribbon1()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tabHome = this.Factory.CreateRibbonTab();
            this.groupSpelling = this.Factory.CreateRibbonGroup();
            this.buttonCheck = this.Factory.CreateRibbonButton();
            this.buttonSettings = this.Factory.CreateRibbonButton();
            this.buttonLicense = this.Factory.CreateRibbonButton();
            this.boxLicenseHelp = this.Factory.CreateRibbonBox();
            this.buttonHelp = this.Factory.CreateRibbonButton();
            this.dropDownMode = this.Factory.CreateRibbonDropDown();
            this.modeItemOff = this.Factory.CreateRibbonDropDownItem();
            this.modeItemHybrid = this.Factory.CreateRibbonDropDownItem();
            this.modeItemAi = this.Factory.CreateRibbonDropDownItem();
            this.tabHome.SuspendLayout();
            this.groupSpelling.SuspendLayout();
            this.SuspendLayout();
            //
            // tabHome
            //
            this.tabHome.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.tabHome.ControlId.OfficeId = "TabHome";
            this.tabHome.Groups.Add(this.groupSpelling);
            this.tabHome.Label = "TabHome";
            this.tabHome.Name = "tab1";
            //
            // groupSpelling
            //
            this.groupSpelling.Items.Add(this.buttonCheck);
            this.groupSpelling.Items.Add(this.buttonSettings);
            this.groupSpelling.Items.Add(this.boxLicenseHelp);
            this.groupSpelling.Items.Add(this.dropDownMode);
            this.groupSpelling.Label = "Spelling";
            this.groupSpelling.Name = "group1";
            //
            // buttonCheck
            //
            this.buttonCheck.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.buttonCheck.Label = "Tikrinti LT";
            this.buttonCheck.Name = "button1";
            this.buttonCheck.OfficeImageId = "Spelling";
            this.buttonCheck.ShowImage = true;
            this.buttonCheck.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonCheck_Click);
            //
            // buttonSettings
            //
            this.buttonSettings.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
            this.buttonSettings.Label = "Nustatymai";
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.ScreenTip = "AI nustatymai (OpenAI / Claude)";
            this.buttonSettings.ShowImage = false;
            this.buttonSettings.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonSettings_Click);
            //
            // buttonLicense
            //
            this.buttonLicense.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
            this.buttonLicense.Label = "Licencija";
            this.buttonLicense.Name = "buttonLicense";
            this.buttonLicense.ScreenTip = "Bandomojo laikotarpio / licencijos būsena";
            this.buttonLicense.ShowImage = false;
            this.buttonLicense.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonLicense_Click);
            //
            // boxLicenseHelp
            //
            this.boxLicenseHelp.BoxStyle = Microsoft.Office.Tools.Ribbon.RibbonBoxStyle.Horizontal;
            this.boxLicenseHelp.Items.Add(this.buttonLicense);
            this.boxLicenseHelp.Items.Add(this.buttonHelp);
            this.boxLicenseHelp.Name = "boxLicenseHelp";
            //
            // buttonHelp
            //
            this.buttonHelp.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
            this.buttonHelp.Label = "Pagalba";
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.ScreenTip = "Naudojimo ir diegimo pagalba (svetainėje)";
            this.buttonHelp.ShowImage = false;
            this.buttonHelp.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.buttonHelp_Click);
            //
            // dropDownMode
            //
            this.dropDownMode.Items.Add(this.modeItemOff);
            this.dropDownMode.Items.Add(this.modeItemHybrid);
            this.dropDownMode.Items.Add(this.modeItemAi);
            this.dropDownMode.Label = "Režimas";
            this.dropDownMode.Name = "dropDownMode";
            this.dropDownMode.ShowLabel = false;
            this.dropDownMode.ScreenTip = "Tikrinimo režimas: lokalus, hibridinis (lokalus + OpenAI abejotiniems atvejams) arba tik OpenAI";
            this.dropDownMode.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.dropDownMode_SelectionChanged);
            //
            // modeItemOff
            //
            this.modeItemOff.Label = "Lokalus (be AI)";
            //
            // modeItemHybrid
            //
            this.modeItemHybrid.Label = "Hibridinis";
            //
            // modeItemAi
            //
            this.modeItemAi.Label = "Tik AI";
            //
            // Ribbon1
            //
            this.Name = "Ribbon1";
            this.RibbonType = "Microsoft.Word.Document";
            this.Tabs.Add(this.tabHome);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.Ribbon1_Load);
            this.tabHome.ResumeLayout(false);
            this.tabHome.PerformLayout();
            this.groupSpelling.ResumeLayout(false);
            this.groupSpelling.PerformLayout();
            this.ResumeLayout(false);
        }

        internal Microsoft.Office.Tools.Ribbon.RibbonTab tabHome;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupSpelling;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonCheck;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonSettings;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonLicense;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton buttonHelp;
        internal Microsoft.Office.Tools.Ribbon.RibbonBox boxLicenseHelp;
        internal Microsoft.Office.Tools.Ribbon.RibbonDropDown dropDownMode;
        internal Microsoft.Office.Tools.Ribbon.RibbonDropDownItem modeItemOff;
        internal Microsoft.Office.Tools.Ribbon.RibbonDropDownItem modeItemHybrid;
        internal Microsoft.Office.Tools.Ribbon.RibbonDropDownItem modeItemAi;
    }
}

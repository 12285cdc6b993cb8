/*
 * Runs a device installer from a single form. The constructor reads a product code from the device
 * and enables and checks only the matching model radio button. Checking a model scans the update
 * folder for matching firmware files, lists them and preselects the highest version, which sets
 * the static HW_Name, Firmware_Name and Firmware_Path. Start then calls StartUpgrade. In a fixed
 * order it edits the autostart file, the FTP and HTTP services, the network settings and the
 * registry, saves the registry to flash, writes the embedded watchdog files, unzips and runs the
 * selected firmware, and updates the SNMP DLLs. Each step reports to the list box through AddMsg,
 * and the first step that fails shows the error dialog and stops the run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using PACNET;
using PacDevice;
using WebBox.Actions;
using WebBox.Helpers;
using WISERuntime.Properties;
using ZipPackaging;
using MessageBox = System.Windows.Forms.MessageBox;
namespace WISERuntime
{
    /// <summary>
    /// The form is the whole installer: device detection, firmware choice and the upgrade sequence
    /// all run on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set by the constructor so that AddMsg, UpdateLastMsg and FlashFirmware can reach the
        /// live form. A second MainForm replaces the reference.
        /// </summary>
        public static MainForm Instance;
        /// <summary>
        /// Display and registry name of the chosen model, set by RadioBtn_ReadyUpgradeVersion.
        /// Proc_SetAppKey writes it, and it also builds the firmware file key for models without a
        /// dedicated key.
        /// </summary>
        public static string HW_Name;

        #region private instance/state properties
        /// <summary>
        /// File name of the firmware to flash. It is cleared at the start of every scan and then
        /// set by the scan or by the version combo box.
        /// </summary>
        public static string Firmware_Name;
        /// <summary>
        /// Full path that FlashFirmware opens. It stays null while no firmware file is selected,
        /// and then FlashFirmware fails.
        /// </summary>
        public static string Firmware_Path;
        /// <summary>
        /// Every model radio button, used by UncheckOtherRadioButtons. It is static and filled in
        /// the constructor, so each new form appends its buttons to the same list.
        /// </summary>
        static List<RadioButton> _radioBtns = new List<RadioButton>();
        /// <summary>
        /// Guards btn_Start_Click against re-entry. AddMsg calls Application.DoEvents during the
        /// long upgrade, so a second Start click can be handled while the first run is still going.
        /// </summary>
        bool _isSwitching = false;
        #endregion

        #region controls
        private IContainer components = null;
        private MainMenu mainMenu1;
        private ListBox listBox_Message;
        private Button Button_Start;
        private Button Button_About;
        private Label Label_Title;
        private Label Label_FW;
        private ComboBox comboBox_Version;
        private RadioButton radioBtn_I7000_M7055RTU;
        private RadioButton radioBtn_I7000_M7066RTU;
        private RadioButton radioBtn_I7000_M7088RTU;
        private RadioButton rb_M7000RTUOS7;
        private Panel panelRTU;
        private Panel panelM7000;
        private RadioButton rb_M9170_M87TCOS7;
        private RadioButton rb_I7000MiNiOS7;
        private RadioButton rb_I7000MiNiOS7_Nport;
        private RadioButton rb_I87_M87TCOS7;
        private RadioButton rb_M7000MiNiOS7;
        private Panel panelMiniOS7;
        private RadioButton rb_M7000_M7122_EtherCAT;
        /// <summary>
        /// Despite its label, checking this box makes StartUpgrade write fixed static network
        /// settings, set the HTTP port, program device info and store the reboot command.
        /// </summary>
        private CheckBox chkbxDhcpEnabled;
        private Panel panelM9000;
        private RadioButton rb_M9000MiNiOS7;
        #endregion

        #region constructor

        /// <summary>
        /// Builds the controls, tags the title with the assembly version, hides two model rows, and
        /// then enables only the radio button that matches the code read from the device.
        /// </summary>
        public MainForm()
        {
            // Instance must be set before InitializeComponent. Checking a radio button below fires
            // handlers that can reach AddMsg paths.
            Instance = this;
            InitializeComponent();

            // The buttons sit in separate panels, so WinForms only keeps them mutually exclusive
            // within each panel. This list lets UncheckOtherRadioButtons enforce one checked
            // button across all panels.
            _radioBtns.Add(rb_I7000MiNiOS7);
            _radioBtns.Add(rb_I7000MiNiOS7_Nport);
            _radioBtns.Add(rb_M7000MiNiOS7);
            _radioBtns.Add(rb_M9000MiNiOS7);
            _radioBtns.Add(rb_M7000RTUOS7);
            _radioBtns.Add(rb_I87_M87TCOS7);
            _radioBtns.Add(radioBtn_I7000_M7055RTU);
            _radioBtns.Add(radioBtn_I7000_M7066RTU);
            _radioBtns.Add(radioBtn_I7000_M7088RTU);
            _radioBtns.Add(rb_M9170_M87TCOS7);
            _radioBtns.Add(rb_M7000_M7122_EtherCAT);

            //add windows app version #
            Version v = Assembly.GetExecutingAssembly().GetName().Version;

            this.Text = string.Format("WISE52xx Installer v{0}.{1}.{2}", v.Major, v.Minor, v.Build);

            // The label and button texts come from the resource table, which replaces the
            // designer's fixed English text.
            Label_Title.Text = Resources.STR_Installer_Information;
            Label_FW.Text = Resources.STR_Select_Firmware;
            Button_Start.Text = Resources.STR_Start;
            Button_About.Text = Resources.STR_About;

            // This row stays hidden, so code 2 can only be selected through code paths, never by
            // the user.
            rb_M7000MiNiOS7.Visible = false;

            // The designer creates this box invisible. It is shown here so the user can choose the
            // static network path in StartUpgrade.
            chkbxDhcpEnabled.Visible = true;

            // The hidden panelM9000 row is 32 pixels tall. Every control below it moves up by that
            // amount and the form shrinks to match, so no gap is left.
            int hiddenRowHeight = 32;
            rb_M9000MiNiOS7.Visible = false;
            panelM9000.Visible = false;

            Label_FW.Top -= hiddenRowHeight;
            comboBox_Version.Top -= hiddenRowHeight;
            Button_Start.Top -= hiddenRowHeight;
            Button_About.Top -= hiddenRowHeight;
            listBox_Message.Top -= hiddenRowHeight;
            this.Height -= hiddenRowHeight;

            //disable all, the detected device enables its own selection
            rb_I7000MiNiOS7.Enabled = false;
            // Only the button of the detected device is re-enabled below. The user cannot pick a
            // model the hardware did not report.
            rb_I7000MiNiOS7_Nport.Enabled = false;
            rb_I87_M87TCOS7.Enabled = false;
            rb_M9170_M87TCOS7.Enabled = false;
            radioBtn_I7000_M7055RTU.Enabled = false;
            radioBtn_I7000_M7066RTU.Enabled = false;
            radioBtn_I7000_M7088RTU.Enabled = false;
            rb_M7000RTUOS7.Enabled = false;
            rb_M7000_M7122_EtherCAT.Enabled = false;

            #region switch selection by device

            // These codes are the same selection codes that RadioBtn_ReadyUpgradeVersion and
            // StartUpgrade take. For an unlisted code no button is enabled, and rb_I7000MiNiOS7
            // stays checked from the designer. The form's Load then scans for code 0.
            int ProductCode = PacDeviceAccess.ReadStatusByte();
            switch (ProductCode)
            {
                case 0:
                    rb_I7000MiNiOS7.Enabled = true;
                    // Setting Checked raises that button's CheckedChanged. Its handler unchecks
                    // the others and scans for firmware right away. rb_I7000MiNiOS7 is already
                    // checked by the designer, so case 0 raises no event here.
                    rb_I7000MiNiOS7.Checked = true;
                    break;
                case 1:
                    rb_I7000MiNiOS7_Nport.Enabled = true;
                    rb_I7000MiNiOS7_Nport.Checked = true;
                    break;
                case 3:
                    rb_M9000MiNiOS7.Enabled = true;
                    rb_M9000MiNiOS7.Checked = true;
                    break;
                case 22:
                    rb_M7000RTUOS7.Enabled = true;
                    rb_M7000RTUOS7.Checked = true;
                    break;
                case 41:
                    rb_I87_M87TCOS7.Enabled = true;
                    rb_I87_M87TCOS7.Checked = true;
                    break;
                case 42:
                    rb_M9170_M87TCOS7.Enabled = true;
                    rb_M9170_M87TCOS7.Checked = true;
                    break;
                case 100:
                    radioBtn_I7000_M7055RTU.Enabled = true;
                    radioBtn_I7000_M7055RTU.Checked = true;
                    break;
                case 141:
                    radioBtn_I7000_M7066RTU.Enabled = true;
                    radioBtn_I7000_M7066RTU.Checked = true;
                    break;
                case 142:
                    radioBtn_I7000_M7088RTU.Enabled = true;
                    radioBtn_I7000_M7088RTU.Checked = true;
                    break;
                case 122:
                    rb_M7000_M7122_EtherCAT.Enabled = true;
                    rb_M7000_M7122_EtherCAT.Checked = true;
                    break;
            }
            #endregion
            
            // Set form to center in desktop
            int centerX = (Screen.PrimaryScreen.Bounds.Width / 2) -
                          (this.Width / 2);
            // Only the horizontal position is centred and the form sits at the top of the screen.
            // For a 800-pixel-wide screen and a 400-pixel form, centerX = 400 - 200 = 200.
            this.Location = new Point(centerX, 0);

        	// About stays disabled until StartUpgrade finishes every step, which enables it.
        	Button_About.Enabled = false;
            
        }
        #endregion

        #region Methods
        /// <summary>
        /// Maps a selection code to HW_Name and a file key, and passes the code to ZipExtractor. It
        /// then refills comboBox_Version with every file in the update folder whose name contains
        /// the key, and selects the highest version. An unknown code leaves HW_Name unchanged.
        /// </summary>
        private void RadioBtn_ReadyUpgradeVersion(int nSelected)
        {
            try
            {
                // The same folder path is rebuilt in comboBox_Version_SelectedIndexChanged. Both
                // must agree, or Firmware_Path points outside the scanned folder.
                string firmwarePath = Path.Combine(PathHelper.AppDir, Resources.STR_FW_UpdateFolder);
                // Null means the key is built from HW_Name below. Codes 41, 42 and 43 share one
                // key, so they list the same files. Codes 141 and 142 share another.
                string firmwareKey  = null;

                switch (nSelected)
                {
                    #region case switch
                    case 0:
                        HW_Name = Resources.STR_MiNiOS7;
                        break;
                    case 1:
                        HW_Name = Resources.STR_MiNiOS7_Nport;
                        break;
                    case 2:
                        HW_Name = Resources.STR_MTCPiconOS;
                        break;
                    case 3:
                        HW_Name = Resources.STR_MiNiOS7_ET7000;
                        break;
                    case 22:
                        HW_Name = Resources.STR_MiNiOS7_M7000;
                        break;
                    case 41:
                        HW_Name = Resources.STR_MiNiOS7_M9000;
                        firmwareKey = Resources.STR_M9000;
                        break;
                    case 42:
                        HW_Name = Resources.STR_MiNiOS7_M9170;
                        firmwareKey = Resources.STR_M9000;
                        break;
                    case 43:
                        HW_Name = Resources.STR_MiNiOS7_M9170j;
                        firmwareKey = Resources.STR_M9000;
                        break;
                    case 100:
                        HW_Name = Resources.STR_I7000_M7055RTU;
                        break;
                    case 122:
                        HW_Name = Resources.STR_MiNiOS7_M7122_ECAT;
                        break;
                    case 141:
                        HW_Name = Resources.STR_I7000_M7066RTU;
                        firmwareKey = Resources.STR_M70xxRTU_Key;
                        break;
                    case 142:
                        HW_Name = Resources.STR_I7000_M7088RTU;
                        firmwareKey = Resources.STR_M70xxRTU_Key;
                        break;
                    #endregion
                }

                // The extractor's model name, the package password, is set from the same selection
                // code, before any firmware is found, so it stays in step even when the scan fails.
                ZipExtractor.SetModelName(nSelected);             

                // Models with no dedicated key build one from HW_Name plus the shared suffix. The
                // null check below can therefore only fail if both resources are null.
                if(firmwareKey == null)
                    firmwareKey =  HW_Name + Resources.STR_INSTALLER_KEY;
                // The previous model's choice is cleared first. If no file matches, FlashFirmware
                // later gets a null path and reports failure, instead of flashing a file meant for
                // another model.
                Firmware_Name = null;
                Firmware_Path = null;
                comboBox_Version.Items.Clear();  

                // A missing folder leaves the combo box empty. btn_Start_Click then only asks the
                // user to select a version.
                if(firmwareKey != null && Directory.Exists(firmwarePath))
                {
                    DirectoryInfo dir = new DirectoryInfo(firmwarePath);
                    // DirectoryInfo is never null after construction, and firmwareKey was checked
                    // just above, so this test always passes here.
                    if(dir != null && firmwareKey != null)
                    {
                        float fMaxVersion = 0;
                        int intMaxVersionIndex = 0;                
                        foreach (FileInfo file in dir.GetFiles())
                        {
                            // The match ignores case and uses the first occurrence of the key, so
                            // any text before the key is ignored.
                            int index = file.Name.ToLower().IndexOf(firmwareKey.ToLower());
                            if(index >= 0)
                            {
                                // The text after the key up to the first dot is read as the
                                // version number. Example: with key "_v" and file "x_v1203.zip",
                                // "1203" becomes 1.203. A file whose remainder isn't a number
                                // counts as version 0.
                                string strVersion = file.Name.Substring(index + firmwareKey.Length);
                                int intVersion;
                                int.TryParse(strVersion.Split('.')[0], out intVersion);
                                // Values of 1000 and above are divided by 1000, lower values by
                                // 100. Example: "150" gives 1.50 and "1203" gives 1.203, so the
                                // 150 file is treated as newer.
                                float fVersion = 0;
                                if(intVersion >= 1000)
                                    fVersion = intVersion / 1000.0f;
                                else
                                    fVersion = intVersion / 100.0f;

                                // The comparison is strict, so among equal versions the first file
                                // listed wins. A file that parses to 0 is listed but never becomes
                                // the maximum.
                                if(fVersion > fMaxVersion)      
                                {
                                    Firmware_Name = file.Name;
                                    Firmware_Path = file.FullName;
                                    // The index is read before the Add below, so it is the
                                    // position this file is about to take in the list.
                                    intMaxVersionIndex = comboBox_Version.Items.Count;
                                    fMaxVersion = fVersion;      
                                }

                                // Every matching file is offered, not only the newest, so the user
                                // can pick an older one.
                                comboBox_Version.Items.Add(file.Name);
                            }
                        }		    

                        if(comboBox_Version.Items.Count > 0)
                        {
                            // Changing SelectedIndex raises comboBox_Version_SelectedIndexChanged.
                            // That handler overwrites Firmware_Name and Firmware_Path from the
                            // selected item, so a list whose files all parse to 0 still gets a
                            // path for its first entry.
                            comboBox_Version.SelectedIndex = intMaxVersionIndex;
                        }
                    }
                }

            }
            catch(Exception ex)
            {
                // Errors only go to the console. The combo box and the Firmware fields keep
                // whatever state they had reached, and the user is not told.
                Console.WriteLine("Detect Version Error:" + ex.Message);
            }
        }

        #region RadioBtn Event

        /// <summary>
        /// Hooked to the form's Load event. It scans for whichever button is checked when the form
        /// appears, including the designer's default when no device code matched.
        /// </summary>
        void RadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            if(rb_I7000MiNiOS7.Checked)    RadioBtn_ReadyUpgradeVersion(0);
            else if(rb_I7000MiNiOS7_Nport.Checked)     RadioBtn_ReadyUpgradeVersion(1);
            else if(rb_M7000MiNiOS7.Checked)  RadioBtn_ReadyUpgradeVersion(2);
            else if(rb_M9000MiNiOS7.Checked)  RadioBtn_ReadyUpgradeVersion(3);
            else if(rb_I87_M87TCOS7.Checked)  RadioBtn_ReadyUpgradeVersion(41);
            else if(rb_M9170_M87TCOS7.Checked) RadioBtn_ReadyUpgradeVersion(42);
            else if(radioBtn_I7000_M7055RTU.Checked)   RadioBtn_ReadyUpgradeVersion(100);
            else if(radioBtn_I7000_M7066RTU.Checked)   RadioBtn_ReadyUpgradeVersion(141);
            else if(radioBtn_I7000_M7088RTU.Checked)   RadioBtn_ReadyUpgradeVersion(142);
            else if(rb_M7000RTUOS7.Checked)   RadioBtn_ReadyUpgradeVersion(22);
            else if(rb_M7000_M7122_EtherCAT.Checked)   RadioBtn_ReadyUpgradeVersion(122);
        }

        /// <summary>
        /// Each model handler runs whether its button was checked or unchecked. Unchecking a button
        /// therefore also starts a scan for that button's code. The sender's own scan runs after
        /// UncheckOtherRadioButtons returns, so the sender's results are what remain.
        /// </summary>
        void rb_I7000MiNiOS7_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(0);
        }

        void rb_I7000MiNiOS7_Nport_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(1);
        }

        void rb_M7000MiNiOS7_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(2);
        }

        void rb_M9000MiNiOS7_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(3);
        }

        void rb_I87_M87TCOS7_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(41);
        }

        void rb_M9170_M87TCOS7_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(42);
        }

        void radioBtn_I7000_M7055RTU_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(100);
        }

        void radioBtn_I7000_M7066RTU_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(141);
        }

        void radioBtn_I7000_M7088RTU_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(142);
        }

        void rb_M7000RTUOS7_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(22);
        }

        void rb_M7000_M7122_EtherCAT_CheckedChanged(object sender, EventArgs e)
        {
            UncheckOtherRadioButtons(sender, e);
            RadioBtn_ReadyUpgradeVersion(122);
        }

        /// <summary>
        /// Does nothing when the sender is being unchecked, which stops the cascade: unchecking
        /// another button fires that button's handler, and there the check fails. The cast throws
        /// if sender is not a RadioButton.
        /// </summary>
        static void UncheckOtherRadioButtons(object sender, EventArgs e)
        {
            RadioButton radioBtn = (RadioButton)sender;
            if (radioBtn.Checked)
            {
                foreach (RadioButton other in _radioBtns)
                {
                    if (other != sender && other.Checked)
                        other.Checked = false;
                }
            }
        }

        #endregion

        #region Button Event

        /// <summary>
        /// Fires both when the user picks a file and when RadioBtn_ReadyUpgradeVersion sets
        /// SelectedIndex. If SelectedItem is null, Path.Combine throws here.
        /// </summary>
        void comboBox_Version_SelectedIndexChanged(object sender, EventArgs e)
        {
            Firmware_Name = (string)comboBox_Version.SelectedItem;
            Firmware_Path = Path.Combine(Path.Combine(PathHelper.AppDir,Resources.STR_FW_UpdateFolder), Firmware_Name);
        }

        void Button_About_Click(object sender, EventArgs e)
        {
            // Runs only after a successful StartUpgrade, because About is enabled only at its end.
            // The click calls Sys.WDT.EnableWatchDog with the arguments 0 and 1000.
            Sys.WDT.EnableWatchDog(0, 1000);
        }

        void btn_Start_Click(object sender, EventArgs e)
        {
            // With no file chosen, the user only gets a prompt and nothing is changed on the
            // device.
            if (comboBox_Version.SelectedItem != null)
            {
                try
                {
                    if(!_isSwitching)
                    {
                        // The flag is set before the long synchronous run and cleared after it, on
                        // both the normal and the exception path. A click delivered through
                        // DoEvents in the meantime is ignored.
                        _isSwitching = true;
                        // Each checked test overwrites the previous one, so with a single checked
                        // button the code is that button's. If none is checked, the code defaults
                        // to 0.
                        int firmwareType = 0;
                        if (rb_I7000MiNiOS7.Checked)         firmwareType = 0;
                        if (rb_I7000MiNiOS7_Nport.Checked)   firmwareType = 1;
                        if (rb_M7000MiNiOS7.Checked)      firmwareType = 2;
                        if (rb_M9000MiNiOS7.Checked)    firmwareType = 3;
                        if (rb_M7000RTUOS7.Checked)     firmwareType = 22;
                        if (rb_I87_M87TCOS7.Checked)    firmwareType = 41;
                        if (rb_M9170_M87TCOS7.Checked) firmwareType = 42;
                        if (radioBtn_I7000_M7055RTU.Checked)    firmwareType = 100;
                        if (rb_M7000_M7122_EtherCAT.Checked)    firmwareType = 122;
                        if (radioBtn_I7000_M7066RTU.Checked)    firmwareType = 141;
                        if (radioBtn_I7000_M7088RTU.Checked)    firmwareType = 142;

                        // StartUpgrade returns early on its own failures and shows the error
                        // itself. Only exceptions reach the catch below.
                        StartUpgrade(firmwareType);
                        _isSwitching = false;
                    }
                }
                catch
                {
                    ShowErrorMsg();
                    _isSwitching = false;
                }
            }
            else
                AddMsg(Resources.STR_PlzSelectVersion);
        }

        /// <summary>
        /// Runs the installation as ordered stages. Each stage must succeed before the next starts:
        /// autostart entry, services and network, registry settings saved to flash, watchdog files,
        /// firmware unzip, and firmware upgrade. Any failure adds a message, shows the error dialog
        /// and returns, and the steps already done are not undone.
        /// </summary>
        void StartUpgrade(int nSelect)
        {
            listBox_Message.Items.Clear();

            
            #region stop services
            AddMsg(Resources.STR_StopRunningService);
            AddMsg(Resources.MSG_WAITING);
            // Proc_SetNetConfigFile appends the application path to the autostart file. The
            // runtime's own entry is therefore in place before any service change.
            if (Proc_SetNetConfigFile())
                AddMsg(Resources.STR_Done);
            else
            {
                AddMsg(Resources.STR_Failed);
                ShowErrorMsg(); return;
            }

            AddMsg(Resources.STR_StopRunningProc);
            // The nested tests run in order: FTP service, then HTTP, then network adapter, then
            // app key. Each else branch reports the specific step that failed.
            if (FtpdHelper.EnableFtpdService(true))
            {
                // The && chain short-circuits. The root path is set only if HTTP enabling
                // succeeded, and the port is set to 80 only when chkbxDhcpEnabled is checked.
                if (HttpdHelper.EnableHttpdService(true) &&
                    HttpdHelper.SetRootDefaultValue(PathHelper.DefaultWwwRoot) &&
                    (!chkbxDhcpEnabled.Checked || HttpdHelper.SetHttpdPort(80)))
                {
                    // With the checkbox unchecked this always succeeds without touching the
                    // network settings.
                    if (Proc_SetNetAdapter())
                    {
                        // This writes HW_Name, so it depends on a model having been selected
                        // before Start.
                        if (Proc_SetAppKey())
                        {
                            Thread.Sleep(1000);
                            // Device info is programmed with the selection code only when the
                            // checkbox is checked. If that programming fails,
                            // STR_DisableNetSrvFailed is reported.
                            if (!chkbxDhcpEnabled.Checked || PacDeviceAccess.ProgramDeviceInfo(nSelect))
                            {
                                
                                // Each of the four watchdog keys is created with the same four
                                // values only when the key is missing. An existing key is opened
                                // read-only and closed unchanged, so an earlier install's settings
                                // are kept.
                                string keySpec = @"System\CurrentControlSet\Control\Watchdog";
                                RegistryKey key = Registry.LocalMachine.OpenSubKey(keySpec);
                                if (key == null)
                                {
                                    var arry = new[] { "Enable", "ImagePath", "MSecPerClockInterval", "Priority" };
                                    var arry2 = new Object[] { 0, "wdfmgr.exe", 1, 517 };
                                    
                                    RegistryKey newKey = Registry.LocalMachine.CreateSubKey(keySpec);
                                    newKey.SetValue(arry[0], arry2[0], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[1], arry2[1], RegistryValueKind.String);
                                    newKey.SetValue(arry[2], arry2[2], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[3], arry2[3], RegistryValueKind.DWord);
                                    newKey.Close();
                                }
                                else key.Close();

                                keySpec = @"System\CurrentControlSet\Services\Watchdog";
                                key = Registry.LocalMachine.OpenSubKey(keySpec);
                                if (key == null)
                                {
                                    var arry = new[] { "Enable", "ImagePath", "MSecPerClockInterval", "Priority" };
                                    var arry2 = new Object[] { 0, "\\Windows\\wdfmgr.exe", 1, 517 };                                   
                                    RegistryKey newKey = Registry.LocalMachine.CreateSubKey(keySpec);
                                    newKey.SetValue(arry[0], arry2[0], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[1], arry2[1], RegistryValueKind.String);
                                    newKey.SetValue(arry[2], arry2[2], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[3], arry2[3], RegistryValueKind.DWord);
                                    newKey.Close();
                                }
                                else key.Close();

                                keySpec = @"System\CurrentControlSet\Services\wdt";
                                key = Registry.LocalMachine.OpenSubKey(keySpec);
                                if (key == null)
                                {
                                    var arry = new[] { "Enable", "ImagePath", "MSecPerClockInterval", "Priority" };
                                    var arry2 = new Object[] { 0, "\\Windows\\wdfmgr.exe", 1, 517 };
                                    RegistryKey newKey = Registry.LocalMachine.CreateSubKey(keySpec);
                                    newKey.SetValue(arry[0], arry2[0], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[1], arry2[1], RegistryValueKind.String);
                                    newKey.SetValue(arry[2], arry2[2], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[3], arry2[3], RegistryValueKind.DWord);
                                    newKey.Close();
                                }
                                else key.Close();

                                keySpec = @"Services\Watchdog";
                                key = Registry.LocalMachine.OpenSubKey(keySpec);
                                if (key == null)
                                {
                                    var arry = new[] { "Enable", "ImagePath", "MSecPerClockInterval", "Priority" };
                                    var arry2 = new Object[] { 0, "\\Windows\\wdfmgr.exe", 1, 517 };
                                    RegistryKey newKey = Registry.LocalMachine.CreateSubKey(keySpec);
                                    newKey.SetValue(arry[0], arry2[0], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[1], arry2[1], RegistryValueKind.String);
                                    newKey.SetValue(arry[2], arry2[2], RegistryValueKind.DWord);
                                    newKey.SetValue(arry[3], arry2[3], RegistryValueKind.DWord);
                                    newKey.Close();
                                }
                                else key.Close();

                                // PAC_Reg takes slash-separated paths, while the Registry calls
                                // above use backslashes. The values here are written on every run,
                                // even when they already exist.
                                String regkeySpec_Service = "Services/FTPD/Enable";
                                PAC_Reg.RegSetDWORD(regkeySpec_Service, 1);


                                String regkeySpec_Desc = "Ident/Description";
                                PAC_Reg.RegSetString(regkeySpec_Desc, Resources.STR_WISE52xx_Ident_Description, 10);

                                String regkeySpec_Comm = "System/CommFlags";
                                PAC_Reg.RegSetDWORD(regkeySpec_Comm, 8200);

                                String regkeySpec_TimeZone = "System/TimeZoneOffset";
                                PAC_Reg.RegSetDWORD(regkeySpec_TimeZone, 200);


                                // For these selection codes an HTTPD registry entry is removed.
                                // Code 1 and the other codes use differently cased names. Any
                                // exception is ignored, so the remaining registry steps still run.
                                try
                                {
                                    switch (nSelect)
                                    {
                                        case 1:     // Nport
                                            RegHelper.DeleteSubKey(@"HKEY_LOCAL_MACHINE\Services\HTTPD", "SetUrlRewrite");
                                            break;

                                        case 41:    // M9XXX
                                        case 42:    // M9XXX
                                        case 43:    // M9XXX
                                        case 141:   // M7066
                                        case 142:   // M7088
                                            RegHelper.DeleteSubKey(@"HKEY_LOCAL_MACHINE\Services\HTTPD", "setUrlRewrite");
                                            break;
                                    }

                                }
                                catch
                                {
                                    /* Do nothing */
                                }

                                // The reboot command is written as a three-line multi-string
                                // value, and only when the checkbox is checked.
                                if (chkbxDhcpEnabled.Checked)
                                {
                                    string regKeyUpdateFirmwareCmd = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager\RebootInformation";
                                    string[] strUpdateFirmwareCmd = new string[3] {
                                        Resources.STR_RebootCmd_Line1,
                                        Resources.STR_RebootCmd_Line2,
                                        Resources.STR_RebootCmd_Line3
                                    };
                                    
                                    Registry.SetValue(regKeyUpdateFirmwareCmd, @"RebootCmd", strUpdateFirmwareCmd, RegistryValueKind.MultiString);
                                }

                                AddMsg(Resources.STR_Done);
                                Thread.Sleep(2000);
                                AddMsg(Resources.STR_Saving_AutoInit_File);
                                // The registry edits made so far are saved to flash with one retry
                                // after a 10-second wait. If the second attempt also fails, the
                                // install stops before the watchdog files are written.
                                bool bCommitToFlash = RegHelper.SaveRegToFlash();
                                if (!bCommitToFlash)
                                {
                                    Thread.Sleep(10000); //retry
                                    AddMsg(Resources.STR_Retry);
                                    bCommitToFlash = RegHelper.SaveRegToFlash();
                                }

                                if (bCommitToFlash)
                                {
                                    AddMsg(Resources.STR_Done);
                                }
                                else
                                {
                                    AddMsg(Resources.STR_Failed);
                                    ShowErrorMsg(); return;
                                }
                            }
                            else
                            {
                                AddMsg(Resources.STR_DisableNetSrvFailed);
                                ShowErrorMsg(); return;
                            }
                        }
                        else
                        {
                            AddMsg(Resources.STR_SetNetFileFailed);
                            ShowErrorMsg(); return;
                        }
                    }
                    else
                    {
                        AddMsg(Resources.STR_SetNetAdapterFailed);
                        ShowErrorMsg(); return;
                    }
                }
                else
                {
                    AddMsg(Resources.STR_SetHttpPortFailed);
                    ShowErrorMsg(); return;
                }
            }
            else
            {
                AddMsg(Resources.STR_SetFtpSrvFailed);
                ShowErrorMsg(); return;
            }
            #endregion

            #region install watchdogservice

            AddMsg(Resources.STR_InstallService);

            // Proc_InstallService kills running watchdog processes and replaces their executable,
            // so it must follow the service and registry setup above.
            if (Proc_InstallService())
                AddMsg(Resources.STR_Done);
            else
            {
                AddMsg(Resources.STR_Failed);
                ShowErrorMsg(); return;
            }

            Thread.Sleep(1000);

            #endregion

            #region unzip
            AddMsg(Resources.STR_UnzipFirmware);
            // FlashFirmware unzips the file at Firmware_Path. A null or missing path makes it
            // return false, so the run stops here.
            if (FlashFirmware())
                AddMsg(Resources.STR_Done);
            else
            {
                AddMsg(Resources.STR_Failed);
                ShowErrorMsg(); return;
            }

            Thread.Sleep(3000);
            #endregion

            AddMsg(Resources.STR_InstallFirmware);
            Thread.Sleep(5000);

            // Only a result of exactly 200 counts as success. The second argument is true when the
            // checkbox is unchecked.
            if (SwUpdate.UpgradeProc.UpgradeProcess(SoftwareUpdate.SwUpdateUzDir, !chkbxDhcpEnabled.Checked) == 200)
            {
                // The MIB type is changed only for the rb_M7000MiNiOS7 model, and before the agent
                // DLL settings are applied.
                if (rb_M7000MiNiOS7.Checked)
                    SnmpHelper.Set_MIB_Type(1);
                SnmpHelper.Proc_SnmpAgentDllSetting();

                // UpgradeSnmpDLL runs only after the firmware succeeded, since it compares the
                // DLLs against the copies on the storage root.
                UpgradeSnmpDLL();

                // Both watchdog files are removed from the storage root after success. The copies
                // written by Proc_InstallService stay in their own paths.
                string filename = Path.Combine(PathHelper.DefaultWISERoot, Resources.FNAME_WISEWatchDog);
                if (System.IO.File.Exists(filename)) System.IO.File.Delete(filename);

                string filename2 = Path.Combine(PathHelper.DefaultWISERoot, PathHelper.WISEWatchDogName);
                if (System.IO.File.Exists(filename2)) System.IO.File.Delete(filename2);

                AddMsg(Resources.STR_Done);
            }
            else
            {
                AddMsg(Resources.STR_Failed);
                ShowErrorMsg(); return;
            }

            Thread.Sleep(4000);
            AddMsg(Resources.STR_RebootDevice);
            // From here the user can no longer rerun Start. About is the only action left.
            Button_About.Enabled = true;
            Button_Start.Enabled = false;
        }

        /// <summary>
        /// Moves each subfolder of the default web path into the factory path, except those with
        /// excluded names, and deletes the original. Folders whose names start with STR_HTDocWeb
        /// are deleted without being copied. All errors are swallowed.
        /// </summary>
        void CheckAndMoveDefaultObjToFactory()
        {
            try 
            {
                string sourceDir = Resources.STR_FactoryPath;
                
                string defaultWebPath = Resources.STR_DefaultWebPath;

                if(System.IO.Directory.Exists(defaultWebPath))
                {
                    //Move Web Folders to Factory (Except WebHmi,swupdate and webtmp)
                    string[] dirArry = System.IO.Directory.GetDirectories(defaultWebPath);
                    if(dirArry.Length >0)
                    {
                        foreach(string obj in dirArry)
                        {
                            try 
                            {
                                string name = Path.GetFileName(obj);
                                // The name is lowered before comparing, so the exclusion resources
                                // only match if they are lowercase themselves.
                                string nameToLower = name.ToLower();

                                //excludes
                                if (nameToLower == Resources.STR_WebHmi || nameToLower == Resources.STR_sWebHmi ||
                                    nameToLower == Resources.STR_swupdate ||
                                    nameToLower == Resources.STR_WebTmp || 
                                    nameToLower == Resources.STR_Uloader || 
                                    nameToLower == Resources.STR_AzureEdge || 
                                    nameToLower == Resources.STR_UploadData)
                                    continue;
                                if(!System.IO.Directory.Exists(sourceDir))
                                    System.IO.Directory.CreateDirectory(sourceDir);

                                 // STR_swupdate was already skipped above, so only the prefix test
                                 // can exclude a folder from copying here.
                                 if(nameToLower != Resources.STR_swupdate && !nameToLower.StartsWith(Resources.STR_HTDocWeb))
                                 {
                                    string moveTo = Path.Combine(sourceDir, name);    
                                    int intCount = 0;
                                    SoftwareUpdate.CopyDirectoryWithCount(obj,moveTo, ref intCount); 
                                 }
                                
                                // The delete runs whether or not the folder was copied, so a
                                // STR_HTDocWeb folder is removed without any copy being kept.
                                if (System.IO.Directory.Exists(obj))
                                    System.IO.Directory.Delete(obj, true);
                            }
                            catch
                            {
                                // When copying or deleting fails, the folder's files are removed
                                // through DeleteDirFiles instead, so the web path is emptied
                                // either way.
                                if(System.IO.Directory.Exists(obj))
                                    SoftwareUpdate.DeleteDirFiles(obj);
                            }
                        }
                    }
  
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the installed SNMP agent DLL and copies the status DLL only when the
        /// storage-root copy has a strictly higher file version. Example: a root copy at 1.2 and an
        /// installed 1.3 give CompareTo &lt;= 0, so the agent root copy is deleted and the
        /// installed DLL stays.
        /// </summary>
        void UpgradeSnmpDLL()
        {
            string agentDllPath = Path.Combine(PathHelper.DefaultSystemPath, Resources.FNAME_SnmpAgentDll);
            string statusDllPath = Path.Combine(PathHelper.DefaultSystemPath, Resources.FNAME_SnmpStatusDll);

            string agentDllPathInSdCard = Path.Combine(PathHelper.DefaultWISERoot, Resources.FNAME_SnmpAgentDll);
            string statusDllPathInSdCard = Path.Combine(PathHelper.DefaultWISERoot, Resources.FNAME_SnmpStatusDll);

            string agentDllBakPath = Path.Combine(PathHelper.DefaultSystemPath, Resources.FNAME_CopySnmpAgentDll);
            
            Version factoryVersion,installerVersion;

            try
            {
                if (System.IO.File.Exists(agentDllPathInSdCard))
                {
                    factoryVersion = SnmpHelper.GetFileVersion(agentDllPathInSdCard);

                    installerVersion = SnmpHelper.GetFileVersion(agentDllPath);
                    // A root copy whose version cannot be read is treated as older. An installed
                    // DLL whose version cannot be read counts as older than any readable root
                    // copy.
                    if (factoryVersion == null || (installerVersion != null && factoryVersion.CompareTo(installerVersion) <= 0))
                    {
                        System.IO.File.Delete(agentDllPathInSdCard);
                    }
                    else
                    {
                        // The installed DLL is renamed to a backup before the new one is moved in.
                        // The backup is deleted only once the new file exists, so a failure can
                        // restore it.
                        System.IO.File.Move(agentDllPath, agentDllBakPath);
                        System.IO.File.Move(agentDllPathInSdCard, agentDllPath);
                        if (System.IO.File.Exists(agentDllPath))
                            System.IO.File.Delete(agentDllBakPath);
                    }
                }
            }
            catch
            {
                // The backup is put back only when the agent DLL path is empty. If the move itself
                // throws here, the exception leaves this method.
                if (!System.IO.File.Exists(agentDllPath) && System.IO.File.Exists(agentDllBakPath))
                {
                    System.IO.File.Move(agentDllBakPath, agentDllPath);
                }
            }

            try
            {
                if (System.IO.File.Exists(statusDllPathInSdCard))
                {
                    factoryVersion = SnmpHelper.GetFileVersion(statusDllPathInSdCard);
                    installerVersion = SnmpHelper.GetFileVersion(statusDllPath);
                    // An older or unreadable status DLL copy is left in place on the root. Unlike
                    // the agent copy, it is never deleted.
                    if (factoryVersion == null || (installerVersion != null && factoryVersion.CompareTo(installerVersion) <= 0))
                    {
                    }
                    else
                    {
                        // The copy overwrites, and the root copy is kept.
                        System.IO.File.Copy(statusDllPathInSdCard, statusDllPath, true);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the watchdog application path under the Control\Watchdog key. It returns false
        /// instead of throwing when the write fails.
        /// </summary>
        bool Proc_SetWatchdogAP()
        {
            string subKey = @"System\CurrentControlSet\Control\Watchdog";
            string keyName = Resources.STR_Watchdog_KeyName; 
            try
            {
                return RegHelper.SetValue(subKey, keyName, PathHelper.WISEWatchDogAP);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores HW_Name under the key and name taken from resources. The result is only as
        /// correct as the last model scan.
        /// </summary>
        bool Proc_SetAppKey()
        {
            string subKey = Resources.STR_WISE_I7188XA_Ident_Partnumber;
            string keyName = Resources.STR_WISE_I7188XA_Ident_Description;
            bool bResult = false;
            try
            {
                bResult = RegHelper.SetValue(subKey, keyName, HW_Name);
                return bResult;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// With the checkbox unchecked the adapter is left as it is and the method reports success.
        /// Otherwise the first interface gets the fixed address, mask, gateway and DNS from
        /// resources.
        /// </summary>
        bool Proc_SetNetAdapter()
        {
            bool flag = false;
            if (chkbxDhcpEnabled.Checked)
                flag = WriteNetworkCfgByIndex(1, Resources.STR_Net_Eth1_IP,
                                              Resources.STR_Net_Eth1_Mask, Resources.STR_Net_Eth1_Gateway,
                                              Resources.STR_Net_Eth1_DNS);
            else
                flag = true;
            return flag;
        }

        /// <summary>
        /// Index 1 uses STR_InterfaceName1, and other indexes use the prefix plus the number, for
        /// example prefix + "2". The settings are applied in order and stop at the first false, so
        /// DNS is set only after DHCP is turned off and the address, mask and gateway all succeed.
        /// </summary>
        bool WriteNetworkCfgByIndex(int index, string _ip, string _subMask, string _gateway, string _dns)
        {
            bool flag = false;
            
            if (index == 1)
                NetHelper.SetInterfaceName(Resources.STR_InterfaceName1);
            else
                NetHelper.SetInterfaceName(Resources.STR_InterfaceNamePrefix + index.ToString());
            if (NetHelper.SetEnableDHCP(false) &&
                NetHelper.SetIpAddress(_ip) &&
                NetHelper.SetSubnetMask(_subMask) &&
                NetHelper.SetGateway(_gateway))
            {
                flag = NetHelper.SetDNS(_dns);
            }
            return flag;
        }

        /// <summary>
        /// The autostart file is scanned line by line, LF or CRLF, after the key prefix is stripped.
        /// </summary>
        bool Proc_SetNetConfigFile()
        {
            // Returns false only when reading or writing the file throws. A file that does not
            // exist yet is created by the append.
            bool successFlag = false;
            try
            {
                string strAppPath = @"\Temp\fw\" + PathHelper.DefaultWISEAP;
                string strWatcherAp = @"\Temp\fw\" + PathHelper.WISEWatchDogAP;
                bool boolAppKeyExist = false;
                bool boolWatcherAppKeyExist = false;

                if (File.Exists(PathHelper.DefaultAutoInitPath))
                {
                    string text = string.Empty;
                    using (StreamReader read = new StreamReader(PathHelper.DefaultAutoInitPath))
                    {
                        text = read.ReadToEnd();
                        read.Close();
                    }

                    // Splitting on LF and trimming CR matches lines with either ending. The key
                    // name plus a space is removed before comparing, so a line that carries the
                    // key before the path still counts as the entry.
                    string[] lines = text.Split('\n');
                    foreach (string line in lines)
                    {
                        string entry = line.TrimEnd('\r').Replace(PathHelper.AP_KeyName + " ", "");
                        if (entry == strAppPath) boolAppKeyExist = true;
                        else if (entry == strWatcherAp) boolWatcherAppKeyExist = true;
                    }
                }

                // When either entry is missing, an empty line is appended first, so the new text
                // never joins a last line that has no line ending.
                if (!boolAppKeyExist || !boolWatcherAppKeyExist)
                {
                    using (StreamWriter write = new StreamWriter(PathHelper.DefaultAutoInitPath, true))
                    {
                        write.WriteLine();
                        if (!boolAppKeyExist)
                            write.WriteLine(strAppPath);

                        write.Close();
                    }
                }
                successFlag = true;
            }
            catch
            {
            }
            return successFlag;
        }

        /// <summary>
        /// Runs the reset batch file through the command interpreter. It waits up to 10 × 2 s = 20
        /// s and returns false if the process is still running or the batch file is missing.
        /// </summary>
        bool Proc_StopService()
        {
            bool bSuccess = false;
            string appPath = Path.Combine(PathHelper.AppDir, Resources.STR_ResetAllServiceBat);
            if (!System.IO.File.Exists(appPath)) return false;

            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            process.StartInfo = info;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = Resources.STR_Empty;
            process.StartInfo.FileName = Resources.STR_CMD_EXE_File;
            process.StartInfo.Arguments = String.Format(Resources.STR_Cmd_C_Bat_Quietly, appPath); 
            process.Start();

            for (int i = 0; i < 10; i++)
            {
                bSuccess = process.WaitForExit(2000);
                if (bSuccess)
                {
                    break;
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Writes two embedded files. The first goes to the directory of PathHelper.SwUpdateAP,
        /// which is created if needed. The watchdog executable goes to WISEWatchDogAP after running
        /// copies are killed, because a running copy would keep its file locked.
        /// </summary>
        bool Proc_InstallService()
        {
            bool bSuccess = false;
            try
            {
                //copy watchdog and reset bat file
                string appDirPath = Path.GetDirectoryName(PathHelper.SwUpdateAP);
                if (!System.IO.Directory.Exists(appDirPath))
                    System.IO.Directory.CreateDirectory(appDirPath);
  
                Stream stream = GetFile_Stream(Resources.FNAME_WISEWatchDog);
                if (stream != null)
                {
                    // The resource stream is copied into a MemoryStream. GetBuffer may be longer
                    // than the data, so only Length bytes are written.
                    MemoryStream memoryStream = new MemoryStream(); stream.CopyTo(memoryStream);
                    int streamLength = (int)memoryStream.Length;
                    byte[] bs = memoryStream.GetBuffer();

                    System.IO.FileStream fileStream;
                    fileStream = new System.IO.FileStream(PathHelper.SwUpdateAP, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    fileStream.Write(bs, 0, streamLength);
                    fileStream.Flush();
                    fileStream.Close();
                    bSuccess = true;
                    stream.Close();
                }

                // Processes are matched by the watchdog name. A null or empty result skips the
                // kill loop.
                ProcessHelper[] processes = ProcessHelper.GetProcesses(PathHelper.WISEWatchDogName);
                if (processes != null && processes.Length > 0)
                {
                    foreach (ProcessHelper process in processes)
                    {
                        process.Kill();
                    }
                }

                // If the old executable cannot be deleted, it is renamed with a timestamp suffix
                // so the new file can take its path. A failed rename falls through to the outer
                // catch and returns false.
                try
                {
                    if (System.IO.File.Exists(PathHelper.WISEWatchDogAP))
                        System.IO.File.Delete(PathHelper.WISEWatchDogAP);
                }
                catch
                {
                    string filenameRenamed;
                    filenameRenamed = Path.Combine(Path.GetDirectoryName(PathHelper.WISEWatchDogAP), "orgW5xxMgr" + DateTime.Now.ToString("yyyyMMdd_hhmmss"));
                    
                    System.IO.File.Move(PathHelper.WISEWatchDogAP, filenameRenamed);
                }
                // The second resource's buffer is written up to its Length, the same way as the
                // first file.
                stream = GetFile_Stream(PathHelper.WISEWatchDogName);
                if (stream != null)
                {
                    MemoryStream memoryStream = stream as MemoryStream;
                    int streamLength = (int)memoryStream.Length;
                    byte[] bs = memoryStream.GetBuffer();

                    System.IO.FileStream fileStream;
                    fileStream = new System.IO.FileStream(PathHelper.WISEWatchDogAP, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    fileStream.Write(bs, 0, streamLength);
                    fileStream.Flush();
                    fileStream.Close();
                    bSuccess = true;
                    stream.Close();
                }
            }
            catch (Exception)
            {
                bSuccess = false;
            }
            // True if either embedded file was written and no step failed.
            return bSuccess;
        }
        
        /// <summary>
        /// Reads the whole firmware file into memory and hands it to SoftwareUpdate.Process_Unzip.
        /// Only a return of 1 counts as success. A null or missing path throws inside OpenRead and
        /// is caught, returning false.
        /// </summary>
        bool FlashFirmware()
        {
            bool bSuccess = false;
            try
            {
                Stream stream = System.IO.File.OpenRead(Firmware_Path);
                if (stream != null)
                {
                    Byte[] buffer = new Byte[stream.Length];
                    // A single Read call fills the buffer, and the returned count is not checked.
                    stream.Read(buffer, 0, (int)stream.Length);
                    stream.Close();
                    
                    Instance.AddMsg("  - UnZip FW File ...");
                    if(SoftwareUpdate.Process_Unzip(buffer) == 1)
                    {
                        bSuccess = true;
                    }
                } 
            }
            catch 
            {
            }
            return bSuccess;
        }

        /// <summary>
        /// Manifest resource names are the default namespace plus the file name, for example
        /// "WISERuntime." + fileName. GetManifestResourceStream returns null when no such resource
        /// is embedded, and callers check for that.
        /// </summary>
        Stream GetFile_Stream(string fileName)
        {
            string resourceName = "WISERuntime." + fileName;

            System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();
            return assm.GetManifestResourceStream(resourceName);
            
        }

        #endregion

        #endregion

        #region Public method
        /// <summary>
        /// Replaces the newest line, for example to update a progress line in place. The list must
        /// hold at least one item, or the index of -1 throws.
        /// </summary>
        public void UpdateLastMsg(string msg)
        {
            listBox_Message.Items[listBox_Message.Items.Count - 1] = msg;
            listBox_Message.Update();
            Instance.Update();
            Application.DoEvents();  //trigger repaint and applied changes
        }

        /// <summary>
        /// DoEvents lets the list repaint while StartUpgrade blocks the UI thread. It also
        /// processes clicks, which is why btn_Start_Click guards with _isSwitching.
        /// </summary>
        public void AddMsg(string msg)
        {
            listBox_Message.Items.Add(msg);
            listBox_Message.Update();
            Instance.Update();
            Application.DoEvents();  //trigger repaint and applied changes
        }

        /// <summary>
        /// Shows only a generic failure dialog. The specific cause is the last message added to the
        /// list box.
        /// </summary>
        public void ShowErrorMsg()
        {
            MessageBox.Show(Resources.MSG_InstallFailed, Resources.MSG_InstallFailedTitle);
        }
        #endregion

        #region Designer

        /// <summary>
        /// Standard designer disposal. components stays null in this form, so only the base
        /// disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds four coloured panels of model radio buttons, each with its own CheckedChanged
        /// handler. Checked is set on rb_I7000MiNiOS7 before its handler is attached, so the
        /// default raises no event. The form's Load is wired to RadioBtn_CheckedChanged, which runs
        /// the first firmware scan when the form appears.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new MainMenu();
            this.listBox_Message = new ListBox();
            this.Button_Start = new Button();
            this.Button_About = new Button();
            this.Label_Title = new Label();
            this.Label_FW = new Label();
            this.comboBox_Version = new ComboBox();
            this.radioBtn_I7000_M7055RTU = new RadioButton();
            this.radioBtn_I7000_M7066RTU = new RadioButton();
            this.radioBtn_I7000_M7088RTU = new RadioButton();
            this.rb_M7000RTUOS7 = new RadioButton();
            this.panelRTU = new Panel();
            this.panelM7000 = new Panel();
            this.rb_M7000_M7122_EtherCAT = new RadioButton();
            this.rb_M9170_M87TCOS7 = new RadioButton();
            this.rb_I7000MiNiOS7 = new RadioButton();
            this.rb_I7000MiNiOS7_Nport = new RadioButton();
            this.rb_I87_M87TCOS7 = new RadioButton();
            this.rb_M7000MiNiOS7 = new RadioButton();
            this.panelMiniOS7 = new Panel();
            this.chkbxDhcpEnabled = new CheckBox();
            this.panelM9000 = new Panel();
            this.rb_M9000MiNiOS7 = new RadioButton();
            this.panelRTU.SuspendLayout();
            this.panelM7000.SuspendLayout();
            this.panelMiniOS7.SuspendLayout();
            this.panelM9000.SuspendLayout();
            this.SuspendLayout();
            // 
            // listBox_Message
            // 
            this.listBox_Message.Location = new Point(18, 288);
            this.listBox_Message.Name = "listBox_Message";
            this.listBox_Message.Size = new Size(344, 242);
            this.listBox_Message.TabIndex = 3;
            // 
            // Button_Start
            // 
            this.Button_Start.Font = new Font(FontFamily.GenericSansSerif.Name, 10F, FontStyle.Bold);
            this.Button_Start.Location = new Point(18, 241);
            this.Button_Start.Name = "Button_Start";
            this.Button_Start.Size = new Size(167, 41);
            this.Button_Start.TabIndex = 1;
            this.Button_Start.Text = "Start";
            this.Button_Start.Click += new EventHandler(this.btn_Start_Click);
            // 
            // Button_About
            // 
            this.Button_About.Font = new Font(FontFamily.GenericSansSerif.Name, 10F, FontStyle.Bold);
            this.Button_About.Location = new Point(191, 241);
            this.Button_About.Name = "Button_About";
            this.Button_About.Size = new Size(171, 41);
            this.Button_About.TabIndex = 2;
            this.Button_About.Text = "About";
            this.Button_About.Click += new EventHandler(this.Button_About_Click);
            // 
            // Label_Title
            // 
            this.Label_Title.BackColor = Color.Linen;
            this.Label_Title.Font = new Font(FontFamily.GenericSansSerif.Name, 10F, FontStyle.Bold);
            this.Label_Title.Location = new Point(18, 7);
            this.Label_Title.Name = "Label_Title";
            this.Label_Title.Size = new Size(340, 20);
            this.Label_Title.Text = "Installer Information";
            // 
            // Label_FW
            // 
            this.Label_FW.Location = new Point(18, 215);
            this.Label_FW.Name = "Label_FW";
            this.Label_FW.Size = new Size(75, 20);
            this.Label_FW.Text = "Firmware:";
            // 
            // comboBox_Version
            // 
            this.comboBox_Version.Location = new Point(85, 212);
            this.comboBox_Version.Name = "comboBox_Version";
            this.comboBox_Version.Size = new Size(277, 23);
            this.comboBox_Version.TabIndex = 8;
            this.comboBox_Version.SelectedIndexChanged += new EventHandler(this.comboBox_Version_SelectedIndexChanged);
            // 
            // radioBtn_I7000_M7055RTU
            // 
            this.radioBtn_I7000_M7055RTU.Location = new Point(3, 9);
            this.radioBtn_I7000_M7055RTU.Name = "radioBtn_I7000_M7055RTU";
            this.radioBtn_I7000_M7055RTU.Size = new Size(100, 20);
            this.radioBtn_I7000_M7055RTU.TabIndex = 18;
            this.radioBtn_I7000_M7055RTU.TabStop = false;
            this.radioBtn_I7000_M7055RTU.Text = Resources.STR_I7000_M7055RTU;
            this.radioBtn_I7000_M7055RTU.CheckedChanged += new EventHandler(this.radioBtn_I7000_M7055RTU_CheckedChanged);
            // 
            // radioBtn_I7000_M7066RTU
            // 
            this.radioBtn_I7000_M7066RTU.Location = new Point(3, 35);
            this.radioBtn_I7000_M7066RTU.Name = "radioBtn_I7000_M7066RTU";
            this.radioBtn_I7000_M7066RTU.Size = new Size(133, 20);
            this.radioBtn_I7000_M7066RTU.TabIndex = 19;
            this.radioBtn_I7000_M7066RTU.TabStop = false;
            this.radioBtn_I7000_M7066RTU.Text = Resources.STR_I7000_M7066RTU;
            this.radioBtn_I7000_M7066RTU.CheckedChanged += new EventHandler(this.radioBtn_I7000_M7066RTU_CheckedChanged);
            // 
            // radioBtn_I7000_M7088RTU
            // 
            this.radioBtn_I7000_M7088RTU.Location = new Point(3, 61);
            this.radioBtn_I7000_M7088RTU.Name = "radioBtn_I7000_M7088RTU";
            this.radioBtn_I7000_M7088RTU.Size = new Size(133, 20);
            this.radioBtn_I7000_M7088RTU.TabIndex = 20;
            this.radioBtn_I7000_M7088RTU.TabStop = false;
            this.radioBtn_I7000_M7088RTU.Text = Resources.STR_I7000_M7088RTU;
            this.radioBtn_I7000_M7088RTU.CheckedChanged += new EventHandler(this.radioBtn_I7000_M7088RTU_CheckedChanged);
            // 
            // rb_M7000RTUOS7
            // 
            this.rb_M7000RTUOS7.Location = new Point(3, 7);
            this.rb_M7000RTUOS7.Name = "rb_M7000RTUOS7";
            this.rb_M7000RTUOS7.Size = new Size(133, 20);
            this.rb_M7000RTUOS7.TabIndex = 21;
            this.rb_M7000RTUOS7.TabStop = false;
            this.rb_M7000RTUOS7.Text = Resources.STR_MiNiOS7_M7000;
            this.rb_M7000RTUOS7.CheckedChanged += new EventHandler(this.rb_M7000RTUOS7_CheckedChanged);
            // 
            // panelRTU
            // 
            this.panelRTU.BackColor = Color.Gold;
            this.panelRTU.Controls.Add(this.radioBtn_I7000_M7055RTU);
            this.panelRTU.Controls.Add(this.radioBtn_I7000_M7088RTU);
            this.panelRTU.Controls.Add(this.radioBtn_I7000_M7066RTU);
            this.panelRTU.Location = new Point(191, 31);
            this.panelRTU.Name = "panelRTU";
            this.panelRTU.Size = new Size(171, 90);
            // 
            // panelM7000
            // 
            this.panelM7000.BackColor = Color.LightGreen;
            this.panelM7000.Controls.Add(this.rb_M7000_M7122_EtherCAT);
            this.panelM7000.Controls.Add(this.rb_M7000RTUOS7);
            this.panelM7000.Location = new Point(191, 118);
            this.panelM7000.Name = "panelM7000";
            this.panelM7000.Size = new Size(171, 55);
            // 
            // rb_M7000_M7122_EtherCAT
            // 
            this.rb_M7000_M7122_EtherCAT.Location = new Point(3, 31);
            this.rb_M7000_M7122_EtherCAT.Name = "rb_M7000_M7122_EtherCAT";
            this.rb_M7000_M7122_EtherCAT.Size = new Size(133, 20);
            this.rb_M7000_M7122_EtherCAT.TabIndex = 22;
            this.rb_M7000_M7122_EtherCAT.TabStop = false;
            this.rb_M7000_M7122_EtherCAT.Text = Resources.STR_MiNiOS7_M7122_ECAT;
            this.rb_M7000_M7122_EtherCAT.CheckedChanged += new EventHandler(this.rb_M7000_M7122_EtherCAT_CheckedChanged);
            // 
            // rb_M9170_M87TCOS7
            // 
            this.rb_M9170_M87TCOS7.BackColor = Color.LightSkyBlue;
            this.rb_M9170_M87TCOS7.Location = new Point(3, 87);
            this.rb_M9170_M87TCOS7.Name = "rb_M9170_M87TCOS7";
            this.rb_M9170_M87TCOS7.Size = new Size(141, 20);
            this.rb_M9170_M87TCOS7.TabIndex = 15;
            this.rb_M9170_M87TCOS7.TabStop = false;
            this.rb_M9170_M87TCOS7.Text = Resources.STR_MiNiOS7_M9170;
            this.rb_M9170_M87TCOS7.CheckedChanged += new EventHandler(this.rb_M9170_M87TCOS7_CheckedChanged);
            // 
            // rb_I7000MiNiOS7
            // 
            this.rb_I7000MiNiOS7.BackColor = Color.LightSkyBlue;
            this.rb_I7000MiNiOS7.Checked = true;
            this.rb_I7000MiNiOS7.Location = new Point(3, 9);
            this.rb_I7000MiNiOS7.Name = "rb_I7000MiNiOS7";
            this.rb_I7000MiNiOS7.Size = new Size(100, 20);
            this.rb_I7000MiNiOS7.TabIndex = 5;
            this.rb_I7000MiNiOS7.TabStop = false;
            this.rb_I7000MiNiOS7.Text = Resources.STR_MiNiOS7;
            this.rb_I7000MiNiOS7.CheckedChanged += new EventHandler(this.rb_I7000MiNiOS7_CheckedChanged);
            // 
            // rb_I7000MiNiOS7_Nport
            // 
            this.rb_I7000MiNiOS7_Nport.BackColor = Color.LightSkyBlue;
            this.rb_I7000MiNiOS7_Nport.Location = new Point(3, 35);
            this.rb_I7000MiNiOS7_Nport.Name = "rb_I7000MiNiOS7_Nport";
            this.rb_I7000MiNiOS7_Nport.Size = new Size(147, 20);
            this.rb_I7000MiNiOS7_Nport.TabIndex = 6;
            this.rb_I7000MiNiOS7_Nport.TabStop = false;
            this.rb_I7000MiNiOS7_Nport.Text = Resources.STR_MiNiOS7_Nport;
            this.rb_I7000MiNiOS7_Nport.CheckedChanged += new EventHandler(this.rb_I7000MiNiOS7_Nport_CheckedChanged);
            // 
            // rb_I87_M87TCOS7
            // 
            this.rb_I87_M87TCOS7.BackColor = Color.LightSkyBlue;
            this.rb_I87_M87TCOS7.Location = new Point(3, 61);
            this.rb_I87_M87TCOS7.Name = "rb_I87_M87TCOS7";
            this.rb_I87_M87TCOS7.Size = new Size(141, 20);
            this.rb_I87_M87TCOS7.TabIndex = 12;
            this.rb_I87_M87TCOS7.TabStop = false;
            this.rb_I87_M87TCOS7.Text = Resources.STR_MiNiOS7_M9000;
            this.rb_I87_M87TCOS7.CheckedChanged += new EventHandler(this.rb_I87_M87TCOS7_CheckedChanged);
            // 
            // rb_M7000MiNiOS7
            // 
            this.rb_M7000MiNiOS7.BackColor = Color.LightSkyBlue;
            this.rb_M7000MiNiOS7.Location = new Point(3, 113);
            this.rb_M7000MiNiOS7.Name = "rb_M7000MiNiOS7";
            this.rb_M7000MiNiOS7.Size = new Size(126, 20);
            this.rb_M7000MiNiOS7.TabIndex = 11;
            this.rb_M7000MiNiOS7.TabStop = false;
            this.rb_M7000MiNiOS7.Text = Resources.STR_MTCPiconOS;
            this.rb_M7000MiNiOS7.CheckedChanged += new EventHandler(this.rb_M7000MiNiOS7_CheckedChanged);
            // 
            // panelMiniOS7
            // 
            this.panelMiniOS7.BackColor = Color.LightSkyBlue;
            this.panelMiniOS7.Controls.Add(this.rb_M7000MiNiOS7);
            this.panelMiniOS7.Controls.Add(this.rb_I87_M87TCOS7);
            this.panelMiniOS7.Controls.Add(this.rb_I7000MiNiOS7_Nport);
            this.panelMiniOS7.Controls.Add(this.rb_I7000MiNiOS7);
            this.panelMiniOS7.Controls.Add(this.rb_M9170_M87TCOS7);
            this.panelMiniOS7.Location = new Point(18, 31);
            this.panelMiniOS7.Name = "panelMiniOS7";
            this.panelMiniOS7.Size = new Size(167, 142);
            // 
            // chkbxDhcpEnabled
            // 
            this.chkbxDhcpEnabled.Location = new Point(191, 7);
            this.chkbxDhcpEnabled.Name = "chkbxDhcpEnabled";
            this.chkbxDhcpEnabled.Size = new Size(171, 20);
            this.chkbxDhcpEnabled.TabIndex = 13;
            this.chkbxDhcpEnabled.Text = "DHCP Enabled";
            this.chkbxDhcpEnabled.Visible = false;
            // 
            // panelM9000
            // 
            this.panelM9000.BackColor = Color.Violet;
            this.panelM9000.Controls.Add(this.rb_M9000MiNiOS7);
            this.panelM9000.Location = new Point(18, 170);
            this.panelM9000.Name = "panelM9000";
            this.panelM9000.Size = new Size(167, 36);
            // 
            // rb_M9000MiNiOS7
            // 
            this.rb_M9000MiNiOS7.Location = new Point(3, 7);
            this.rb_M9000MiNiOS7.Name = "rb_M9000MiNiOS7";
            this.rb_M9000MiNiOS7.Size = new Size(141, 20);
            this.rb_M9000MiNiOS7.TabIndex = 21;
            this.rb_M9000MiNiOS7.TabStop = false;
            this.rb_M9000MiNiOS7.Text = Resources.STR_MiNiOS7_ET7000;
            this.rb_M9000MiNiOS7.CheckedChanged += new EventHandler(this.rb_M9000MiNiOS7_CheckedChanged);
            // 
            // MainForm
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.AutoScroll = true;
            this.BackColor = Color.Linen;
            this.ClientSize = new Size(381, 545);
            this.Controls.Add(this.panelM9000);
            this.Controls.Add(this.chkbxDhcpEnabled);
            this.Controls.Add(this.panelM7000);
            this.Controls.Add(this.comboBox_Version);
            this.Controls.Add(this.Label_FW);
            this.Controls.Add(this.Label_Title);
            this.Controls.Add(this.listBox_Message);
            this.Controls.Add(this.Button_About);
            this.Controls.Add(this.Button_Start);
            this.Controls.Add(this.panelMiniOS7);
            this.Controls.Add(this.panelRTU);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Installer";
            this.Load += new EventHandler(this.RadioBtn_CheckedChanged);
            this.panelRTU.ResumeLayout(false);
            this.panelM7000.ResumeLayout(false);
            this.panelMiniOS7.ResumeLayout(false);
            this.panelM9000.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}

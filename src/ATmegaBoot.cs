/*
 * Drives a serial bootloader session that writes Intel HEX flash and EEPROM images and lock bits
 * into a target microcontroller, from one WinForms window. FillFlash and FillEEprom parse the
 * chosen files into the Flash and EEprom buffers. The target then steers everything one character
 * at a time through Comm1_DataReceived, which calls SendFlashPage, SendEEpromByte and SendLockBit.
 * Those methods share cursor fields (PagePtr, BytePtr, MemType, Retry) that persist across
 * received characters. Port, speed, control lines, lock bits and file paths are saved under the
 * HKCU key Software\ATmegaLoader and restored at load. UI updates go through Invoke-marshalling
 * helpers because serial events arrive off the UI thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO.Ports;
using Microsoft.Win32;
using System.IO;


namespace ATmega {
    /// <summary>
    /// Main window; all of its state lives in the fields below and is driven by control events and
    /// by Comm1's DataReceived event.
    /// </summary>
    public class ATmegaBoot : System.Windows.Forms.Form {
        
        #region Eigene Variablen
        
		/// <summary>
		/// Highest flash byte address that received data in the last FillFlash parse; SendFlashPage
		/// stops once a page would start past it.
		/// </summary>
		int FlashMax                        = 0;
        /// <summary>
        /// Lowest flash byte address that received data; FillFlash starts it at 0xffff so the first
        /// data record lowers it. It only feeds the loaded-byte count message.
        /// </summary>
        int   FlashMin                      = 0;
        /// <summary>
        /// Set from the EEPROM-size character reported by the target; SendEEpromByte only checks
        /// that it is nonzero before updating the progress bar.
        /// </summary>
        int   EEpromSizeInt                 = 0;
        /// <summary>
        /// Path of the flash HEX file that FillFlash opens; it is set from the file dialog or
        /// restored from the registry at load.
        /// </summary>
        string FlashFileNameHex             = "";
        /// <summary>
        /// Flash image indexed by absolute byte address, allocated in ATmegaBoot_Load and filled
        /// with 0xff before each parse so unused bytes read as erased.
        /// </summary>
        byte[]  Flash;
       
        /// <summary>
        /// Delegate types that let the Set* helpers and SendMessage re-invoke themselves on the UI
        /// thread when called from the serial event thread.
        /// </summary>
        private delegate void SetProgressBarCallback(int max, int val);
        private delegate void SetStatusTextCallback(String Message);
        private delegate void SetMessageListCallback(String Message);
        private delegate void SetLabelTextCallback(String Message, Label label);

		/// <summary>
		/// EEPROM counterparts of FlashMin/FlashMax, maintained by FillEEprom; EEpromMax also ends
		/// the byte transfer in SendEEpromByte.
		/// </summary>
		int EEpromMin = 0;
		int EEpromMax = 0;
		/// <summary>
		/// Index of the next flash page to send. Comm1_DataReceived increments it after each
		/// SendFlashPage call and steps it back by one to resend on '@'.
		/// </summary>
		int PagePtr = 0;
		/// <summary>
		/// Page size in bytes, taken from the page-size character the target sends ('Q' to 'V');
		/// SendFlashPage uses it for offsets, length and progress.
		/// </summary>
		int PageSizeInt;
		/// <summary>
		/// True only when the last FillFlash returned success; when the target asks to start and
		/// this is false, the flash phase is ended at once.
		/// </summary>
		bool FlashOpened=false;
		bool EEpromOpened = false;
		/// <summary>
		/// Counts resend requests ('@') during a transfer; above 3 the session is abandoned, and a
		/// nonzero value changes the final success text.
		/// </summary>
		int Retry=0;
        byte[] EEprom;
        /// <summary>
        /// Parallel to EEprom: true only for addresses that a data record wrote, so SendEEpromByte
        /// skips every other byte.
        /// </summary>
        bool[] EEpromUse;
        string EEpromFileNameHex            = "";
        /// <summary>
        /// Selects which memory the '!' and '@' acknowledgements drive: 'F' for flash pages, 'E'
        /// for EEPROM bytes.
        /// </summary>
        char MemType                        = 'F';
        /// <summary>
        /// Address of the next EEPROM byte to send; SendEEpromByte may move it forward past unused
        /// addresses before sending.
        /// </summary>
        int BytePtr                         = 0;
        

        
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox FlashFileName;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox EEpromFileName;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.CheckBox BLB12;
        private System.Windows.Forms.CheckBox BLB11;
        private System.Windows.Forms.CheckBox BLB02;
        private System.Windows.Forms.CheckBox BLB01;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.GroupBox groupBox8;
        private System.Windows.Forms.GroupBox groupBox10;
        private System.Windows.Forms.ComboBox CommSpeed;
        private System.Windows.Forms.ComboBox PortSelect;
        private System.Windows.Forms.Button FlashOpen;
        private System.Windows.Forms.Button EEpromOpen;
        private System.Windows.Forms.Button SendReset;
        private System.Windows.Forms.Button MonitorButton;
        private System.Windows.Forms.Button PortOpenClose;
        private System.Windows.Forms.TextBox Status;
        private System.Windows.Forms.ProgressBar ProgressBar;
        private System.Windows.Forms.CheckBox RTS;
        private System.Windows.Forms.CheckBox DTR;
        private System.Windows.Forms.ListBox MessageList;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label Device;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Serial link to the target; its DataReceived handler is the protocol engine, and
        /// CommSetup sets its name, speed and control lines.
        /// </summary>
        private System.IO.Ports.SerialPort Comm1;
        private System.Windows.Forms.OpenFileDialog OpenFileDialog;
        private System.Windows.Forms.Label EEpromSize;
        private System.Windows.Forms.Label FlashSize;
        private System.Windows.Forms.Label BootSize;
        private System.Windows.Forms.Label PageSize;
        private System.Windows.Forms.ToolTip ToolTip;
        /// <summary>
        /// Shows the raw characters received from the target, wrapped at 36 characters;
        /// MonitorButton toggles whether it is visible.
        /// </summary>
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Label lblComm;


        #endregion
        #region Vom Designer genierter Code
        /// <summary>
        /// Designerunterstützung - Ändern Sie nicht die folgenden Zeilen.
        /// </summary>
		private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ATmegaBoot));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.FlashOpen = new System.Windows.Forms.Button();
            this.FlashFileName = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.EEpromOpen = new System.Windows.Forms.Button();
            this.EEpromFileName = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.lblInfo = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.BLB12 = new System.Windows.Forms.CheckBox();
            this.BLB11 = new System.Windows.Forms.CheckBox();
            this.BLB02 = new System.Windows.Forms.CheckBox();
            this.BLB01 = new System.Windows.Forms.CheckBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.lblComm = new System.Windows.Forms.Label();
            this.RTS = new System.Windows.Forms.CheckBox();
            this.PortOpenClose = new System.Windows.Forms.Button();
            this.DTR = new System.Windows.Forms.CheckBox();
            this.CommSpeed = new System.Windows.Forms.ComboBox();
            this.PortSelect = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.EEpromSize = new System.Windows.Forms.Label();
            this.FlashSize = new System.Windows.Forms.Label();
            this.BootSize = new System.Windows.Forms.Label();
            this.PageSize = new System.Windows.Forms.Label();
            this.Device = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.MessageList = new System.Windows.Forms.ListBox();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.Status = new System.Windows.Forms.TextBox();
            this.groupBox8 = new System.Windows.Forms.GroupBox();
            this.ProgressBar = new System.Windows.Forms.ProgressBar();
            this.groupBox10 = new System.Windows.Forms.GroupBox();
            this.SendReset = new System.Windows.Forms.Button();
            this.MonitorButton = new System.Windows.Forms.Button();
            this.Comm1 = new System.IO.Ports.SerialPort(this.components);
            this.OpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.ToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.groupBox8.SuspendLayout();
            this.groupBox10.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.FlashOpen);
            this.groupBox1.Controls.Add(this.FlashFileName);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // FlashOpen
            // 
            this.FlashOpen.ForeColor = System.Drawing.Color.Green;
            resources.ApplyResources(this.FlashOpen, "FlashOpen");
            this.FlashOpen.Name = "FlashOpen";
            this.FlashOpen.UseVisualStyleBackColor = true;
            this.FlashOpen.Click += new System.EventHandler(this.FlashOpen_Click);
            // 
            // FlashFileName
            // 
            this.FlashFileName.AllowDrop = true;
            this.FlashFileName.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            resources.ApplyResources(this.FlashFileName, "FlashFileName");
            this.FlashFileName.Name = "FlashFileName";
            this.FlashFileName.ReadOnly = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.EEpromOpen);
            this.groupBox2.Controls.Add(this.EEpromFileName);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // EEpromOpen
            // 
            this.EEpromOpen.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(0)))));
            resources.ApplyResources(this.EEpromOpen, "EEpromOpen");
            this.EEpromOpen.Name = "EEpromOpen";
            this.EEpromOpen.UseVisualStyleBackColor = true;
            this.EEpromOpen.Click += new System.EventHandler(this.EEpromOpen_Click);
            // 
            // EEpromFileName
            // 
            this.EEpromFileName.AllowDrop = true;
            this.EEpromFileName.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(192)))));
            resources.ApplyResources(this.EEpromFileName, "EEpromFileName");
            this.EEpromFileName.Name = "EEpromFileName";
            this.EEpromFileName.ReadOnly = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.lblInfo);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.BLB12);
            this.groupBox3.Controls.Add(this.BLB11);
            this.groupBox3.Controls.Add(this.BLB02);
            this.groupBox3.Controls.Add(this.BLB01);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // lblInfo
            // 
            resources.ApplyResources(this.lblInfo, "lblInfo");
            this.lblInfo.ForeColor = System.Drawing.Color.Green;
            this.lblInfo.Name = "lblInfo";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.SystemColors.ButtonShadow;
            this.label1.Name = "label1";
            // 
            // BLB12
            // 
            resources.ApplyResources(this.BLB12, "BLB12");
            this.BLB12.Name = "BLB12";
            this.BLB12.UseVisualStyleBackColor = true;
            this.BLB12.CheckedChanged += new System.EventHandler(this.BLB12_CheckedChanged);
            // 
            // BLB11
            // 
            resources.ApplyResources(this.BLB11, "BLB11");
            this.BLB11.Name = "BLB11";
            this.BLB11.UseVisualStyleBackColor = true;
            this.BLB11.CheckedChanged += new System.EventHandler(this.BLB11_CheckedChanged);
            // 
            // BLB02
            // 
            resources.ApplyResources(this.BLB02, "BLB02");
            this.BLB02.Name = "BLB02";
            this.BLB02.UseVisualStyleBackColor = true;
            this.BLB02.CheckedChanged += new System.EventHandler(this.BLB02_CheckedChanged);
            // 
            // BLB01
            // 
            resources.ApplyResources(this.BLB01, "BLB01");
            this.BLB01.Name = "BLB01";
            this.BLB01.UseVisualStyleBackColor = true;
            this.BLB01.CheckedChanged += new System.EventHandler(this.BLB01_CheckedChanged);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.lblComm);
            this.groupBox4.Controls.Add(this.RTS);
            this.groupBox4.Controls.Add(this.PortOpenClose);
            this.groupBox4.Controls.Add(this.DTR);
            this.groupBox4.Controls.Add(this.CommSpeed);
            this.groupBox4.Controls.Add(this.PortSelect);
            this.groupBox4.Controls.Add(this.label2);
            this.groupBox4.Controls.Add(this.label3);
            resources.ApplyResources(this.groupBox4, "groupBox4");
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.TabStop = false;
            // 
            // lblComm
            // 
            resources.ApplyResources(this.lblComm, "lblComm");
            this.lblComm.Name = "lblComm";
            // 
            // RTS
            // 
            resources.ApplyResources(this.RTS, "RTS");
            this.RTS.Name = "RTS";
            this.RTS.UseVisualStyleBackColor = true;
            this.RTS.CheckedChanged += new System.EventHandler(this.RTS_CheckedChanged);
            // 
            // PortOpenClose
            // 
            this.PortOpenClose.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            resources.ApplyResources(this.PortOpenClose, "PortOpenClose");
            this.PortOpenClose.Name = "PortOpenClose";
            this.PortOpenClose.UseVisualStyleBackColor = true;
            this.PortOpenClose.Click += new System.EventHandler(this.PortOpenClose_Click);
            // 
            // DTR
            // 
            resources.ApplyResources(this.DTR, "DTR");
            this.DTR.Name = "DTR";
            this.DTR.UseVisualStyleBackColor = true;
            this.DTR.CheckedChanged += new System.EventHandler(this.DTR_CheckedChanged);
            // 
            // CommSpeed
            // 
            this.CommSpeed.ForeColor = System.Drawing.Color.Green;
            this.CommSpeed.FormattingEnabled = true;
            this.CommSpeed.Items.AddRange(new object[] {
            resources.GetString("CommSpeed.Items"),
            resources.GetString("CommSpeed.Items1"),
            resources.GetString("CommSpeed.Items2"),
            resources.GetString("CommSpeed.Items3"),
            resources.GetString("CommSpeed.Items4"),
            resources.GetString("CommSpeed.Items5"),
            resources.GetString("CommSpeed.Items6"),
            resources.GetString("CommSpeed.Items7"),
            resources.GetString("CommSpeed.Items8")});
            resources.ApplyResources(this.CommSpeed, "CommSpeed");
            this.CommSpeed.Name = "CommSpeed";
            this.CommSpeed.SelectedIndexChanged += new System.EventHandler(this.CommSpeed_SelectedIndexChanged);
            // 
            // PortSelect
            // 
            this.PortSelect.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(192)))));
            this.PortSelect.FormattingEnabled = true;
            this.PortSelect.Items.AddRange(new object[] {
            resources.GetString("PortSelect.Items"),
            resources.GetString("PortSelect.Items1"),
            resources.GetString("PortSelect.Items2"),
            resources.GetString("PortSelect.Items3"),
            resources.GetString("PortSelect.Items4"),
            resources.GetString("PortSelect.Items5"),
            resources.GetString("PortSelect.Items6"),
            resources.GetString("PortSelect.Items7"),
            resources.GetString("PortSelect.Items8"),
            resources.GetString("PortSelect.Items9"),
            resources.GetString("PortSelect.Items10"),
            resources.GetString("PortSelect.Items11"),
            resources.GetString("PortSelect.Items12"),
            resources.GetString("PortSelect.Items13"),
            resources.GetString("PortSelect.Items14"),
            resources.GetString("PortSelect.Items15"),
            resources.GetString("PortSelect.Items16"),
            resources.GetString("PortSelect.Items17"),
            resources.GetString("PortSelect.Items18")});
            resources.ApplyResources(this.PortSelect, "PortSelect");
            this.PortSelect.Name = "PortSelect";
            this.PortSelect.SelectedIndexChanged += new System.EventHandler(this.PortSelect_SelectionChangeCommitted);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.EEpromSize);
            this.groupBox5.Controls.Add(this.FlashSize);
            this.groupBox5.Controls.Add(this.BootSize);
            this.groupBox5.Controls.Add(this.PageSize);
            this.groupBox5.Controls.Add(this.Device);
            this.groupBox5.Controls.Add(this.label8);
            this.groupBox5.Controls.Add(this.label7);
            this.groupBox5.Controls.Add(this.label6);
            this.groupBox5.Controls.Add(this.label5);
            this.groupBox5.Controls.Add(this.label4);
            resources.ApplyResources(this.groupBox5, "groupBox5");
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.TabStop = false;
            // 
            // EEpromSize
            // 
            resources.ApplyResources(this.EEpromSize, "EEpromSize");
            this.EEpromSize.ForeColor = System.Drawing.Color.Blue;
            this.EEpromSize.Name = "EEpromSize";
            // 
            // FlashSize
            // 
            resources.ApplyResources(this.FlashSize, "FlashSize");
            this.FlashSize.ForeColor = System.Drawing.Color.Blue;
            this.FlashSize.Name = "FlashSize";
            // 
            // BootSize
            // 
            resources.ApplyResources(this.BootSize, "BootSize");
            this.BootSize.ForeColor = System.Drawing.Color.Blue;
            this.BootSize.Name = "BootSize";
            // 
            // PageSize
            // 
            resources.ApplyResources(this.PageSize, "PageSize");
            this.PageSize.ForeColor = System.Drawing.Color.Blue;
            this.PageSize.Name = "PageSize";
            // 
            // Device
            // 
            resources.ApplyResources(this.Device, "Device");
            this.Device.ForeColor = System.Drawing.Color.Blue;
            this.Device.Name = "Device";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.MessageList);
            resources.ApplyResources(this.groupBox6, "groupBox6");
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.TabStop = false;
            // 
            // MessageList
            // 
            this.MessageList.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(224)))), ((int)(((byte)(192)))));
            this.MessageList.ForeColor = System.Drawing.Color.MediumBlue;
            this.MessageList.FormattingEnabled = true;
            resources.ApplyResources(this.MessageList, "MessageList");
            this.MessageList.Name = "MessageList";
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.Status);
            resources.ApplyResources(this.groupBox7, "groupBox7");
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.TabStop = false;
            // 
            // Status
            // 
            this.Status.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(224)))), ((int)(((byte)(192)))));
            resources.ApplyResources(this.Status, "Status");
            this.Status.Name = "Status";
            this.Status.ReadOnly = true;
            // 
            // groupBox8
            // 
            this.groupBox8.Controls.Add(this.ProgressBar);
            resources.ApplyResources(this.groupBox8, "groupBox8");
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.TabStop = false;
            // 
            // ProgressBar
            // 
            resources.ApplyResources(this.ProgressBar, "ProgressBar");
            this.ProgressBar.Name = "ProgressBar";
            // 
            // groupBox10
            // 
            this.groupBox10.Controls.Add(this.SendReset);
            this.groupBox10.Controls.Add(this.MonitorButton);
            resources.ApplyResources(this.groupBox10, "groupBox10");
            this.groupBox10.Name = "groupBox10";
            this.groupBox10.TabStop = false;
            // 
            // SendReset
            // 
            this.SendReset.ForeColor = System.Drawing.Color.Blue;
            resources.ApplyResources(this.SendReset, "SendReset");
            this.SendReset.Name = "SendReset";
            this.SendReset.UseVisualStyleBackColor = true;
            this.SendReset.Click += new System.EventHandler(this.SendReset_Click);
            // 
            // MonitorButton
            // 
            this.MonitorButton.ForeColor = System.Drawing.Color.Gray;
            resources.ApplyResources(this.MonitorButton, "MonitorButton");
            this.MonitorButton.Name = "MonitorButton";
            this.MonitorButton.UseVisualStyleBackColor = true;
            this.MonitorButton.Click += new System.EventHandler(this.MonitorButton_Click);
            // 
            // Comm1
            // 
            this.Comm1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.Comm1_DataReceived);
            // 
            // ATmegaBoot
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(220)))), ((int)(((byte)(255)))));
            this.Controls.Add(this.groupBox10);
            this.Controls.Add(this.groupBox8);
            this.Controls.Add(this.groupBox7);
            this.Controls.Add(this.groupBox6);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ATmegaBoot";
            this.Load += new System.EventHandler(this.ATmegaBoot_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox6.ResumeLayout(false);
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            this.groupBox8.ResumeLayout(false);
            this.groupBox10.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion
		
		/// <summary>
		/// Builds the controls only; buffers, saved settings and the port are set up later in
		/// ATmegaBoot_Load.
		/// </summary>
		public ATmegaBoot(){
			InitializeComponent();

        }
        
		#region Events
		/// <summary>
		/// Allocates the memory images, restores saved settings from the registry, opens the port
		/// and preloads the saved flash file. If the registry key is absent, key stays null and
		/// each later GetValue throws, so every catch falls back to its default. Setting
		/// SelectedIndex or Checked here raises the matching change handlers, which reopen the port
		/// and write the values back to the registry.
		/// </summary>
		private void ATmegaBoot_Load(object sender, System.EventArgs e) {
            // Buffer sizes bound the addresses the HEX parsers can store: 512 KiB of flash and 128
            // KiB of EEPROM, with a matching usage map.
            Flash = new byte[512*1024];
            EEprom = new byte[128*1024];
            EEpromUse = new bool[128 * 1024];


            // Opened read-only; the writable handlers elsewhere open the same key with write
            // access or create it.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader");
            if (key == null)  {
                FlashFileName.Text      = "";
                EEpromFileName.Text     = "";
                PortSelect.SelectedIndex = 0;
                CommSpeed.SelectedIndex = 0;
            }

            try {
                if (key.GetValue("FlashFileName") != null)  
                {
                    FlashFileNameHex = key.GetValue("FlashFileName").ToString();
                    FlashFileName.Text = FlashFileNameHex;
                }
                else {
                    FlashFileName.Text = "";
                }

            }
            catch {
                FlashFileName.Text = "";
            }


			try {
				if (key.GetValue("EEpromFileName") != null) {
                    EEpromFileNameHex = key.GetValue("EEpromFileName").ToString();
                    EEpromFileName.Text = EEpromFileNameHex;
				}
				else {
					EEpromFileName.Text = "";
				}

            }
            catch {
                EEpromFileName.Text = "";
            }


            try {
                if (key.GetValue("CommPort") != null) {
                    // The stored value is the combo-box index, not a port name; CommSetup maps
                    // index n to COM(n+1).
                    PortSelect.SelectedIndex = Convert.ToInt16(key.GetValue("CommPort").ToString());
                }
                else {
                    PortSelect.SelectedIndex = 0;
                }

            }
            catch {
                PortSelect.SelectedIndex = 0;
            }


            try {
                if (key.GetValue("CommSpeed") != null) {
                    CommSpeed.SelectedIndex = Convert.ToInt16(key.GetValue("CommSpeed").ToString());
                }
                else {
                    CommSpeed.SelectedIndex = 0;
                }

            }
            catch {
                CommSpeed.SelectedIndex = 0;
            }


            try {
                if (key.GetValue("CommDTR") != null) {
                    // When the port is already open the line state is applied at once; otherwise
                    // CommSetup applies it when the port opens.
                    DTR.Checked = Convert.ToBoolean(key.GetValue("CommDTR").ToString());
                    if (Comm1.IsOpen) {
                        if (DTR.Checked == true) {
                            Comm1.DtrEnable = true;
                        }
                        else {
                            Comm1.DtrEnable = false;
                        }
                    }
                }
            }
            catch {
            }


            try {
                if (key.GetValue("CommRTS") != null) {
                    RTS.Checked = Convert.ToBoolean(key.GetValue("CommRTS").ToString());
                    if (Comm1.IsOpen) {
                        if (RTS.Checked == true) {
                            Comm1.RtsEnable = true;
                        }
                        else {
                            Comm1.RtsEnable = false;
                        }
                    }
                }
            }
            catch {
            }


            try {
                if (key.GetValue("BLB12") != null) {
                    BLB12.Checked = Convert.ToBoolean(key.GetValue("BLB12").ToString());
                }
            }
            catch {
            }

            try {
                if (key.GetValue("BLB11") != null) {
                    BLB11.Checked = Convert.ToBoolean(key.GetValue("BLB11").ToString());
                }
            }
            catch {
            }

            try {
                if (key.GetValue("BLB02") != null) {
                    BLB02.Checked = Convert.ToBoolean(key.GetValue("BLB02").ToString());
                }
            }
            catch {
            }

            try {
                if (key.GetValue("BLB01") != null) {
                    BLB01.Checked = Convert.ToBoolean(key.GetValue("BLB01").ToString());
                }
            }
            catch {
            }


            try {
                // Final open attempt using the restored indices. On failure both selectors go back
                // to index 0, which fires their handlers and retries with COM1 at 2400 baud.
                if (CommSetup(PortSelect.SelectedIndex, CommSpeed.SelectedIndex) == false) {
                    PortSelect.SelectedIndex = 0;
                    CommSpeed.SelectedIndex = 0;
                }
            }
            catch {
            }


            SetStatusText("准备就绪, 等待目标");
            // Only flash is preloaded at startup; the saved EEPROM path is shown but not parsed,
            // so EEpromOpened stays false until the EEPROM file is chosen again.
            FlashOpened = FillFlash();
            if (FlashOpened == false) {
                SetStatusText("没有载入闪存文件...  请先打开文件!");
				FlashFileName.Text="";
			}

            ToolTip.SetToolTip(PortOpenClose, "关闭 & 打开电脑串口.");
            ToolTip.SetToolTip(MonitorButton, "终端显示器 (调试有用)");
            ToolTip.SetToolTip(SendReset, "发送复位字符, 可复位MCU, 字符串'RST'");
            ToolTip.SetToolTip(DTR, "启用 DTR (用于复位目标芯片或者为 RS485 转换器提供电源)");
            ToolTip.SetToolTip(RTS, "启用 RTS (用于复位目标芯片或者为 RS485 转换器提供电源)");
            ToolTip.SetToolTip(Status, "程序状态");
            ToolTip.SetToolTip(PortSelect, "选择连接到目标的串口");
            ToolTip.SetToolTip(ProgressBar, "Flash/EEprom 编程进度");
            ToolTip.SetToolTip(MessageList, "程序状态信息");
            ToolTip.SetToolTip(EEpromSize, "目标芯片EEprom容量( 字节)");
            ToolTip.SetToolTip(FlashSize, "目标芯片Flash容量 (字节)");
            ToolTip.SetToolTip(BootSize, "目标芯片Bootloader容量 (字)");
            ToolTip.SetToolTip(PageSize, "目标芯片页容量 (字节)");
            ToolTip.SetToolTip(Device, "目标芯片类型");
            ToolTip.SetToolTip(CommSpeed, "选择通讯速度 (波特率)");
            ToolTip.SetToolTip(BLB01, "BLB01->Lock bit 设置");
            ToolTip.SetToolTip(BLB02, "BLB02->Lock bit 设置");
            ToolTip.SetToolTip(BLB11, "BLB11->Lock bit 设置");
            ToolTip.SetToolTip(BLB12, "BLB12->Lock bit 设置");
            ToolTip.SetToolTip(EEpromOpen, "载入需要编程EEprom数据文件(HEX格式)");
            ToolTip.SetToolTip(FlashOpen, "载入需要编程闪存数据文件(HEX格式)");
            ToolTip.SetToolTip(EEpromFileName, "已载入的EEprom数据文件的文件名(HEX格式)");
            ToolTip.SetToolTip(FlashFileName, "已载入的闪存数据文件的文件名(HEX格式)");


        }
        
		/// <summary>
		/// Runs on the serial event thread and consumes every pending byte, one character at a
		/// time. Each character is checked against all protocol rules in sequence, so one character
		/// can act more than once; for example 'E' both names a device and is compared with '!' or
		/// '@' state. Every UI change goes through the Invoke-based helpers.
		/// </summary>
		private void Comm1_DataReceived(object sender, SerialDataReceivedEventArgs e) {

            // ReceivedBytesThreshold is 1, so this event can fire for single bytes; draining the
            // buffer in a loop handles bursts.
            while (Comm1.BytesToRead > 0) {
                char character = (char)Comm1.ReadByte();
                SetLabelText(lblInfo.Text + character.ToString(), lblInfo);
                // Wraps the monitor line: with 35 characters shown, the 36th makes the length 36,
                // and the label is reset to show only that character.
                if (lblInfo.Text.Length >= 36) {
                    SetLabelText(character.ToString(), lblInfo);
                }

                // Echoes 85, which is 'U' in ASCII, back to the target.
                if (character == 'U') {
                    CommWriteByte(85);
                }

                if (character == 'X') {
                    SetStatusText("MCU已退出BootLoader系统");
                }
                if (character == '8') {
                    SetStatusText("复位并成功更新MCU程序!");
                }

                

                // Start of a programming session: reply '<', clear the message list and switch to
                // flash mode. If no flash file is loaded, two 0xff bytes end the flash phase at
                // once and one reply character is read and discarded.
                if (character == '>') {
                    CommWriteChar('<');         // Start Prog
                    MemType = 'F';
                    SendMessage("");
                    Retry = 0;
                    SetLabelText(">", lblInfo);
                    if (FlashOpened == true) {
                        PagePtr = 0;
                        Retry = 0;
                        SetStatusText("正在编程闪存.... 请等待...");

                    }
                    else {
                        SetStatusText("没有载入闪存文件...  请先打开文件!");
                        MemType = 'E';
                        // A pair of 0xff bytes is the end marker; SendFlashPage and SendEEpromByte
                        // send the same pair when their data runs out.
                        CommWriteByte(255);    // send end
                        CommWriteByte(255);    // send end
                        Comm1.ReadChar();
                    }
                }


                // '!' acknowledges the previous block: send the page at PagePtr, then advance.
                // After the final page this call sends the end marker instead and resets PagePtr
                // to 0, and the increment then leaves it at 1.
                if ((character == '!') && (MemType == 'F')) {
					SendFlashPage();
					PagePtr++;
				}


                // '@' requests a resend: step back to the page just sent, count a retry, send it
                // again and move forward again, so PagePtr ends where it was.
                if ((character == '@') && (MemType == 'F')) {
					PagePtr--;
					Retry++;
					SendFlashPage();
					PagePtr++;
				}


                // Switch to the EEPROM phase, resetting BytePtr when a file is loaded. With no
                // EEPROM file, the phase is ended with the 0xff end marker and MemType goes back
                // to 'F'.
                if (character == ')') {
                    MemType = 'E';
                    Retry = 0;
                    if (EEpromOpened == true) {
                        BytePtr = 0;
                        Retry = 0;
                        SetStatusText("正在编程EEprom.... 请等待...");
                    }
                    else {
                        SetStatusText("没有载入EEprom文件...  请先打开文件!");
                        MemType = 'F';
                        CommWriteByte(255);    // send end
                        CommWriteByte(255);    // send end
                        Comm1.ReadChar();
                    }
                }


                // Same acknowledge/resend scheme as for flash, applied to single EEPROM bytes. The
                // step back on '@' lands exactly on the byte just sent, because SendEEpromByte
                // leaves BytePtr on the address it sent.
                if ((character == '!') && (MemType == 'E')) {
                    SendEEpromByte();
                    BytePtr++;
                }


                if ((character == '@') && (MemType == 'E')) {
                    BytePtr--;
                    Retry++;
                    SendEEpromByte();
                    BytePtr++;
                }


                // The target asks for the lock-bit byte and its complement.
                if (character == '%') {
                    SendLockBit();
                }


                // After more than three resends the transfer is given up. End markers are sent and
                // one character is consumed for as long as input is pending.
                if (Retry > 3) {   		// Gibt auf
					SendMessage("编程失败"); 
					SetStatusText("错误发生...");
                    while (Comm1.BytesToRead > 0) {
                        CommWriteByte(255);    // send end
                        CommWriteByte(255);    // send end
                        Comm1.ReadChar();
                    }
				}


                // Identification characters from the target only update the info labels; the
                // page-size cases also set PageSizeInt, which SendFlashPage relies on.
                switch (character) {
                    case 'A': {
                            SetLabelText("ATmega8", Device);
                            break;
                        }
                    case 'B': {
                            SetLabelText("ATmega16", Device);
                            break;
                        }
                    case 'C': {
                            SetLabelText("ATmega64", Device);
                            break;
                        }
                    case 'D': {
                            SetLabelText("ATmega128", Device);
                            break;
                        }
                    case 'E': {
                            SetLabelText("ATmega32", Device);
                            break;
                        }
                    case 'F': {
                            SetLabelText("ATmega162", Device);
                            break;
                        }
                    case 'G': {
                            SetLabelText("ATmega169", Device);
                            break;
                        }
                    case 'H': {
                            SetLabelText("ATmega8515", Device);
                            break;
                        }
                    case 'I': {
                            SetLabelText("ATmega8535", Device);
                            break;
                        }
                    case 'J': {
                            SetLabelText("ATmega163", Device);
                            break;
                        }
                    case 'K': {
                            SetLabelText("ATmega323", Device);
                            break;
                        }
                    case 'L': {
                            SetLabelText("ATmega48", Device);
                            break;
                        }
                    case 'M': {
                            SetLabelText("ATmega88", Device);
                            break;
                        }
                    case 'N': {
                            SetLabelText("ATmega168", Device);
                            break;
                        }
                    case 'O': {
                            SetLabelText("ATtiny2313", Device);
                            break;
                        }
                    case 'P': {
                            SetLabelText("ATtiny13", Device);
                            break;
                        }

                    // Device codes above 127 arrive as raw bytes; ReadByte's value is cast
                    // straight to char, so byte 128 matches (char)128.
                    case (char) 128: {
                            SetLabelText("ATmega165", Device);
                            break;
                        }
                    case (char) 129: {
                            SetLabelText("ATmega325x", Device);
                            break;
                        }
                    case (char) 130: {
                            SetLabelText("ATmega645x", Device);
                            break;
                        }
                    case (char) 131: {
                            SetLabelText("ATmega329x", Device);
                            break;
                        }
                    case (char) 132: {
                            SetLabelText("ATmega649x", Device);
                            break;
                        }
                    case (char) 133: {
                            SetLabelText("ATmega406", Device);
                            break;
                        }
                    case (char) 134: {
                            SetLabelText("ATmega640", Device);
                            break;
                        }
                    case (char) 135: {
                            SetLabelText("ATmega128x", Device);
                            break;
                        }
                    case (char) 136: {
                            SetLabelText("ATmega256x", Device);
                            break;
                        }
                    case (char) 137: {
                            SetLabelText("ATMCAN128", Device);
                            break;
                        }
                        


                    // Page-size codes; for example 'S' sets 128-byte pages, so page 3 covers flash
                    // bytes 384 through 511.
                    case 'Q': {
                            SetLabelText("32 字节", PageSize);
                            PageSizeInt = 32;
                            break;
                        }
                    case 'R': {
                            SetLabelText("64 字节", PageSize);
                            PageSizeInt = 64;
                            break;
                        }
                    case 'S': {
                            SetLabelText("128 字节", PageSize);
                            PageSizeInt = 128;
                            break;
                        }
                    case 'T': {
                            SetLabelText("256 字节", PageSize);
                            PageSizeInt = 256;
                            break;
                        }
                    case 'V': {
                            SetLabelText("512 字节", PageSize);
                            PageSizeInt = 512;
                            break;
                        }
                    // Boot-section size codes; they are shown in words and not stored.
                    case 'a': {
                            SetLabelText("128 字", BootSize);
                            break;
                        }
                    case 'b': {
                            SetLabelText("256 字", BootSize);
                            break;
                        }
                    case 'c': {
                            SetLabelText("512 字", BootSize);
                            break;
                        }
                    case 'd': {
                            SetLabelText("1K 字", BootSize);
                            break;
                        }
                    case 'e': {
                            SetLabelText("2K 字", BootSize);
                            break;
                        }
                    case 'f': {
                            SetLabelText("4K 字", BootSize);
                            break;
                        }
                    // Flash-size codes; they are display only, so the transfer length comes from
                    // the HEX file (FlashMax), not from these values.
                    case 'g': {
                            SetLabelText("1K 字节", FlashSize);
                            break;
                        }
                    case 'h': {
                            SetLabelText("2K 字节", FlashSize);
                            break;
                        }
                    case 'i': {
                            SetLabelText("4K 字节", FlashSize);
                            break;
                        }

                    case 'l': {
                            SetLabelText("8K 字节", FlashSize);
                            break;
                        }
                    case 'm': {
                            SetLabelText("16K 字节", FlashSize);
                            break;
                        }
                    case 'n': {
                            SetLabelText("32K 字节", FlashSize);
                            break;
                        }
                    case 'o': {
                            SetLabelText("64K 字节", FlashSize);
                            break;
                        }
                    case 'p': {
                            SetLabelText("128K 字节", FlashSize);
                            break;
                        }
                    case 'q': {
                            SetLabelText("256K 字节", FlashSize);
                            break;
                        }
                    case 'r': {
                            SetLabelText("40K 字节", FlashSize);
                            break;
                        }
                    // EEPROM-size codes set EEpromSizeInt. The first four all store 512, while the
                    // label shows the reported size.
                    case '.': {
                            SetLabelText("64 字节", EEpromSize);
                            EEpromSizeInt = 512;
                            break;
                        }
                    case '/': {
                            SetLabelText("128 字节", EEpromSize);
                            EEpromSizeInt = 512;
                            break;
                        }
                    case '0': {
                            SetLabelText("256 字节", EEpromSize);
                            EEpromSizeInt = 512;
                            break;
                        }
                    case '1': {
                            SetLabelText("512 字节", EEpromSize);
                            EEpromSizeInt = 512;
                            break;
                        }
                    case '2': {
                            SetLabelText("1K 字节", EEpromSize);
                            EEpromSizeInt = 1024;
                            break;
                        }
                    case '3': {
                            SetLabelText("2K 字节", EEpromSize);
                            EEpromSizeInt = 2048;
                            break;
                        }
                    case '4': {
                            SetLabelText("4K 字节", EEpromSize);
                            EEpromSizeInt = 4096;
                            break;
                        }
                }
            }
        }
        
        /// <summary>
        /// Reopens the port with the new speed and stores the speed index only if the open
        /// succeeds. On failure PortSelect is reset to 0, which fires its own handler and retries
        /// on COM1.
        /// </summary>
        private void CommSpeed_SelectedIndexChanged(object sender, System.EventArgs e) {

            if (CommSetup(PortSelect.SelectedIndex, CommSpeed.SelectedIndex) == true) {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
                if (key == null) {
                    key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
                }
                key.SetValue("CommSpeed", CommSpeed.SelectedIndex);
                key.Close();
            }
            else {
                PortSelect.SelectedIndex = 0;
            }

        }

        /// <summary>
        /// The button caption doubles as the open/closed state; renaming the caption text changes
        /// which branch runs.
        /// </summary>
        private void PortOpenClose_Click(object sender, System.EventArgs e) {
            if (PortOpenClose.Text == "关闭串口") {
                Comm1.Close();
                PortOpenClose.Text = "打开串口";
            }
            else {
                try {
                    Comm1.Open();
                    PortOpenClose.Text = "关闭串口";
                }
                catch {
                    // Open fails if the port is in use or absent; the message goes to lblComm and
                    // the caption stays unchanged.
                    lblComm.Text = Comm1.PortName + "已打开或不存在!";
                }
            }

        }

        /// <summary>
        /// Converts one hex digit of either case to its value 0 to 15. Any other character yields
        /// 0, so malformed digits parse silently as zero and the checksum test is what catches
        /// them.
        /// </summary>
        private byte ASCIItoHEX(char ch) {
            if (ch >= '0' && ch <= '9') 
                return (byte)(ch - '0');
            else if (ch >= 'A' && ch <= 'F')	
                return (byte)(ch - 'A' +10);
            else if (ch >= 'a' && ch <= 'f')	
                return (byte)(ch - 'a' +10);
            // default
                return 0;
        }

        /// <summary>
        /// Picks a flash HEX file, saves its path to the registry before parsing, then loads it
        /// with FillFlash. A failed parse clears the shown name and leaves FlashOpened false.
        /// </summary>
        private void FlashOpen_Click(object sender, System.EventArgs e) {
            OpenFileDialog.Filter = "Intel HEX File (*.hex)|*.hex|All files (*.*)|*.*";
            OpenFileDialog.ReadOnlyChecked = true;

            if (OpenFileDialog.ShowDialog(this) == DialogResult.OK) {
               FlashFileNameHex=OpenFileDialog.FileName;
                FlashFileName.Text = OpenFileDialog.FileName;
                SendMessage("已选择闪存文件");
                SetStatusText("准备就绪, 等待目标");

                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
                if (key == null) {
                    key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
                }
                key.SetValue("FlashFileName", OpenFileDialog.FileName);
                key.Close();

                FlashOpened = FillFlash();
                if (FlashOpened == false) {
                    SetStatusText("没有载入闪存文件...  请先打开文件!");
                    FlashFileName.Text = "";
                }
            }
        }

        /// <summary>
        /// Saves the lock-bit box state; SendLockBit reads the box itself at send time, so the
        /// stored value only matters for the next startup.
        /// </summary>
        private void BLB01_CheckedChanged(object sender, System.EventArgs e) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
            if (key == null) {
                key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
            }
            key.SetValue("BLB01", BLB01.Checked);
            key.Close();
        }

        private void BLB02_CheckedChanged(object sender, System.EventArgs e) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
            if (key == null) {
                key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
            }
            key.SetValue("BLB02", BLB02.Checked);
            key.Close();
        }

        private void BLB11_CheckedChanged(object sender, System.EventArgs e) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
            if (key == null) {
                key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
            }
            key.SetValue("BLB11", BLB11.Checked);
            key.Close();
        }

        private void BLB12_CheckedChanged(object sender, System.EventArgs e) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
            if (key == null) {
                key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
            }
            key.SetValue("BLB12", BLB12.Checked);
            key.Close();
        }
        /// <summary>
        /// Wraps a byte in a one-element array for SerialPort.Write, which takes arrays.
        /// </summary>
        private byte[] ByteToByteArray(byte val) {
            return new byte[] { val };
        }

        /// <summary>
        /// Closes the port, applies the selected name and baud rate, and reopens it. An index
        /// outside the mapped range leaves the previous name or rate in place. Returns false, with
        /// a message in lblComm, if opening throws.
        /// </summary>
        private bool CommSetup(int Port, int Speed) {
            Comm1.Close();

            // Port index n maps to COM(n+1); for example index 4 gives COM5.
            if (Port == 0) Comm1.PortName = "COM1";
            if (Port == 1) Comm1.PortName = "COM2";
            if (Port == 2) Comm1.PortName = "COM3";
            if (Port == 3) Comm1.PortName = "COM4";
            if (Port == 4) Comm1.PortName = "COM5";
            if (Port == 5) Comm1.PortName = "COM6";
            if (Port == 6) Comm1.PortName = "COM7";
            if (Port == 7) Comm1.PortName = "COM8";
            if (Port == 8) Comm1.PortName = "COM9";
            if (Port == 9) Comm1.PortName = "COM10";
            if (Port == 10) Comm1.PortName = "COM11";
            if (Port == 11) Comm1.PortName = "COM12";
            if (Port == 12) Comm1.PortName = "COM13";
            if (Port == 13) Comm1.PortName = "COM14";
            if (Port == 14) Comm1.PortName = "COM15";
            if (Port == 15) Comm1.PortName = "COM16";
            if (Port == 16) Comm1.PortName = "COM17";
            if (Port == 17) Comm1.PortName = "COM18";
            if (Port == 18) Comm1.PortName = "COM19";
            if (Port == 19) Comm1.PortName = "COM20";

            // Speed index maps to 2400 through 115200 baud in the same order as the speed list;
            // for example index 8 gives 115200.
            if (Speed == 0) Comm1.BaudRate = 2400;
            if (Speed == 1) Comm1.BaudRate = 4800;
            if (Speed == 2) Comm1.BaudRate = 9600;
            if (Speed == 3) Comm1.BaudRate = 14400;
            if (Speed == 4) Comm1.BaudRate = 19200;
            if (Speed == 5) Comm1.BaudRate = 28800;
            if (Speed == 6) Comm1.BaudRate = 38400;
            if (Speed == 7) Comm1.BaudRate = 57600;
            if (Speed == 8) Comm1.BaudRate = 115200;

            try {
                Comm1.Open();
                // Raise DataReceived for every single byte so the one-character protocol replies
                // without waiting for more input.
                Comm1.ReceivedBytesThreshold = 1;

                // DTR and RTS are only applied to an open port, so they are reapplied from the
                // check boxes every time the port is reopened.
                if (DTR.Checked == true) {
                    Comm1.DtrEnable = true;
                }
                else {
                    Comm1.DtrEnable = false;
                }

                if (RTS.Checked == true) {
                    Comm1.RtsEnable = true;
                }
                else {
                    Comm1.RtsEnable = false;
                }

                // Shows the active settings; handshake, data bits and stop bits are never set
                // here, so they keep the SerialPort defaults.
                lblComm.Text = Comm1.PortName + " / " + Comm1.BaudRate + "," + Comm1.Handshake + "," + Comm1.DataBits + "," + Comm1.StopBits;
                return true;
            }
            catch {
                lblComm.Text = Comm1.PortName + "已打开或不存在!";
                return false;
            }

        }

        /// <summary>
        /// Every protocol byte is written individually and synchronously through these two helpers.
        /// </summary>
        private void CommWriteByte(byte val) {
            Comm1.Write(ByteToByteArray(val), 0, 1);
        }

        private void CommWriteChar(Char val) {
            // Only the low byte of the char is sent, which suits the ASCII command characters used
            // here.
            Comm1.Write(ByteToByteArray((byte)val), 0, 1);

        }

        /// <summary>
        /// Closes the port before disposing the components so no DataReceived handler touches
        /// disposed controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            Comm1.Close();
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Applies DTR immediately when the port is open and always stores the choice; CommSetup
        /// reapplies it on the next open.
        /// </summary>
        private void DTR_CheckedChanged(object sender, System.EventArgs e) {

            if (Comm1.IsOpen) {
                if (DTR.Checked == true) {
                    Comm1.DtrEnable = true;
                }
                else {
                    Comm1.DtrEnable = false;
                }
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
            if (key == null) {
                key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
            }
            key.SetValue("CommDTR", DTR.Checked);
            key.Close();
        }

        /// <summary>
        /// Same flow as FlashOpen_Click for the EEPROM image: store the path, parse it with
        /// FillEEprom, and clear the name on failure.
        /// </summary>
        private void EEpromOpen_Click(object sender, System.EventArgs e) {
            OpenFileDialog.Filter = "Intel HEX File (*.hex)|*.hex|All files (*.*)|*.*";
            OpenFileDialog.ReadOnlyChecked = true;

            if (OpenFileDialog.ShowDialog(this) == DialogResult.OK) {
                EEpromFileNameHex = OpenFileDialog.FileName;
                EEpromFileName.Text = OpenFileDialog.FileName;
                SendMessage("已选择EEprom文件");
                SetStatusText("准备就绪, 等待目标");

                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
                if (key == null) {
                    key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
                }
                key.SetValue("EEpromFileName", OpenFileDialog.FileName);
                key.Close();

                EEpromOpened = FillEEprom();
                if (EEpromOpened == false) {
                    SetStatusText("没有载入EEprom文件...  请先打开文件!");
                    EEpromFileName.Text = "";
                }
            }
        }
        /// <summary>
        /// Parses the Intel HEX file at EEpromFileNameHex into EEprom and EEpromUse, handling data,
        /// end, segment and linear address records. Returns true at an end record or at end of
        /// file, and false if the file cannot be opened, a line lacks the leading colon, an address
        /// exceeds 4096 or a checksum fails. The buffers are reset even when parsing later fails.
        /// </summary>
        private bool FillEEprom() {
            StreamReader Reader;
            int Ptr = 0;
            char[] HexLine = new char[512];
            String HexString = "";
            int Line = 0;
            int ExtAddress = 0;
            byte RecLen = 0, RecAddHigh = 0, RecAddLow = 0, RecType = 0, RecCrc = 0;
            int RecAddress = 0;
            byte crc;

            try {
                Reader = new StreamReader(new FileStream(EEpromFileNameHex, FileMode.Open, FileAccess.Read));
            }
            catch {
                return false;
            }
            if (Reader == StreamReader.Null) {
                return false;
            }

            SendMessage("载入EEprom文件");

            Line = 0;
            // The min starts high and the max low so the first data byte sets both; if no data
            // record appears, the reported count is 0 - 0xffff + 1, a negative number.
            EEpromMin = 0xffff;
            EEpromMax = 0x0000;
            ExtAddress = 0;
            
            // Every address starts as erased (0xff) and unused, so only bytes present in this file
            // are sent.
            for (int i = 0; i < EEprom.Length; i++) {
                EEprom[i] = 0xff;
                EEpromUse[i] = false;
            }

            // Parsing Lin by Lin
            while (true) {
                // The checksum is a byte-wide sum that wraps modulo 256 as fields are added.
                crc = 0;
                Ptr = 0;
                HexString = Reader.ReadLine();

                // A file without an end record still loads, once the last line has been read.
                if (HexString == null) {
                    int NumByte = EEpromMax - EEpromMin + 1;
                    SendMessage("EEprom载入完毕, " + NumByte.ToString() + " 字节");
                    Reader.Close();
                    return true;
                }

                HexLine = HexString.ToCharArray();

                // First Char : ':'
                if (HexLine[Ptr++] != ':') {
                    SendMessage("载入EEprom错误, 第 " + Line.ToString() + " 行.");
                    Reader.Close();
                    return false;
                }

                // Get Data Size
                RecLen = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecLen += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecLen;

                // Get Address (high + low)
                RecAddHigh = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecAddHigh += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecAddHigh;

                RecAddLow = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecAddLow += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecAddLow;

                // Record Type
                RecType = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecType += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecType;


                RecAddress = (RecAddHigh << 8) + RecAddLow;

                // Only the 16-bit record address is checked; ExtAddress is added afterwards
                // without a bound.
                if (RecAddress > 4096) {
                    SendMessage("EEprom文件超出范围.");
                    Reader.Close();
                    return false;

                }

                switch (RecType) {
                    case 0x00:   // Data
                        if (EEpromMin > (ExtAddress + RecAddress)) {
                            EEpromMin = (ExtAddress + RecAddress);
                        }
                        // Each data byte is two hex digits, high nibble first; for example "7A"
                        // gives 0x70 + 0x0A = 0x7A.
                        for (int i = 0; i < RecLen; i++) {
                            EEprom[ExtAddress + RecAddress + i] = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                            EEprom[ExtAddress + RecAddress + i] += ASCIItoHEX(HexLine[Ptr++]);
                            EEpromUse[ExtAddress + RecAddress + i] = true;
                            crc += EEprom[ExtAddress + RecAddress + i];
                            if (EEpromMax < (ExtAddress + RecAddress + i)) {
                                EEpromMax = ExtAddress + RecAddress + i;
                            }
                        }
                        break;

                    case 0x01:   // EOF
                        int NumByte = EEpromMax - EEpromMin + 1;
                        SendMessage("EEprom载入完毕, " + NumByte.ToString() + " 字节");
                        Reader.Close();
                        return true;

                    // Segment base is the 16-bit value times 16; for example 0x1000 gives 0x10000.
                    case 0x02:   // Extended Segment Address Record
                        RecAddHigh = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddHigh += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddHigh;

                        RecAddLow = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddLow += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddLow;

                        ExtAddress = (RecAddHigh << 8) + RecAddLow;
                        ExtAddress <<= 4;
                        break;

                    // Linear base is the upper 16 bits of a 32-bit address; for example 0x0001
                    // gives 0x10000.
                    case 0x04:   // Extended Linear Address Record
                        RecAddHigh = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddHigh += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddHigh;

                        RecAddLow = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddLow += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddLow;

                        ExtAddress = (RecAddHigh << 8) + RecAddLow;
                        ExtAddress <<= 16;
                        break;
                }

                RecCrc = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecCrc += ASCIItoHEX(HexLine[Ptr++]);
                // Intel HEX checksum is the two's complement of the byte sum. For example
                // ":0300300002337A1E" sums 03+00+30+00+02+33+7A = 0xE2, and 0x100 - 0xE2 = 0x1E
                // matches. A sum of 0 gives 0x100, which the byte cast turns into 0.
                crc = (byte)(0x100 - crc);

                if (RecCrc != crc) {
                    SendMessage("载入EEprom文件错误 " + Line.ToString());
                    Reader.Close();
                    return false;

                }
                // Line counts only successfully parsed lines, so error messages report a 0-based
                // line number.
                Line++;

            }

        }

        /// <summary>
        /// Same Intel HEX parser as FillEEprom, writing into Flash, with no usage map and no
        /// address bound. FlashMax then decides how many pages SendFlashPage sends.
        /// </summary>
        private bool FillFlash() {
            StreamReader Reader;
            int Ptr = 0;
            char[] HexLine = new char[512];
            String HexString = "";
            int Line = 0;
            int ExtAddress = 0;
            byte RecLen = 0, RecAddHigh = 0, RecAddLow = 0, RecType = 0, RecCrc = 0;
            int RecAddress = 0;
            byte crc;

            try {
                Reader = new StreamReader(new FileStream(FlashFileNameHex, FileMode.Open, FileAccess.Read));
            }
            catch {
                return false;
            }
            if (Reader == StreamReader.Null) {
                return false;
            }

            SendMessage("载入闪存文件");

            Line = 0;
            // The loaded count spans the whole range between FlashMin and FlashMax, gaps included;
            // for example data at 0x0000 and 0x1FFF reports 8192 bytes.
            FlashMin = 0xffff;
            FlashMax = 0x0000;
            ExtAddress = 0;

            for (int i = 0; i < Flash.Length; i++) {
                Flash[i] = 0xff;

            }

            // Parsing Lin by Lin
            while (true) {
                crc = 0;
                Ptr = 0;
                HexString = Reader.ReadLine();

                if (HexString == null) {
                    int NumByte = FlashMax - FlashMin + 1;
                    SendMessage("闪存载入完毕, " + NumByte.ToString() + " 字节");
                    Reader.Close();
                    return true;
                }

                HexLine = HexString.ToCharArray();

                // First Char : ':'
                if (HexLine[Ptr++] != ':') {


                    SendMessage("闪存文件载入错误, 第 " + Line.ToString() + " 行");
                    Reader.Close();
                    return false;


                }

                // Get Data Size
                RecLen = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecLen += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecLen;

                // Get Address (high + low)
                RecAddHigh = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecAddHigh += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecAddHigh;

                RecAddLow = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecAddLow += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecAddLow;

                // Record Type
                RecType = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecType += ASCIItoHEX(HexLine[Ptr++]);
                crc += RecType;


                RecAddress = (RecAddHigh << 8) + RecAddLow;


                switch (RecType) {
                    case 0x00:   // Data
                        // Pages are always sent from 0, so FlashMin only feeds the loaded-byte
                        // message; any gap below it goes out as 0xff filler.
                        if (FlashMin > (ExtAddress + RecAddress)) {
                            FlashMin = ExtAddress + RecAddress;
                        }
                        for (int i = 0; i < RecLen; i++) {
                            Flash[ExtAddress + RecAddress + i] = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                            Flash[ExtAddress + RecAddress + i] += ASCIItoHEX(HexLine[Ptr++]);
                            crc += Flash[ExtAddress + RecAddress + i];
                            if (FlashMax < (ExtAddress + RecAddress + i)) {
                                FlashMax = ExtAddress + RecAddress + i;
                            }
                        }
                        break;

                    case 0x01:   // EOF
                        int NumByte = FlashMax - FlashMin + 1;
                        SendMessage("闪存载入完毕, " + NumByte.ToString() + " 字节");
                        Reader.Close();
                        return true;

                    case 0x02:   // Extended Segment Address Record
                        RecAddHigh = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddHigh += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddHigh;

                        RecAddLow = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddLow += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddLow;

                        ExtAddress = (RecAddHigh << 8) + RecAddLow;
                        ExtAddress <<= 4;
                        break;

                    case 0x04:   // Extended Linear Address Record
                        RecAddHigh = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddHigh += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddHigh;

                        RecAddLow = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                        RecAddLow += ASCIItoHEX(HexLine[Ptr++]);
                        crc += RecAddLow;

                        ExtAddress = (RecAddHigh << 8) + RecAddLow;
                        ExtAddress <<= 16;
                        break;
                }

                RecCrc = (byte)(ASCIItoHEX(HexLine[Ptr++]) << 4);
                RecCrc += ASCIItoHEX(HexLine[Ptr++]);
                crc = (byte)(0x100 - crc);

                if (RecCrc != crc) {
                    SendMessage("闪存文件载入错误 " + Line.ToString());
                    Reader.Close();
                    return false;

                }
                Line++;

            }

        }

        /// <summary>
        /// Applies RTS immediately when the port is open and always stores the choice; CommSetup
        /// reapplies it on the next open.
        /// </summary>
        private void RTS_CheckedChanged(object sender, System.EventArgs e) {
            if (Comm1.IsOpen) {
                if (RTS.Checked == true) {
                    Comm1.RtsEnable = true;
                }
                else {
                    Comm1.RtsEnable = false;
                }
            }

            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
            if (key == null) {
                key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
            }
            key.SetValue("CommRTS", RTS.Checked);
            key.Close();
        }

        /// <summary>
        /// Sends the next used EEPROM byte as four bytes: address high, address low, data, and an
        /// 8-bit sum of those three. For example address 0x0102 holding 0x55 sends 01 02 55 58.
        /// Once BytePtr passes EEpromMax, the 0xff end marker is sent, success is reported and
        /// BytePtr is reset.
        /// </summary>
        private void SendEEpromByte() {
            byte crc = 0;

            if (BytePtr <= EEpromMax) {
                // Skips addresses the file never wrote; the 4094 limit stops the scan at that
                // address, and that byte is then sent even if unused.
                while ((EEpromUse[BytePtr] == false) && (BytePtr < 4094)) {
                    BytePtr++;
                }

                CommWriteByte((byte)((BytePtr >> 8) & 0xff));
                CommWriteByte((byte)(BytePtr & 0xff));
                CommWriteByte(EEprom[BytePtr]);
                crc = (byte)((BytePtr >> 8) & 0xff);
                crc += (byte)(BytePtr & 0xff);
                crc += EEprom[BytePtr];
                CommWriteByte(crc);

                SendMessage("发送字节 #" + BytePtr.ToString());

                // Progress is shown as the byte address against the highest used address.
                if (EEpromSizeInt > 0) {
                    SetProgressBar(EEpromMax, BytePtr);
                }
            }
            else {

                CommWriteByte(0xff);	// send end
                CommWriteByte(0xff);	// send end
                SendMessage("EEprom编程完毕!");
                if (Retry == 0) {
                    SetStatusText("成功完成, 等待下一个目标");
                }
                else {
                    SetStatusText("重试成功完成, 等待下一个目标");
                }
                SetProgressBar(1, 0);
                BytePtr = 0;
            }

        }

        /// <summary>
        /// Sends one flash page as page number high, page number low, PageSizeInt raw bytes, then
        /// an 8-bit sum of the page bytes. For example, with 128-byte pages and FlashMax 8191,
        /// pages 0 to 63 are sent, and page 64 (offset 8192) triggers the end marker. The page
        /// number bytes are not part of the checksum.
        /// </summary>
        private void SendFlashPage() {
            int i = 0;
            byte crc = 0;

            // End test compares the page's start offset with FlashMax, so a final partial page is
            // still sent in full, padded with 0xff.
            if ((PagePtr * PageSizeInt) > FlashMax) {
                CommWriteByte(0xff);	// send end
                CommWriteByte(0xff);	// send end
                SendMessage("闪存编程完毕!");
                if (Retry == 0) {
                    SetStatusText("成功完成, 等待下一个目标");
                }
                else {
                    SetStatusText("重试成功完成, 等待下一个目标");
                }
                SetProgressBar(1, 0);
                PagePtr = 0;
            }
            else {


                CommWriteByte((byte)((PagePtr >> 8) & 0xff));
                CommWriteByte((byte)(PagePtr & 0xff));
                crc = 0;
                // The page goes out directly from the Flash buffer at its byte offset, so the
                // buffer must hold a full page past FlashMax.
                Comm1.Write(Flash, PagePtr * PageSizeInt, PageSizeInt);
                
                for(i=0;i<PageSizeInt;i++){
                    crc += Flash[PagePtr*PageSizeInt+i];
                }
                CommWriteByte(crc);

                SendMessage("发送第 #" + PagePtr.ToString() + " 页.");

                if (PageSizeInt > 0) {
                    // Progress maximum is the index of the last page; for example FlashMax 8191
                    // with 128-byte pages gives 63.
                    SetProgressBar(FlashMax / PageSizeInt, PagePtr);
                }
            }
        }

        /// <summary>
        /// Builds the lock-bit byte with BLB01 = 0x04, BLB02 = 0x08, BLB11 = 0x10 and BLB12 = 0x20,
        /// then sends it followed by its bitwise complement. For example BLB01 and BLB11 checked
        /// send 0x14 then 0xEB.
        /// </summary>
        private void SendLockBit() {
            Byte Val = 0;

            if (BLB01.Checked) {
				Val += 0x04;
			} 
            if (BLB02.Checked) {
				Val += 0x08;
			} 
            if (BLB11.Checked) {
				Val += 0x10;
			} 
            if (BLB12.Checked) {
				Val += 0x20;
			} 

            CommWriteByte(Val);
            CommWriteByte((byte)~Val);
            SendMessage("发送LockBits");
        }

        /// <summary>
        /// Appends a line to the message list and selects it so the list scrolls to the newest
        /// entry; an empty string clears the list instead. Calls from the serial thread re-enter on
        /// the UI thread through Invoke.
        /// </summary>
        private void SendMessage(string Message) {
            int id;
            // The count read here is discarded on the worker path, because the invoked call reads
            // the count again on the UI thread.
            id = MessageList.Items.Count;
            if (MessageList.InvokeRequired) {
                SetMessageListCallback c = new SetMessageListCallback(SendMessage);
                Invoke(c, new object[] { Message });
            }
            else {

                if (Message == "") {
                    MessageList.Items.Clear();
                }
                else {

                    MessageList.Items.Insert(id, Message);
                    MessageList.SelectedIndex = id;
                }

            }

        }

        /// <summary>
        /// Sends the three characters R, S, T as the reset command, only while the port is open.
        /// </summary>
        private void SendReset_Click(object sender, System.EventArgs e) {
            if (Comm1.IsOpen) {
                CommWriteChar('R');
                CommWriteChar('S');
                CommWriteChar('T');
                SendMessage("复位已发送");
            }
            else {
                SendMessage("串口已关闭!");
            }

        }

        /// <summary>
        /// Thread-safe label update: called from the serial thread, it blocks in Invoke until the
        /// UI thread has set the text.
        /// </summary>
        private void SetLabelText(string Message, System.Windows.Forms.Label label) {
            if (label.InvokeRequired) {
                SetLabelTextCallback d = new SetLabelTextCallback(SetLabelText);
                Invoke(d, new object[] { Message, label });
            }
            else {
                label.Text = Message;
            }

        }

        /// <summary>
        /// Sets the maximum before the value, so the value stays within the new range whenever it
        /// is at most max; for example (1, 0) resets the bar after a transfer.
        /// </summary>
        private void SetProgressBar(int max, int val) {

            if (ProgressBar.InvokeRequired) {
                SetProgressBarCallback d = new SetProgressBarCallback(SetProgressBar);
                Invoke(d, new object[] { max, val });
            }
            else {
                ProgressBar.Maximum = max;
                ProgressBar.Value = val;
            }

        }

        /// <summary>
        /// Thread-safe status line update, same Invoke pattern as SetLabelText.
        /// </summary>
        private void SetStatusText(string Message) {

            if (Status.InvokeRequired) {
                SetStatusTextCallback d = new SetStatusTextCallback(SetStatusText);
                Invoke(d, new object[] { Message });
            }
            else {
                Status.Text = Message;
            }

        }

        /// <summary>
        /// Wired to SelectedIndexChanged, so it also runs when code changes the index. On failure,
        /// setting index 0 re-enters this handler once more with COM1.
        /// </summary>
        private void PortSelect_SelectionChangeCommitted(object sender, System.EventArgs e) {
            if (CommSetup(PortSelect.SelectedIndex, CommSpeed.SelectedIndex) == true) {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader", true);
                if (key == null) {
                    key = Registry.CurrentUser.CreateSubKey("Software\\ATmegaLoader");
                }
                key.SetValue("CommPort", PortSelect.SelectedIndex);
                key.Close();
            }
            else {
                PortSelect.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Toggles the raw receive monitor; the ampersand in the caption makes S the button's
        /// access key.
        /// </summary>
        private void MonitorButton_Click(object sender, System.EventArgs e) {
            if (lblInfo.Visible == false) {
                MonitorButton.Text = "隐藏细节(&S)";
                lblInfo.Visible = true;
            }
            else {
                MonitorButton.Text = "显示细节(&S)";
                lblInfo.Visible = false;
            }



        }
		#endregion


	}
}

/*
 * Dialog for editing the address and port of a TunDevListEntry. The caller sets TD_ListEntry
 * first. The first activation copies the entry into the fields, the standard-port checkbox locks
 * the port box at 3671, and OK writes the fields back into the same entry object before closing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace EIBnetIP_NAT_Support
{
	/// <summary>
	/// Summary description for NewTunDev.
	/// </summary>
	public class NewTunDev : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label LBL_DnsIPAddr;
		private System.Windows.Forms.Label LBL_Port;
		private System.Windows.Forms.TextBox EDT_DnsOrIPAddress;
		private System.Windows.Forms.TextBox EDT_Port;
		private System.Windows.Forms.CheckBox CHB_StandardPort;
		private System.Windows.Forms.Button BTN_OK;
		private System.Windows.Forms.Button BTN_Cancel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public NewTunDev()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Cancel closes a dialog shown with ShowDialog with DialogResult.Cancel and writes
			// nothing to the entry.
			BTN_Cancel.DialogResult = DialogResult.Cancel;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.LBL_DnsIPAddr = new System.Windows.Forms.Label();
            this.LBL_Port = new System.Windows.Forms.Label();
            this.EDT_DnsOrIPAddress = new System.Windows.Forms.TextBox();
            this.EDT_Port = new System.Windows.Forms.TextBox();
            this.CHB_StandardPort = new System.Windows.Forms.CheckBox();
            this.BTN_OK = new System.Windows.Forms.Button();
            this.BTN_Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LBL_DnsIPAddr
            // 
            this.LBL_DnsIPAddr.Location = new System.Drawing.Point(8, 8);
            this.LBL_DnsIPAddr.Name = "LBL_DnsIPAddr";
            this.LBL_DnsIPAddr.Size = new System.Drawing.Size(136, 16);
            this.LBL_DnsIPAddr.TabIndex = 0;
            this.LBL_DnsIPAddr.Text = "Dns-Name or IP-Address:";
            // 
            // LBL_Port
            // 
            this.LBL_Port.Location = new System.Drawing.Point(8, 40);
            this.LBL_Port.Name = "LBL_Port";
            this.LBL_Port.Size = new System.Drawing.Size(32, 16);
            this.LBL_Port.TabIndex = 1;
            this.LBL_Port.Text = "Port:";
            // 
            // EDT_DnsOrIPAddress
            // 
            this.EDT_DnsOrIPAddress.Location = new System.Drawing.Point(144, 8);
            this.EDT_DnsOrIPAddress.Name = "EDT_DnsOrIPAddress";
            this.EDT_DnsOrIPAddress.Size = new System.Drawing.Size(240, 20);
            this.EDT_DnsOrIPAddress.TabIndex = 2;
            this.EDT_DnsOrIPAddress.Text = "";
            // 
            // EDT_Port
            // 
            this.EDT_Port.Enabled = false;
            this.EDT_Port.Location = new System.Drawing.Point(144, 40);
            this.EDT_Port.Name = "EDT_Port";
            this.EDT_Port.Size = new System.Drawing.Size(56, 20);
            this.EDT_Port.TabIndex = 3;
            this.EDT_Port.Text = "3671";
            this.EDT_Port.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // CHB_StandardPort
            // 
            this.CHB_StandardPort.Checked = true;
            this.CHB_StandardPort.CheckState = System.Windows.Forms.CheckState.Checked;
            this.CHB_StandardPort.Location = new System.Drawing.Point(144, 72);
            this.CHB_StandardPort.Name = "CHB_StandardPort";
            this.CHB_StandardPort.Size = new System.Drawing.Size(120, 16);
            this.CHB_StandardPort.TabIndex = 4;
            this.CHB_StandardPort.Text = "Use standard port";
            this.CHB_StandardPort.CheckedChanged += new System.EventHandler(this.CHB_StandardPort_CheckedChanged);
            // 
            // BTN_OK
            // 
            this.BTN_OK.Location = new System.Drawing.Point(144, 96);
            this.BTN_OK.Name = "BTN_OK";
            this.BTN_OK.Size = new System.Drawing.Size(104, 32);
            this.BTN_OK.TabIndex = 5;
            this.BTN_OK.Text = "OK";
            this.BTN_OK.Click += new System.EventHandler(this.BTN_OK_Click);
            // 
            // BTN_Cancel
            // 
            this.BTN_Cancel.Location = new System.Drawing.Point(280, 96);
            this.BTN_Cancel.Name = "BTN_Cancel";
            this.BTN_Cancel.Size = new System.Drawing.Size(104, 32);
            this.BTN_Cancel.TabIndex = 6;
            this.BTN_Cancel.Text = "Cancel";
            // 
            // NewTunDev
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(394, 138);
            this.Controls.Add(this.BTN_Cancel);
            this.Controls.Add(this.BTN_OK);
            this.Controls.Add(this.CHB_StandardPort);
            this.Controls.Add(this.EDT_Port);
            this.Controls.Add(this.EDT_DnsOrIPAddress);
            this.Controls.Add(this.LBL_Port);
            this.Controls.Add(this.LBL_DnsIPAddr);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "NewTunDev";
            this.ShowInTaskbar = false;
            this.Text = "NewTunDev";
            this.ResumeLayout(false);

        }
		#endregion

		private TunDevListEntry	m_tdle;
		/// <summary>
		/// Cleared by the TD_ListEntry setter, so assigning an entry makes the next activation
		/// reload the fields.
		/// </summary>
		private bool			m_tdleShown;

		public TunDevListEntry TD_ListEntry
		{
			get {
				return this.m_tdle;
			}

			set {
				this.m_tdle = value;
				this.m_tdleShown = false;
			}
		}

		/// <summary>
		/// Loads the fields from the entry on the first activation after TD_ListEntry is set, so a
		/// later activation keeps what was typed; TD_ListEntry must be set before the dialog is shown.
		/// </summary>
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated (e);
			
			if (this.m_tdleShown)
			{
				return;
			}
			this.m_tdleShown = true;
			this.EDT_DnsOrIPAddress.Text	= this.m_tdle.IPAddrOrDns;
			this.EDT_Port.Text				= this.m_tdle.Port.ToString();

			// Setting Checked here fires CheckedChanged, which sets Enabled the same way. For
			// example, port 8080 gives an editable box and an unchecked checkbox.
			if(this.m_tdle.Port == 3671)
			{
				this.EDT_Port.Enabled			= false;
				this.CHB_StandardPort.Checked	= true;
			}
			else
			{
				this.EDT_Port.Enabled			= true;
				this.CHB_StandardPort.Checked	= false;
			}
		}

		private void BTN_OK_Click(object sender, System.EventArgs e)
		{
			// make sure EDT_Port has right Syntax...
			try
			{
				this.m_tdle.IPAddrOrDns	= this.EDT_DnsOrIPAddress.Text;
				// UInt16.Parse throws on empty or non-numeric text and on values above 65535, such
				// as "70000", so the catch below handles them.
				this.m_tdle.Port		= System.UInt16.Parse(this.EDT_Port.Text);
			}
			catch
			{
				MessageBox.Show(this,"Error in Dns-Name, IP-Address or Port!");
				// DialogResult stays unset, so the dialog stays open for correction.
				return;
			}

			// Setting DialogResult closes a modal dialog with OK.
			this.DialogResult	= DialogResult.OK;
		}

		private void CHB_StandardPort_CheckedChanged(object sender, System.EventArgs e)
		{
			if(CHB_StandardPort.Checked)
				this.EDT_Port.Text = "3671";
			
			this.EDT_Port.Enabled = !CHB_StandardPort.Checked;
		}
	}
}

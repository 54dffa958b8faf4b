/*
 * A window that keeps a list of tunnel targets (address or DNS name plus port) and runs one of
 * them at a time. The list is loaded from a binary file on Load and saved on OnClosed. Start
 * resolves the selected entry, builds a TunDev and a LocalServer on it, and activates them. Stop,
 * any failure, either object's error event, or closing the form calls DisableTunDev. ls_active, ls
 * and td are the shared state that these paths toggle.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Windows.Forms;

namespace EIBnetIP_NAT_Support
{
	public class EIBnetIP_NAT_Support_Form : System.Windows.Forms.Form
	{
		/// <summary>
		/// Relative path, so it resolves against the working directory; holds an int count, then a
		/// string and an int port per entry.
		/// </summary>
		private const string LIST_ENTRIES_FILE = "ListEntries.ens";
		private System.Windows.Forms.ListBox LSB_TunDevs;
		private System.Windows.Forms.Button BTN_New;
		private System.Windows.Forms.Button BTN_Delete;
		private System.Windows.Forms.Button BTN_Start;

		private LocalServer ls;
		private TunDev td;
		private IPEndPoint AktTunDevEP;
		/// <summary>
		/// True from the start of EnableTunDev until DisableTunDev, and it decides whether the
		/// Start button starts or stops.
		/// </summary>
		private bool ls_active;

		/// <summary>
		/// Created on first use and reused by both New and double-click.
		/// </summary>
		private NewTunDev m_ntd;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public EIBnetIP_NAT_Support_Form()
		{
			InitializeComponent();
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(EIBnetIP_NAT_Support_Form));
			this.BTN_Start = new System.Windows.Forms.Button();
			this.LSB_TunDevs = new System.Windows.Forms.ListBox();
			this.BTN_New = new System.Windows.Forms.Button();
			this.BTN_Delete = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// BTN_Start
			// 
			this.BTN_Start.Enabled = false;
			this.BTN_Start.Location = new System.Drawing.Point(384, 136);
			this.BTN_Start.Name = "BTN_Start";
			this.BTN_Start.Size = new System.Drawing.Size(96, 32);
			this.BTN_Start.TabIndex = 0;
			this.BTN_Start.Text = "Start";
			this.BTN_Start.Click += new System.EventHandler(this.BTN_Start_Click);
			// 
			// LSB_TunDevs
			// 
			this.LSB_TunDevs.Location = new System.Drawing.Point(8, 8);
			this.LSB_TunDevs.Name = "LSB_TunDevs";
			this.LSB_TunDevs.Size = new System.Drawing.Size(368, 160);
			this.LSB_TunDevs.TabIndex = 1;
			this.LSB_TunDevs.DoubleClick += new System.EventHandler(this.LSB_TunDevs_DoubleClick);
			this.LSB_TunDevs.SelectedIndexChanged += new System.EventHandler(this.LSB_TunDevs_SelectedIndexChanged);
			// 
			// BTN_New
			// 
			this.BTN_New.Location = new System.Drawing.Point(384, 8);
			this.BTN_New.Name = "BTN_New";
			this.BTN_New.Size = new System.Drawing.Size(96, 32);
			this.BTN_New.TabIndex = 2;
			this.BTN_New.Text = "New";
			this.BTN_New.Click += new System.EventHandler(this.BTN_New_Click);
			// 
			// BTN_Delete
			// 
			this.BTN_Delete.Enabled = false;
			this.BTN_Delete.Location = new System.Drawing.Point(384, 48);
			this.BTN_Delete.Name = "BTN_Delete";
			this.BTN_Delete.Size = new System.Drawing.Size(96, 32);
			this.BTN_Delete.TabIndex = 3;
			this.BTN_Delete.Text = "Delete";
			this.BTN_Delete.Click += new System.EventHandler(this.BTN_Delete_Click);
			// 
			// EIBnetIP_NAT_Support_Form
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(490, 175);
			this.Controls.Add(this.BTN_Delete);
			this.Controls.Add(this.BTN_New);
			this.Controls.Add(this.LSB_TunDevs);
			this.Controls.Add(this.BTN_Start);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "EIBnetIP_NAT_Support_Form";
			this.Load += new System.EventHandler(this.EIBnetIP_NAT_Support_Form_Load);
			this.ResumeLayout(false);

		}

		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new EIBnetIP_NAT_Support_Form());
		}

		private void EIBnetIP_NAT_Support_Form_Load(object sender, System.EventArgs e)
		{
			this.Text = "EIBnetIP_NAT_Support (v" + Application.ProductVersion + ")";

			if (!File.Exists (LIST_ENTRIES_FILE))
			{
				return;
			}
			Stream stream = new FileStream (LIST_ENTRIES_FILE,
				FileMode.Open, FileAccess.Read, FileShare.None);

			BinaryReader reader = new BinaryReader (stream);

			try
			{
				int n = reader.ReadInt32 ();
				for (int i = 0 ; i < n ; i++)
				{
					TunDevListEntry entry;
					entry.IPAddrOrDns = reader.ReadString ();
					// Ports are stored as int; the cast keeps the low 16 bits, so 3671 round-trips
					// unchanged.
					entry.Port = (ushort) reader.ReadInt32 ();
					LSB_TunDevs.Items.Add (entry);
				}
				stream.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				stream.Close ();
			}
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing (e);
			DisableTunDev ();
		}

		private void LSB_TunDevs_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			BTN_Start.Enabled = true;
			BTN_Delete.Enabled = true;
		}

		private void LSB_TunDevs_DoubleClick(object sender, System.EventArgs e)
		{
			if (m_ntd == null)
			{
				m_ntd = new NewTunDev ();
			}

			if (LSB_TunDevs.SelectedIndex < 0)
			{
				return;
			}

			int index = LSB_TunDevs.SelectedIndex;

			TunDevListEntry tdle = (TunDevListEntry) LSB_TunDevs.Items[index];

			// TunDevListEntry is a struct, so the dialog edits a copy and the result must be
			// stored back into Items.
			m_ntd.TD_ListEntry = tdle;
			
			if (m_ntd.ShowDialog (this) == DialogResult.OK)
			{
				LSB_TunDevs.Items[index] = m_ntd.TD_ListEntry;
			}
		}

		private void BTN_New_Click(object sender, System.EventArgs e)
		{
			if (m_ntd == null)
			{
				m_ntd = new NewTunDev ();
			}

			TunDevListEntry tdle;
			tdle.IPAddrOrDns = "";
			// New entries start with an empty address and port 3671.
			tdle.Port = 3671;

			m_ntd.TD_ListEntry = tdle;
			
			if (m_ntd.ShowDialog (this) == DialogResult.OK)
			{
				LSB_TunDevs.Items.Add (m_ntd.TD_ListEntry);
			}
		}

		private void BTN_Delete_Click(object sender, System.EventArgs e)
		{
			// With nothing selected, Delete and Start are greyed out again.
			if (LSB_TunDevs.SelectedIndex < 0)
			{
				BTN_Start.Enabled = false;
				BTN_Delete.Enabled = false;
				return;
			}
			LSB_TunDevs.Items.RemoveAt (LSB_TunDevs.SelectedIndex);
		}

		private void BTN_Start_Click(object sender, System.EventArgs e)
		{
			
			if (!ls_active)
			{
				EnableTunDev ();
			}
			else
			{
				DisableTunDev ();
			}
		}


		#region tun_dev handling
		private void EnableTunDev ()
		{
			if (LSB_TunDevs.SelectedIndex < 0)
			{
				BTN_Start.Enabled = false;
				BTN_Delete.Enabled = false;
				return;
			}
			// Set before anything can fail so DisableTunDev restores the button text on every
			// error path.
			ls_active = true;
			BTN_Start.Text = "Stop";

			TunDevListEntry tdle = (TunDevListEntry) LSB_TunDevs.Items[LSB_TunDevs.SelectedIndex];
			try
			{
				IPAddress ipaddr;
				try
				{
					ipaddr = IPAddress.Parse (tdle.IPAddrOrDns);
				}
				catch (System.FormatException)
				{
					ipaddr = null;
				}

				if (ipaddr == null)
				{
					ipaddr = Dns.Resolve (tdle.IPAddrOrDns).AddressList[0];
				}
				AktTunDevEP = new IPEndPoint (ipaddr, tdle.Port);
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				
				DisableTunDev ();
				return;
			}

			try
			{
				td = new TunDev (AktTunDevEP);
				// LocalServer is built on the TunDev, so td must exist first.
				ls = new LocalServer (td);
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				DisableTunDev ();
				return;
			}

			// On failure, DisableTunDev closes both objects created above.
			if (!td.ActivateTunDev (ls))
			{
				MessageBox.Show ("Can not connect!", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				DisableTunDev ();
				return;
			}
			
			// Handlers are attached only after activation succeeds.
			ls.ErrorHandlers += new DALVINIA.Communication.UDP_Com.OnReceiveError (ls_ErrorHandlers);
			td.ErrorHandlers += new DALVINIA.Communication.UDP_Com.OnReceiveError (td_ErrorHandlers);

			// Locks the list while running so the selection cannot change under the active tunnel.
			LSB_TunDevs.Enabled = false;
			BTN_New.Enabled = false;
			BTN_Delete.Enabled = false;
		}

		private void DisableTunDev ()
		{
			// Every branch checks for null, so this can run when nothing is active, as it does
			// from OnClosing and from the error paths.
			ls_active = false;
			BTN_Start.Text = "Start";

			if (ls != null)
			{
				ls.Close ();
				ls = null;
			}
			if (td != null)
			{
				td.Close ();
				td = null;
			}

			LSB_TunDevs.Enabled = true;

			BTN_New.Enabled = true;
			
			// Delete is re-enabled only when an entry is still selected.
			if (LSB_TunDevs.SelectedIndex >= 0)
			{
				BTN_Delete.Enabled = true;
			}
		}

		private void ls_ErrorHandlers()
		{
			// Raised on the socket's error thread; the window is handled on its own thread.
			if (InvokeRequired)
			{
				// Re-enters this method on the window's thread without blocking the socket thread.
				BeginInvoke (new DALVINIA.Communication.UDP_Com.OnReceiveError (ls_ErrorHandlers));
				return;
			}
			// After a stop, a later error calls DisableTunDev again silently, and that call finds
			// ls and td already null.
			if (ls_active)
			{
				MessageBox.Show ("Error in LocalServer", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			DisableTunDev ();
		}

		private void td_ErrorHandlers()
		{
			// Raised on the socket's error thread; the window is handled on its own thread.
			if (InvokeRequired)
			{
				BeginInvoke (new DALVINIA.Communication.UDP_Com.OnReceiveError (td_ErrorHandlers));
				return;
			}
			if (ls_active)
			{
				MessageBox.Show ("Error in TunDev", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			DisableTunDev ();
		}
		#endregion

		protected override void OnClosed(EventArgs e)
		{
			try
			{
				Stream stream = new FileStream(LIST_ENTRIES_FILE,
					FileMode.Create, FileAccess.Write, FileShare.None);
				BinaryWriter writer = new BinaryWriter (stream);
				// The count comes first to match what the Load handler reads.
				writer.Write (LSB_TunDevs.Items.Count);
				for (int n = 0 ; n < LSB_TunDevs.Items.Count ; n++)
				{
					TunDevListEntry entry = (TunDevListEntry) LSB_TunDevs.Items[n];
					// A null address is stored as an empty string because BinaryWriter rejects
					// null strings.
					writer.Write (entry.IPAddrOrDns ?? "");
					writer.Write ((int) entry.Port);
				}
				writer.Flush ();
				stream.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// A save error is only shown; base closing still runs.
			base.OnClosed (e);
		}
	}
}

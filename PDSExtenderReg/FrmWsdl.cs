/*
 * Lets the user pick a WSDL file and a port, then rewrites the soap:address location URL of the
 * first wsdl:service/wsdl:port in that file so that it uses the chosen port, and saves the file in
 * place. The Ok handler runs load, port check, edit and save in that order. Any step that fails
 * raises an exception that ends in an error box, and the form stays open for another try. The form
 * closes with DialogResult.OK only after a successful save.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Text.RegularExpressions;

namespace PDSExtenderReg
{
	public class FrmWsdl : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox edWsdlPath;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button butWsdlPath;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button butOk;
		private System.Windows.Forms.Button butCancel;
		private System.Windows.Forms.TextBox edPort;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FrmWsdl()
		{
			//
			// Required for Windows Form Designer support
			//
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
		private void InitializeComponent() {
			this.edWsdlPath = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.butWsdlPath = new System.Windows.Forms.Button();
			this.edPort = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.butOk = new System.Windows.Forms.Button();
			this.butCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// edWsdlPath
			// 
			this.edWsdlPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.edWsdlPath.Location = new System.Drawing.Point(16, 24);
			this.edWsdlPath.Name = "edWsdlPath";
			this.edWsdlPath.Size = new System.Drawing.Size(440, 20);
			this.edWsdlPath.TabIndex = 0;
			this.edWsdlPath.Text = @"c:\Program Files\Microsoft Office Project Server 2003\IIS Virtual Root\pds.wsdl";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(168, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "Path to PDS service WSDL file:";
			// 
			// butWsdlPath
			// 
			this.butWsdlPath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butWsdlPath.Location = new System.Drawing.Point(456, 24);
			this.butWsdlPath.Name = "butWsdlPath";
			this.butWsdlPath.Size = new System.Drawing.Size(24, 20);
			this.butWsdlPath.TabIndex = 2;
			this.butWsdlPath.Text = "...";
			this.butWsdlPath.Click += new System.EventHandler(this.butWsdlPath_Click);
			// 
			// edPort
			// 
			this.edPort.Location = new System.Drawing.Point(16, 72);
			this.edPort.Name = "edPort";
			this.edPort.TabIndex = 3;
			this.edPort.Text = "80";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 4;
			this.label2.Text = "PDS service port:";
			// 
			// butOk
			// 
			this.butOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butOk.Location = new System.Drawing.Point(328, 104);
			this.butOk.Name = "butOk";
			this.butOk.TabIndex = 5;
			this.butOk.Text = "Ok";
			this.butOk.Click += new System.EventHandler(this.butOk_Click);
			// 
			// butCancel
			// 
			this.butCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.butCancel.Location = new System.Drawing.Point(408, 104);
			this.butCancel.Name = "butCancel";
			this.butCancel.TabIndex = 6;
			this.butCancel.Text = "Cancel";
			this.butCancel.Click += new System.EventHandler(this.butCancel_Click);
			// 
			// FrmWsdl
			// 
			this.AcceptButton = this.butOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.butCancel;
			this.ClientSize = new System.Drawing.Size(488, 133);
			this.Controls.Add(this.butCancel);
			this.Controls.Add(this.butOk);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.edPort);
			this.Controls.Add(this.butWsdlPath);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.edWsdlPath);
			this.Name = "FrmWsdl";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Customizing PDS service settings";
			this.ResumeLayout(false);

		}
		#endregion

		private void butWsdlPath_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dl = new OpenFileDialog();
			dl.Filter = "WSDL files (*.wsdl)|*.wsdl";
			// The path box changes only when the user confirms a file.
			if (dl.ShowDialog(this) == DialogResult.OK) edWsdlPath.Text = dl.FileName;
		}

		private void butOk_Click(object sender, System.EventArgs e)
		{
			try 
			{
				//целевой pds.wsdl
				string sPathWsdl = edWsdlPath.Text;
				XmlDocument docWsdl = new XmlDocument();
				try 
				{
					docWsdl.Load(sPathWsdl);
				} 
				catch (Exception err) 
				{
					// The load error is re-thrown with a prefix so the message box names the file.
					throw new Exception("Couldn`t open pds.wsdl file - "+err.Message);
				}

				//destination port
				int nPort = 80;
				try 
				{
					// A blank field keeps port 80. Text that is not a number or not a port from 1
					// to 65535 ends in "Incorrect port".
					if (edPort.Text.Trim() != "") nPort = Convert.ToInt32(edPort.Text);
					// This bare exception is caught just below and replaced by the "Incorrect
					// port" message.
					if (nPort < 1 || nPort > 65535) throw new Exception();
				} 
				catch 
				{
					throw new Exception("Incorrect port");
				}

				// редактируем документ
				try 
				{
					XmlNamespaceManager nsmgr = new XmlNamespaceManager(docWsdl.NameTable);
					nsmgr.AddNamespace("wsdl", "http://schemas.xmlsoap.org/wsdl/");
					nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/wsdl/soap/");
					// If the node or its location attribute is missing, the null access throws and
					// is reported through the adjust-failure wrapper below.
					XmlNode node = docWsdl.SelectSingleNode("wsdl:definitions/wsdl:service/wsdl:port/soap:address", nsmgr);
					XmlAttribute attrLocation = node.Attributes["location"];
					string sUrl = attrLocation.Value;
					Regex re = new Regex(@"^(?<proto>\w+://)(?<host>[^/:]+)(:\d+)?(?<tail>.*/pds.wsdl)$",RegexOptions.Compiled | RegexOptions.IgnoreCase);
					Match ma = re.Match(sUrl);
					if (!ma.Success) throw new Exception("malformed URL \""+sUrl+"\"");
					attrLocation.Value = ma.Groups["proto"].Value+ma.Groups["host"].Value+(nPort==80?"":":"+nPort)+ma.Groups["tail"].Value;

					// сохраняем
					try 
					{
						docWsdl.Save(sPathWsdl);
					} 
					catch (Exception err) 
					{
						throw new Exception("couldn`t save file, exception occured: "+err.Message);
					}

					// закрываем окно
					this.DialogResult = DialogResult.OK;
					// DialogResult is set to OK just before Close, so ShowDialog returns OK to the
					// caller.
					this.Close();
				} 
				catch (Exception err) 
				{
	              // Every failure in this block, save errors included, gets this prefix, so those
	              // messages nest two levels deep.
	              throw new Exception("Couldn`t adjust PDS.WSDL file <address> node - "+err.Message);
				}
				
			} 
			catch (Exception err)
			{
				MessageBox.Show(this,err.Message,null,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void butCancel_Click(object sender, System.EventArgs e)
		{
			// butCancel's DialogResult is Cancel, so ShowDialog returns Cancel.
			this.Close();
		}
	}
}

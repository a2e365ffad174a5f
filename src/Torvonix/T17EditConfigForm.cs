/*
 * Shows an XML configuration as a two-level checkbox tree and lets the user prune it. The
 * constructor parses the text into Doc, and FillTreeFromXML builds the tree from it, storing each
 * XML node in its tree node's Tag. MainTree_AfterCheck keeps parent and child check states in
 * step. Sub-nodes whose ReadAccessLevel is not "1" are painted red, and one button unchecks just
 * those. Ok removes unchecked nodes from Doc and writes the result back to Config.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace MasterOpc.Torvonix
{
	public class T17EditConfigForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button OkButton;
		private System.Windows.Forms.TreeView MainTree;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Button CancButton;
		public string Config = "";
		
		private XmlDocument Doc;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem SetAllmenuItem;
		private System.Windows.Forms.MenuItem ClearAllmenuItem;
		private System.Windows.Forms.Button SetAllButton;
		private System.Windows.Forms.Button ClearAllButton;
		private System.Windows.Forms.Button ClearAllLevel2Button;
		
		public T17EditConfigForm(string config)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			Config = config;
			Doc = new XmlDocument();

			try 
			{
				// Checkboxes are switched on before loading and switched off only in the catch,
				// which OkButton_Click later reads as the sign that nothing was loaded.
				MainTree.CheckBoxes = true;

				Doc.LoadXml(Config);

				FillTreeFromXML();
			} 
			catch(XmlException) 
			{
				MainTree.CheckBoxes = false;

				// Placeholder node shown when the text is not well-formed XML; it has no Tag.
				MainTree.Nodes.Add("Пусто");
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(T17EditConfigForm));
			this.MainTree = new System.Windows.Forms.TreeView();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.SetAllmenuItem = new System.Windows.Forms.MenuItem();
			this.ClearAllmenuItem = new System.Windows.Forms.MenuItem();
			this.OkButton = new System.Windows.Forms.Button();
			this.CancButton = new System.Windows.Forms.Button();
			this.SetAllButton = new System.Windows.Forms.Button();
			this.ClearAllButton = new System.Windows.Forms.Button();
      this.ClearAllLevel2Button = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// MainTree
			// 
			this.MainTree.Anchor = ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.MainTree.CheckBoxes = true;
			this.MainTree.ContextMenu = this.contextMenu1;
			this.MainTree.Location = new System.Drawing.Point(8, 8);
			this.MainTree.Name = "MainTree";
			this.MainTree.Size = new System.Drawing.Size(473, 560);
			this.MainTree.TabIndex = 0;
			this.MainTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.MainTree_AfterCheck);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                                                                                   this.SetAllmenuItem,
                                                                                   this.ClearAllmenuItem});
			// 
			// SetAllmenuItem
			// 
			this.SetAllmenuItem.Index = 0;
			this.SetAllmenuItem.Text = "Установить все";
			this.SetAllmenuItem.Click += new System.EventHandler(this.SetAllmenuItem_Click);
			// 
			// ClearAllmenuItem
			// 
			this.ClearAllmenuItem.Index = 1;
			this.ClearAllmenuItem.Text = "Снять все";
			this.ClearAllmenuItem.Click += new System.EventHandler(this.ClearAllmenuItem_Click);
			// 
			// OkButton
			// 
			this.OkButton.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OkButton.Location = new System.Drawing.Point(487, 8);
			this.OkButton.Name = "OkButton";
			this.OkButton.Size = new System.Drawing.Size(103, 23);
			this.OkButton.TabIndex = 1;
			this.OkButton.Text = "Ok";
			this.OkButton.Click += new System.EventHandler(this.OkButton_Click);
			// 
			// CancButton
			// 
			this.CancButton.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.CancButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancButton.Location = new System.Drawing.Point(487, 40);
			this.CancButton.Name = "CancButton";
			this.CancButton.Size = new System.Drawing.Size(103, 23);
			this.CancButton.TabIndex = 2;
			this.CancButton.Text = "Отмена";
			// 
			// SetAllButton
			// 
			this.SetAllButton.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.SetAllButton.Location = new System.Drawing.Point(487, 104);
			this.SetAllButton.Name = "SetAllButton";
			this.SetAllButton.Size = new System.Drawing.Size(103, 32);
			this.SetAllButton.TabIndex = 3;
			this.SetAllButton.Text = "Установить все";
			this.SetAllButton.Click += new System.EventHandler(this.SetAllmenuItem_Click);
			// 
			// ClearAllButton
			// 
			this.ClearAllButton.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.ClearAllButton.Location = new System.Drawing.Point(487, 144);
			this.ClearAllButton.Name = "ClearAllButton";
			this.ClearAllButton.Size = new System.Drawing.Size(103, 32);
			this.ClearAllButton.TabIndex = 4;
			this.ClearAllButton.Text = "Снять все";
			this.ClearAllButton.Click += new System.EventHandler(this.ClearAllmenuItem_Click);
			// 
            // ClearAllLevel2Button
            // 
            this.ClearAllLevel2Button.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.ClearAllLevel2Button.Location = new System.Drawing.Point(487, 182);
            this.ClearAllLevel2Button.Name = "ClearAllLevel2Button";
			this.ClearAllLevel2Button.Size = new System.Drawing.Size(103, 32);
            this.ClearAllLevel2Button.TabIndex = 4;
            this.ClearAllLevel2Button.Text = "Снять все с ур. доступа 2";
            this.ClearAllLevel2Button.Click += new System.EventHandler(this.ClearAllLevel2Button_Click);
			// 
			// T17EditConfigForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(595, 574);
			this.ControlBox = false;
			this.Controls.Add(this.ClearAllLevel2Button);
			this.Controls.Add(this.ClearAllButton);
			this.Controls.Add(this.SetAllButton);
			this.Controls.Add(this.CancButton);
			this.Controls.Add(this.OkButton);
			this.Controls.Add(this.MainTree);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "T17EditConfigForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Редактирование конфигурации OPC-сервера";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Each top-level tree node's Tag is a child of the document's last node, and each
		/// sub-node's Tag is an "Element" child of it. An unchecked top-level node drops the whole
		/// element with all its sub-elements. Config changes only here, so Cancel returns the input
		/// unchanged; so does Ok when the text did not load and only the placeholder is shown.
		/// </summary>
		private void OkButton_Click(object sender, System.EventArgs e)
		{
			if (!MainTree.CheckBoxes)
				return;

			// Same node that FillTreeFromXML walked, so each top-level Tag is a direct child of it
			// and RemoveChild finds it.
			XmlNode elements = Doc.LastChild;

			foreach (TreeNode tn in MainTree.Nodes) 
			{
				XmlNode node = (XmlNode)tn.Tag;

				if (!tn.Checked) 
				{
					elements.RemoveChild(node);
				} 
				else 
				{
					// The loop runs over tree nodes, not XML children, so removing XML children
					// here does not disturb the iteration.
					foreach (TreeNode tn2 in tn.Nodes) 
					{
						if (!tn2.Checked) 
						{
							XmlNode node2 = (XmlNode)tn2.Tag;

							node.RemoveChild(node2);
						}
					}
				}
			}    

			Config = Doc.OuterXml;
		}

		/// <summary>
		/// Returns the defaultValue of the first "Property" child whose standartKind equals
		/// propname, or "" if none matches; for example, standartKind="Description" with
		/// defaultValue="Pump" yields "Pump".
		/// </summary>
		private string GetProperty(XmlNode element, string propname)
		{
			string result = "";

			foreach (XmlNode node in element.ChildNodes) 
			{
				if ((node.LocalName == "Property")&&(node.Attributes.GetNamedItem("standartKind").Value == propname)) 
				{
					result = node.Attributes.GetNamedItem("defaultValue").Value;
					break;
				}
			}

			return result;
		}

		private void FillTreeFromXML() 
		{
			MainTree.Nodes.Clear();
            
			foreach (XmlNode node in Doc.LastChild.ChildNodes) 
			{
				TreeNode tn1 = MainTree.Nodes.Add(node.Attributes.GetNamedItem("displayName").Value + " / " + GetProperty(node, "Description")); 
				tn1.Checked = true;
				tn1.Tag = node;

				if (node.HasChildNodes) 
				{
					foreach (XmlNode node2 in node.ChildNodes) 
					{
						if (node2.LocalName == "Element") 
						{
							TreeNode tn2 = tn1.Nodes.Add(node2.Attributes.GetNamedItem("displayName").Value + " / " + GetProperty(node2, "Description"));
							tn2.Checked = true;
							tn2.Tag = node2;

							foreach (XmlNode nodeX in node2.ChildNodes) 
							{
								if (nodeX.LocalName == "Property") 
								{
									XmlNode nameAttr = nodeX.Attributes.GetNamedItem("name");
									// This lookup matches the property by its name attribute,
									// unlike GetProperty, which matches standartKind.
									if (nameAttr != null && nameAttr.Value == "ReadAccessLevel") 
									{
										XmlNode valueAttr = nodeX.Attributes.GetNamedItem("defaultValue");
										if (valueAttr != null)
										{
											// Any value other than "1", for example "2", marks the
											// node red; ClearAllLevel2Button_Click later finds
											// these nodes by this colour alone.
											if (valueAttr.Value != "1")
											{
												tn2.ForeColor = Color.Red;
                        tn2.BackColor = Color.White;
											}
										}
									}
								}
							}
						}
					} 
				}
			}  
		}

		private void MainTree_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Detached so that setting the parent or children below does not re-enter this
			// handler. As a result, checking a child checks its parent, but unchecking every child
			// leaves the parent checked.
			MainTree.AfterCheck -= new TreeViewEventHandler(this.MainTree_AfterCheck); //отключение событий
			if(e.Node.Checked && e.Node.Parent != null)
				e.Node.Parent.Checked = true;
			
			foreach(TreeNode node in e.Node.Nodes)
				node.Checked = e.Node.Checked;
			MainTree.AfterCheck += new TreeViewEventHandler(this.MainTree_AfterCheck);//включение событий
		}

		private void SetAllmenuItem_Click(object sender, System.EventArgs e)
		{
			// Each assignment fires AfterCheck, which copies the new state down to that node's
			// sub-nodes.
			foreach(TreeNode node in MainTree.Nodes)
				node.Checked = true;
		}

		private void ClearAllmenuItem_Click(object sender, System.EventArgs e)
		{
			foreach(TreeNode node in MainTree.Nodes)
				node.Checked = false;
		}

        private void ClearAllLevel2Button_Click(object sender, System.EventArgs e)
        {
            // Detached so that unchecking red sub-nodes leaves their parents and siblings
            // unchanged.
            MainTree.AfterCheck -= new TreeViewEventHandler(this.MainTree_AfterCheck); //отключение событий

            foreach(TreeNode node in MainTree.Nodes)
            {
				foreach(TreeNode node2 in node.Nodes)
				{
					if (node2.ForeColor == Color.Red)
						node2.Checked = false;
				}
            }


            MainTree.AfterCheck += new TreeViewEventHandler(this.MainTree_AfterCheck);//включение событий
        }
	}
}

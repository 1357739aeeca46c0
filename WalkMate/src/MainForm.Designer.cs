namespace WalkMate
{
  partial class MainForm
  {
    private System.ComponentModel.IContainer components = null;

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
      this.components = new System.ComponentModel.Container();
      this.ToolPanel = new System.Windows.Forms.Panel();
      this.SectorNameBox = new System.Windows.Forms.TextBox();
      this.SaveBtn = new System.Windows.Forms.Button();
      this.RouteAddBtn = new System.Windows.Forms.Button();
      this.ReportsBtn = new System.Windows.Forms.Button();
      this.SectorTree = new System.Windows.Forms.TreeView();
      this.Sector = new WalkMate.GraphicSector();
      this.StateLabel = new System.Windows.Forms.Label();
      this.VertexMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.InsertItem = new System.Windows.Forms.ToolStripMenuItem();
      this.DeleteItem = new System.Windows.Forms.ToolStripMenuItem();
      this.ToolPanel.SuspendLayout();
      this.VertexMenu.SuspendLayout();
      this.SuspendLayout();
      // 
      // ToolPanel
      // 
      this.ToolPanel.Controls.Add(this.ReportsBtn);
      this.ToolPanel.Controls.Add(this.RouteAddBtn);
      this.ToolPanel.Controls.Add(this.SaveBtn);
      this.ToolPanel.Controls.Add(this.SectorNameBox);
      this.ToolPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.ToolPanel.Name = "ToolPanel";
      this.ToolPanel.Size = new System.Drawing.Size(800, 44);
      // 
      // SectorNameBox
      // 
      this.SectorNameBox.Location = new System.Drawing.Point(8, 11);
      this.SectorNameBox.Name = "SectorNameBox";
      this.SectorNameBox.Size = new System.Drawing.Size(200, 22);
      this.SectorNameBox.TabIndex = 0;
      // 
      // SaveBtn
      // 
      this.SaveBtn.Location = new System.Drawing.Point(214, 6);
      this.SaveBtn.Name = "SaveBtn";
      this.SaveBtn.Size = new System.Drawing.Size(160, 32);
      this.SaveBtn.TabIndex = 1;
      this.SaveBtn.Text = "Сохранить сектор";
      this.SaveBtn.UseVisualStyleBackColor = true;
      this.SaveBtn.Click += new System.EventHandler(this.SaveBtn_Click);
      // 
      // RouteAddBtn
      // 
      this.RouteAddBtn.Location = new System.Drawing.Point(380, 6);
      this.RouteAddBtn.Name = "RouteAddBtn";
      this.RouteAddBtn.Size = new System.Drawing.Size(160, 32);
      this.RouteAddBtn.TabIndex = 2;
      this.RouteAddBtn.Text = "Добавить маршрут";
      this.RouteAddBtn.UseVisualStyleBackColor = true;
      this.RouteAddBtn.Click += new System.EventHandler(this.RouteAddBtn_Click);
      // 
      // ReportsBtn
      // 
      this.ReportsBtn.Location = new System.Drawing.Point(546, 6);
      this.ReportsBtn.Name = "ReportsBtn";
      this.ReportsBtn.Size = new System.Drawing.Size(120, 32);
      this.ReportsBtn.TabIndex = 3;
      this.ReportsBtn.Text = "Отчёты";
      this.ReportsBtn.UseVisualStyleBackColor = true;
      this.ReportsBtn.Click += new System.EventHandler(this.ReportsBtn_Click);
      // 
      // SectorTree
      // 
      this.SectorTree.Dock = System.Windows.Forms.DockStyle.Left;
      this.SectorTree.HideSelection = false;
      this.SectorTree.Name = "SectorTree";
      this.SectorTree.Size = new System.Drawing.Size(200, 500);
      this.SectorTree.TabIndex = 4;
      this.SectorTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.SectorTree_AfterSelect);
      // 
      // Sector
      // 
      this.Sector.Dock = System.Windows.Forms.DockStyle.Fill;
      this.Sector.Name = "Sector";
      this.Sector.TabIndex = 5;
      this.Sector.TabStop = false;
      // 
      // StateLabel
      // 
      this.StateLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.StateLabel.Name = "StateLabel";
      this.StateLabel.Size = new System.Drawing.Size(800, 40);
      this.StateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // VertexMenu
      // 
      this.VertexMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.InsertItem,
            this.DeleteItem});
      this.VertexMenu.Name = "VertexMenu";
      // 
      // InsertItem
      // 
      this.InsertItem.Name = "InsertItem";
      this.InsertItem.Text = "Вставить точку";
      this.InsertItem.Click += new System.EventHandler(this.InsertItem_Click);
      // 
      // DeleteItem
      // 
      this.DeleteItem.Name = "DeleteItem";
      this.DeleteItem.Text = "Удалить точку";
      this.DeleteItem.Click += new System.EventHandler(this.DeleteItem_Click);
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(800, 584);
      this.Controls.Add(this.Sector);
      this.Controls.Add(this.SectorTree);
      this.Controls.Add(this.StateLabel);
      this.Controls.Add(this.ToolPanel);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.Name = "MainForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "WalkMate";
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
      this.Load += new System.EventHandler(this.MainForm_Load);
      this.ToolPanel.ResumeLayout(false);
      this.ToolPanel.PerformLayout();
      this.VertexMenu.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.Panel ToolPanel;
    private System.Windows.Forms.TextBox SectorNameBox;
    private System.Windows.Forms.Button SaveBtn;
    private System.Windows.Forms.Button RouteAddBtn;
    private System.Windows.Forms.Button ReportsBtn;
    private System.Windows.Forms.TreeView SectorTree;
    private WalkMate.GraphicSector Sector;
    private System.Windows.Forms.Label StateLabel;
    private System.Windows.Forms.ContextMenuStrip VertexMenu;
    private System.Windows.Forms.ToolStripMenuItem InsertItem;
    private System.Windows.Forms.ToolStripMenuItem DeleteItem;
  }
}

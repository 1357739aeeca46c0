namespace WalkMate
{
  partial class RouteAddForm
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RouteAddForm));
      this.NameTextBox = new System.Windows.Forms.TextBox();
      this.InfoLabel = new System.Windows.Forms.Label();
      this.NameLabel = new System.Windows.Forms.Label();
      this.NextBtn = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // NameTextBox
      // 
      this.NameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      this.NameTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.NameTextBox.Location = new System.Drawing.Point(15, 107);
      this.NameTextBox.Name = "NameTextBox";
      this.NameTextBox.Size = new System.Drawing.Size(299, 22);
      this.NameTextBox.TabIndex = 0;
      // 
      // InfoLabel
      // 
      this.InfoLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      this.InfoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.InfoLabel.Location = new System.Drawing.Point(12, 9);
      this.InfoLabel.Name = "InfoLabel";
      this.InfoLabel.Size = new System.Drawing.Size(302, 82);
      this.InfoLabel.TabIndex = 1;
      this.InfoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // NameLabel
      // 
      this.NameLabel.AutoSize = true;
      this.NameLabel.Location = new System.Drawing.Point(12, 91);
      this.NameLabel.Name = "NameLabel";
      this.NameLabel.Size = new System.Drawing.Size(110, 13);
      this.NameLabel.TabIndex = 2;
      this.NameLabel.Text = "Название маршрута";
      // 
      // NextBtn
      // 
      this.NextBtn.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
      this.NextBtn.Enabled = false;
      this.NextBtn.Location = new System.Drawing.Point(82, 152);
      this.NextBtn.Name = "NextBtn";
      this.NextBtn.Size = new System.Drawing.Size(163, 46);
      this.NextBtn.TabIndex = 3;
      this.NextBtn.Text = "Добавить маршрут";
      this.NextBtn.UseVisualStyleBackColor = true;
      this.NextBtn.Click += new System.EventHandler(this.NextBtn_Click);
      // 
      // RouteAddForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(326, 210);
      this.Controls.Add(this.NextBtn);
      this.Controls.Add(this.NameLabel);
      this.Controls.Add(this.InfoLabel);
      this.Controls.Add(this.NameTextBox);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "RouteAddForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Добавить новый маршрут";
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.RouteAddForm_FormClosed);
      this.Load += new System.EventHandler(this.RouteAddForm_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.TextBox NameTextBox;
    private System.Windows.Forms.Label InfoLabel;
    private System.Windows.Forms.Label NameLabel;
    private System.Windows.Forms.Button NextBtn;
  }
}

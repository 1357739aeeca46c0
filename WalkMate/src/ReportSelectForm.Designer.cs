namespace WalkMate
{
  partial class ReportSelectForm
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReportSelectForm));
      this.RouteLogBtn = new System.Windows.Forms.Button();
      this.UserLogBtn = new System.Windows.Forms.Button();
      this.DeviceLogBtn = new System.Windows.Forms.Button();
      this.SystemLogBtn = new System.Windows.Forms.Button();
      this.FromTimePicker = new System.Windows.Forms.DateTimePicker();
      this.TillTimePicker = new System.Windows.Forms.DateTimePicker();
      this.FromLabel = new System.Windows.Forms.Label();
      this.TillLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // RouteLogBtn
      // 
      this.RouteLogBtn.Location = new System.Drawing.Point(13, 105);
      this.RouteLogBtn.Margin = new System.Windows.Forms.Padding(4);
      this.RouteLogBtn.Name = "RouteLogBtn";
      this.RouteLogBtn.Size = new System.Drawing.Size(265, 57);
      this.RouteLogBtn.TabIndex = 0;
      this.RouteLogBtn.Text = "Проходы маршрута";
      this.RouteLogBtn.UseVisualStyleBackColor = true;
      this.RouteLogBtn.Click += new System.EventHandler(this.RouteLogBtn_Click);
      // 
      // UserLogBtn
      // 
      this.UserLogBtn.Location = new System.Drawing.Point(13, 169);
      this.UserLogBtn.Margin = new System.Windows.Forms.Padding(4);
      this.UserLogBtn.Name = "UserLogBtn";
      this.UserLogBtn.Size = new System.Drawing.Size(265, 57);
      this.UserLogBtn.TabIndex = 1;
      this.UserLogBtn.Text = "Действия сотрудника";
      this.UserLogBtn.UseVisualStyleBackColor = true;
      this.UserLogBtn.Click += new System.EventHandler(this.UserLogBtn_Click);
      // 
      // DeviceLogBtn
      // 
      this.DeviceLogBtn.Location = new System.Drawing.Point(13, 234);
      this.DeviceLogBtn.Margin = new System.Windows.Forms.Padding(4);
      this.DeviceLogBtn.Name = "DeviceLogBtn";
      this.DeviceLogBtn.Size = new System.Drawing.Size(265, 57);
      this.DeviceLogBtn.TabIndex = 2;
      this.DeviceLogBtn.Text = "События жезла";
      this.DeviceLogBtn.UseVisualStyleBackColor = true;
      this.DeviceLogBtn.Click += new System.EventHandler(this.DeviceLogBtn_Click);
      // 
      // SystemLogBtn
      // 
      this.SystemLogBtn.Location = new System.Drawing.Point(13, 297);
      this.SystemLogBtn.Margin = new System.Windows.Forms.Padding(4);
      this.SystemLogBtn.Name = "SystemLogBtn";
      this.SystemLogBtn.Size = new System.Drawing.Size(265, 57);
      this.SystemLogBtn.TabIndex = 3;
      this.SystemLogBtn.Text = "Журнал системы";
      this.SystemLogBtn.UseVisualStyleBackColor = true;
      this.SystemLogBtn.Click += new System.EventHandler(this.SystemLogBtn_Click);
      // 
      // FromTimePicker
      // 
      this.FromTimePicker.Location = new System.Drawing.Point(13, 29);
      this.FromTimePicker.Margin = new System.Windows.Forms.Padding(4);
      this.FromTimePicker.Name = "FromTimePicker";
      this.FromTimePicker.Size = new System.Drawing.Size(265, 22);
      this.FromTimePicker.TabIndex = 4;
      this.FromTimePicker.ValueChanged += new System.EventHandler(this.FromTimePicker_ValueChanged);
      // 
      // TillTimePicker
      // 
      this.TillTimePicker.Location = new System.Drawing.Point(13, 75);
      this.TillTimePicker.Margin = new System.Windows.Forms.Padding(4);
      this.TillTimePicker.Name = "TillTimePicker";
      this.TillTimePicker.Size = new System.Drawing.Size(265, 22);
      this.TillTimePicker.TabIndex = 5;
      this.TillTimePicker.ValueChanged += new System.EventHandler(this.TillTimePicker_ValueChanged);
      // 
      // FromLabel
      // 
      this.FromLabel.AutoSize = true;
      this.FromLabel.Location = new System.Drawing.Point(12, 9);
      this.FromLabel.Name = "FromLabel";
      this.FromLabel.Size = new System.Drawing.Size(117, 16);
      this.FromLabel.TabIndex = 6;
      this.FromLabel.Text = "Начало периода";
      // 
      // TillLabel
      // 
      this.TillLabel.AutoSize = true;
      this.TillLabel.Location = new System.Drawing.Point(12, 55);
      this.TillLabel.Name = "TillLabel";
      this.TillLabel.Size = new System.Drawing.Size(107, 16);
      this.TillLabel.TabIndex = 7;
      this.TillLabel.Text = "Конец периода";
      // 
      // ReportSelectForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(291, 370);
      this.Controls.Add(this.TillLabel);
      this.Controls.Add(this.FromLabel);
      this.Controls.Add(this.TillTimePicker);
      this.Controls.Add(this.FromTimePicker);
      this.Controls.Add(this.SystemLogBtn);
      this.Controls.Add(this.DeviceLogBtn);
      this.Controls.Add(this.UserLogBtn);
      this.Controls.Add(this.RouteLogBtn);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Margin = new System.Windows.Forms.Padding(4);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ReportSelectForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Выбор отчёта";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.Button RouteLogBtn;
    private System.Windows.Forms.Button UserLogBtn;
    private System.Windows.Forms.Button DeviceLogBtn;
    private System.Windows.Forms.Button SystemLogBtn;
    private System.Windows.Forms.DateTimePicker FromTimePicker;
    private System.Windows.Forms.DateTimePicker TillTimePicker;
    private System.Windows.Forms.Label FromLabel;
    private System.Windows.Forms.Label TillLabel;
  }
}

namespace WalkMate
{
  partial class EventListForm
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
      this.ChoiceBox = new System.Windows.Forms.ComboBox();
      this.EventsList = new System.Windows.Forms.ListView();
      this.TimeColumn = new System.Windows.Forms.ColumnHeader();
      this.TypeColumn = new System.Windows.Forms.ColumnHeader();
      this.StateColumn = new System.Windows.Forms.ColumnHeader();
      this.CheckpointColumn = new System.Windows.Forms.ColumnHeader();
      this.DeviceColumn = new System.Windows.Forms.ColumnHeader();
      this.UserColumn = new System.Windows.Forms.ColumnHeader();
      this.MiscColumn = new System.Windows.Forms.ColumnHeader();
      this.StatusLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // ChoiceBox
      // 
      this.ChoiceBox.Dock = System.Windows.Forms.DockStyle.Top;
      this.ChoiceBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.ChoiceBox.Name = "ChoiceBox";
      this.ChoiceBox.TabIndex = 0;
      this.ChoiceBox.Visible = false;
      this.ChoiceBox.SelectedIndexChanged += new System.EventHandler(this.ChoiceBox_SelectedIndexChanged);
      // 
      // EventsList
      // 
      this.EventsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.TimeColumn,
            this.TypeColumn,
            this.StateColumn,
            this.CheckpointColumn,
            this.DeviceColumn,
            this.UserColumn,
            this.MiscColumn});
      this.EventsList.Dock = System.Windows.Forms.DockStyle.Fill;
      this.EventsList.FullRowSelect = true;
      this.EventsList.Name = "EventsList";
      this.EventsList.TabIndex = 1;
      this.EventsList.View = System.Windows.Forms.View.Details;
      // 
      // TimeColumn
      // 
      this.TimeColumn.Text = "Время";
      this.TimeColumn.Width = 140;
      // 
      // TypeColumn
      // 
      this.TypeColumn.Text = "Событие";
      this.TypeColumn.Width = 180;
      // 
      // StateColumn
      // 
      this.StateColumn.Text = "Состояние";
      this.StateColumn.Width = 150;
      // 
      // CheckpointColumn
      // 
      this.CheckpointColumn.Text = "Контрольная точка";
      this.CheckpointColumn.Width = 140;
      // 
      // DeviceColumn
      // 
      this.DeviceColumn.Text = "Жезл";
      this.DeviceColumn.Width = 100;
      // 
      // UserColumn
      // 
      this.UserColumn.Text = "Сотрудник";
      this.UserColumn.Width = 140;
      // 
      // MiscColumn
      // 
      this.MiscColumn.Text = "Примечание";
      this.MiscColumn.Width = 200;
      // 
      // StatusLabel
      // 
      this.StatusLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.StatusLabel.Name = "StatusLabel";
      this.StatusLabel.Size = new System.Drawing.Size(900, 40);
      this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // EventListForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(900, 500);
      this.Controls.Add(this.EventsList);
      this.Controls.Add(this.StatusLabel);
      this.Controls.Add(this.ChoiceBox);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.Name = "EventListForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.EventListForm_FormClosed);
      this.ResumeLayout(false);
    }

    protected System.Windows.Forms.ComboBox ChoiceBox;
    protected System.Windows.Forms.ListView EventsList;
    private System.Windows.Forms.ColumnHeader TimeColumn;
    private System.Windows.Forms.ColumnHeader TypeColumn;
    private System.Windows.Forms.ColumnHeader StateColumn;
    private System.Windows.Forms.ColumnHeader CheckpointColumn;
    private System.Windows.Forms.ColumnHeader DeviceColumn;
    private System.Windows.Forms.ColumnHeader UserColumn;
    private System.Windows.Forms.ColumnHeader MiscColumn;
    protected System.Windows.Forms.Label StatusLabel;
  }
}

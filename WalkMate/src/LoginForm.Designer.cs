namespace WalkMate
{
  partial class LoginForm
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
      this.LoginBox = new System.Windows.Forms.TextBox();
      this.PasswordBox = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.InfoLabel = new System.Windows.Forms.Label();
      this.OkBtn = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 9);
      this.label1.Name = "label1";
      this.label1.Text = "Имя пользователя";
      // 
      // LoginBox
      // 
      this.LoginBox.Location = new System.Drawing.Point(15, 29);
      this.LoginBox.Name = "LoginBox";
      this.LoginBox.Size = new System.Drawing.Size(265, 22);
      this.LoginBox.TabIndex = 0;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(12, 55);
      this.label2.Name = "label2";
      this.label2.Text = "Пароль";
      // 
      // PasswordBox
      // 
      this.PasswordBox.Location = new System.Drawing.Point(15, 75);
      this.PasswordBox.Name = "PasswordBox";
      this.PasswordBox.Size = new System.Drawing.Size(265, 22);
      this.PasswordBox.TabIndex = 1;
      this.PasswordBox.UseSystemPasswordChar = true;
      // 
      // InfoLabel
      // 
      this.InfoLabel.Location = new System.Drawing.Point(12, 105);
      this.InfoLabel.Name = "InfoLabel";
      this.InfoLabel.Size = new System.Drawing.Size(268, 48);
      this.InfoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // OkBtn
      // 
      this.OkBtn.Location = new System.Drawing.Point(82, 160);
      this.OkBtn.Name = "OkBtn";
      this.OkBtn.Size = new System.Drawing.Size(130, 36);
      this.OkBtn.TabIndex = 2;
      this.OkBtn.Text = "Войти";
      this.OkBtn.UseVisualStyleBackColor = true;
      this.OkBtn.Click += new System.EventHandler(this.OkBtn_Click);
      // 
      // LoginForm
      // 
      this.AcceptButton = this.OkBtn;
      this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(295, 210);
      this.Controls.Add(this.OkBtn);
      this.Controls.Add(this.InfoLabel);
      this.Controls.Add(this.PasswordBox);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.LoginBox);
      this.Controls.Add(this.label1);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "LoginForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Вход в WalkMate";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.TextBox LoginBox;
    private System.Windows.Forms.TextBox PasswordBox;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label InfoLabel;
    private System.Windows.Forms.Button OkBtn;
  }
}

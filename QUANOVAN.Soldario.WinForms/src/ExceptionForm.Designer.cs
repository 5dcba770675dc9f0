namespace QUANOVAN.Soldario.WinForms {
  partial class ExceptionForm {
    private System.Windows.Forms.TextBox _MessageTextBox;
    private System.Windows.Forms.TextBox _DetailsTextBox;
    private System.Windows.Forms.Button _DetailsButton;
    private System.Windows.Forms.Button _ContinueButton;
    private System.Windows.Forms.Button _ExitButton;
    private System.Windows.Forms.SplitContainer _SplitContainer;
    private System.Windows.Forms.Panel panel1;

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
          this._MessageTextBox = new System.Windows.Forms.TextBox();
          this._DetailsTextBox = new System.Windows.Forms.TextBox();
          this._DetailsButton = new System.Windows.Forms.Button();
          this._ContinueButton = new System.Windows.Forms.Button();
          this._ExitButton = new System.Windows.Forms.Button();
          this._SplitContainer = new System.Windows.Forms.SplitContainer();
          this.panel1 = new System.Windows.Forms.Panel();
          this._SplitContainer.Panel1.SuspendLayout();
          this._SplitContainer.Panel2.SuspendLayout();
          this._SplitContainer.SuspendLayout();
          this.panel1.SuspendLayout();
          this.SuspendLayout();
          // 
          // _MessageTextBox
          // 
          this._MessageTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
          this._MessageTextBox.Location = new System.Drawing.Point(0, 0);
          this._MessageTextBox.Multiline = true;
          this._MessageTextBox.Name = "_MessageTextBox";
          this._MessageTextBox.ReadOnly = true;
          this._MessageTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
          this._MessageTextBox.Size = new System.Drawing.Size(543, 114);
          this._MessageTextBox.TabIndex = 0;
          // 
          // _DetailsTextBox
          // 
          this._DetailsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
          this._DetailsTextBox.Location = new System.Drawing.Point(0, 0);
          this._DetailsTextBox.Multiline = true;
          this._DetailsTextBox.Name = "_DetailsTextBox";
          this._DetailsTextBox.ReadOnly = true;
          this._DetailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
          this._DetailsTextBox.Size = new System.Drawing.Size(543, 197);
          this._DetailsTextBox.TabIndex = 3;
          // 
          // _DetailsButton
          // 
          this._DetailsButton.Location = new System.Drawing.Point(12, 3);
          this._DetailsButton.Name = "_DetailsButton";
          this._DetailsButton.Size = new System.Drawing.Size(123, 25);
          this._DetailsButton.TabIndex = 6;
          this._DetailsButton.Text = "Детали >>";
          this._DetailsButton.UseVisualStyleBackColor = true;
          this._DetailsButton.Click += new System.EventHandler(this._DetailsButton_Click);
          // 
          // _ContinueButton
          // 
          this._ContinueButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
          this._ContinueButton.Location = new System.Drawing.Point(408, 3);
          this._ContinueButton.Name = "_ContinueButton";
          this._ContinueButton.Size = new System.Drawing.Size(123, 25);
          this._ContinueButton.TabIndex = 5;
          this._ContinueButton.Text = "Продолжить";
          this._ContinueButton.UseVisualStyleBackColor = true;
          this._ContinueButton.Click += new System.EventHandler(this._ContinueButton_Click);
          // 
          // _ExitButton
          // 
          this._ExitButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
          this._ExitButton.Location = new System.Drawing.Point(279, 3);
          this._ExitButton.Name = "_ExitButton";
          this._ExitButton.Size = new System.Drawing.Size(123, 25);
          this._ExitButton.TabIndex = 7;
          this._ExitButton.Text = "Выход";
          this._ExitButton.UseVisualStyleBackColor = true;
          this._ExitButton.Click += new System.EventHandler(this._ExitButton_Click);
          // 
          // _SplitContainer
          // 
          this._SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
          this._SplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
          this._SplitContainer.Location = new System.Drawing.Point(0, 0);
          this._SplitContainer.Name = "_SplitContainer";
          this._SplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
          // 
          // _SplitContainer.Panel1
          // 
          this._SplitContainer.Panel1.Controls.Add(this._MessageTextBox);
          this._SplitContainer.Panel1.Controls.Add(this.panel1);
          // 
          // _SplitContainer.Panel2
          // 
          this._SplitContainer.Panel2.Controls.Add(this._DetailsTextBox);
          this._SplitContainer.Size = new System.Drawing.Size(543, 349);
          this._SplitContainer.SplitterDistance = 148;
          this._SplitContainer.TabIndex = 8;
          // 
          // panel1
          // 
          this.panel1.Controls.Add(this._DetailsButton);
          this.panel1.Controls.Add(this._ExitButton);
          this.panel1.Controls.Add(this._ContinueButton);
          this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
          this.panel1.Location = new System.Drawing.Point(0, 114);
          this.panel1.Name = "panel1";
          this.panel1.Size = new System.Drawing.Size(543, 34);
          this.panel1.TabIndex = 1;
          // 
          // ExceptionForm
          // 
          this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
          this.ClientSize = new System.Drawing.Size(543, 349);
          this.Controls.Add(this._SplitContainer);
          this.Name = "ExceptionForm";
          this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
          this.Text = "Ошибка";
          this.Shown += new System.EventHandler(this.Form_Shown);
          this._SplitContainer.Panel1.ResumeLayout(false);
          this._SplitContainer.Panel1.PerformLayout();
          this._SplitContainer.Panel2.ResumeLayout(false);
          this._SplitContainer.Panel2.PerformLayout();
          this._SplitContainer.ResumeLayout(false);
          this.panel1.ResumeLayout(false);
          this.ResumeLayout(false);

      }
  }
}

namespace DorreTor
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                fonts.Dispose();
                System.Array.ForEach(fontMemory, System.Runtime.InteropServices.Marshal.FreeCoTaskMem);
                System.Array.Clear(fontMemory, 0, fontMemory.Length);
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.labelFwVersion = new System.Windows.Forms.Label();
            this.labelVariant = new System.Windows.Forms.Label();
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonMinimize = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.labelVersion = new System.Windows.Forms.Label();
            this.toolTipReset = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipMinimize = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipClose = new System.Windows.Forms.ToolTip(this.components);
            this.buttonWarning = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelFwVersion
            // 
            this.labelFwVersion.AutoSize = true;
            this.labelFwVersion.BackColor = System.Drawing.Color.Transparent;
            this.labelFwVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFwVersion.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.labelFwVersion.Location = new System.Drawing.Point(669, 115);
            this.labelFwVersion.Name = "labelFwVersion";
            this.labelFwVersion.Size = new System.Drawing.Size(138, 29);
            this.labelFwVersion.TabIndex = 0;
            this.labelFwVersion.Text = "to:  v1.2.39";
            this.labelFwVersion.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.labelFwVersion.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.labelFwVersion.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseUp);
            // 
            // labelVariant
            // 
            this.labelVariant.AutoSize = true;
            this.labelVariant.BackColor = System.Drawing.Color.Transparent;
            this.labelVariant.Font = new System.Drawing.Font("Microsoft Sans Serif", 19.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVariant.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.labelVariant.Location = new System.Drawing.Point(948, 113);
            this.labelVariant.Name = "labelVariant";
            this.labelVariant.Size = new System.Drawing.Size(185, 31);
            this.labelVariant.TabIndex = 0;
            this.labelVariant.Text = "Development";
            this.labelVariant.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.labelVariant.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.labelVariant.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseUp);
            // 
            // buttonClose
            // 
            this.buttonClose.BackColor = System.Drawing.Color.Transparent;
            this.buttonClose.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
            this.buttonClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.RosyBrown;
            this.buttonClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Firebrick;
            this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonClose.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.buttonClose.Location = new System.Drawing.Point(1242, 8);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(30, 30);
            this.buttonClose.TabIndex = 2;
            this.buttonClose.Text = "X";
            this.buttonClose.UseVisualStyleBackColor = false;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonMinimize
            // 
            this.buttonMinimize.BackColor = System.Drawing.Color.Transparent;
            this.buttonMinimize.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
            this.buttonMinimize.FlatAppearance.MouseDownBackColor = System.Drawing.Color.DarkGray;
            this.buttonMinimize.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.buttonMinimize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonMinimize.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonMinimize.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.buttonMinimize.Location = new System.Drawing.Point(1206, 8);
            this.buttonMinimize.Name = "buttonMinimize";
            this.buttonMinimize.Size = new System.Drawing.Size(30, 30);
            this.buttonMinimize.TabIndex = 3;
            this.buttonMinimize.Text = "_";
            this.buttonMinimize.UseVisualStyleBackColor = false;
            this.buttonMinimize.Click += new System.EventHandler(this.buttonMinimize_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.BackColor = System.Drawing.Color.Transparent;
            this.buttonReset.FlatAppearance.BorderColor = System.Drawing.Color.DimGray;
            this.buttonReset.FlatAppearance.MouseDownBackColor = System.Drawing.Color.DarkGray;
            this.buttonReset.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.buttonReset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonReset.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonReset.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.buttonReset.Location = new System.Drawing.Point(1170, 8);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(30, 30);
            this.buttonReset.TabIndex = 4;
            this.buttonReset.Text = "®";
            this.buttonReset.UseVisualStyleBackColor = false;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // labelVersion
            // 
            this.labelVersion.AutoSize = true;
            this.labelVersion.BackColor = System.Drawing.Color.Transparent;
            this.labelVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVersion.ForeColor = System.Drawing.Color.Gainsboro;
            this.labelVersion.Location = new System.Drawing.Point(22, 24);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(77, 24);
            this.labelVersion.TabIndex = 0;
            this.labelVersion.Text = "v2.8.0p";
            this.labelVersion.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.labelVersion.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.labelVersion.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseUp);
            // 
            // buttonWarning
            // 
            this.buttonWarning.BackColor = System.Drawing.Color.Transparent;
            this.buttonWarning.BackgroundImage = global::DorreTor.Properties.Resources.Nano_Bootloader_PLUS_OK;
            this.buttonWarning.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.buttonWarning.FlatAppearance.BorderSize = 0;
            this.buttonWarning.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.buttonWarning.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.buttonWarning.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonWarning.ForeColor = System.Drawing.Color.DimGray;
            this.buttonWarning.Location = new System.Drawing.Point(580, 380);
            this.buttonWarning.Name = "buttonWarning";
            this.buttonWarning.Size = new System.Drawing.Size(120, 48);
            this.buttonWarning.TabIndex = 1;
            this.buttonWarning.UseVisualStyleBackColor = false;
            this.buttonWarning.Visible = false;
            this.buttonWarning.Click += new System.EventHandler(this.buttonWarning_Click);
            this.buttonWarning.MouseDown += new System.Windows.Forms.MouseEventHandler(this.buttonWarning_MouseDown);
            this.buttonWarning.MouseMove += new System.Windows.Forms.MouseEventHandler(this.buttonWarning_MouseMove);
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(1280, 560);
            this.Controls.Add(this.buttonWarning);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.buttonMinimize);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.labelVariant);
            this.Controls.Add(this.labelFwVersion);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.Transparent;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1280, 560);
            this.MinimumSize = new System.Drawing.Size(1280, 560);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DorreTor Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        
        private System.Windows.Forms.Label labelFwVersion;
        private System.Windows.Forms.Label labelVariant;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Button buttonMinimize;
        private System.Windows.Forms.Button buttonReset;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.ToolTip toolTipReset;
        private System.Windows.Forms.ToolTip toolTipMinimize;
        private System.Windows.Forms.ToolTip toolTipClose;
        private System.Windows.Forms.Button buttonWarning;
    }
}

namespace launcherUpdate
{
    partial class FormUpdater
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUpdater));
            this.downloadProgressBar = new System.Windows.Forms.ProgressBar();
            this.lblMessage = new System.Windows.Forms.Label();
            this.lblDownloadSpeed = new System.Windows.Forms.Label();
            this.pbRALMETECLogo = new System.Windows.Forms.PictureBox();
            this.lblVersion = new System.Windows.Forms.Label();
            this.tTestJson = new System.Windows.Forms.TextBox();
            this.bTestJson = new System.Windows.Forms.Button();
            this.lblFile = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbRALMETECLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // downloadProgressBar
            // 
            this.downloadProgressBar.Location = new System.Drawing.Point(135, 205);
            this.downloadProgressBar.Name = "downloadProgressBar";
            this.downloadProgressBar.Size = new System.Drawing.Size(280, 11);
            this.downloadProgressBar.TabIndex = 0;
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.ForeColor = System.Drawing.Color.White;
            this.lblMessage.Location = new System.Drawing.Point(247, 147);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(59, 13);
            this.lblMessage.TabIndex = 1;
            this.lblMessage.Text = "Information";
            this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblDownloadSpeed
            // 
            this.lblDownloadSpeed.AutoSize = true;
            this.lblDownloadSpeed.ForeColor = System.Drawing.Color.White;
            this.lblDownloadSpeed.Location = new System.Drawing.Point(261, 226);
            this.lblDownloadSpeed.Name = "lblDownloadSpeed";
            this.lblDownloadSpeed.Size = new System.Drawing.Size(33, 13);
            this.lblDownloadSpeed.TabIndex = 3;
            this.lblDownloadSpeed.Text = "MB/s";
            this.lblDownloadSpeed.Visible = false;
            // 
            // pbRALMETECLogo
            // 
            this.pbRALMETECLogo.Image = global::launcherUpdate.Properties.Resources.RALMETEC_LOGO;
            this.pbRALMETECLogo.Location = new System.Drawing.Point(227, 41);
            this.pbRALMETECLogo.Name = "pbRALMETECLogo";
            this.pbRALMETECLogo.Size = new System.Drawing.Size(100, 92);
            this.pbRALMETECLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbRALMETECLogo.TabIndex = 2;
            this.pbRALMETECLogo.TabStop = false;
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(255)))), ((int)(((byte)(128)))));
            this.lblVersion.Location = new System.Drawing.Point(12, 238);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(80, 13);
            this.lblVersion.TabIndex = 4;
            this.lblVersion.Text = "updater version";
            // 
            // tTestJson
            // 
            this.tTestJson.Location = new System.Drawing.Point(24, 12);
            this.tTestJson.Name = "tTestJson";
            this.tTestJson.Size = new System.Drawing.Size(419, 20);
            this.tTestJson.TabIndex = 5;
            this.tTestJson.Visible = false;
            // 
            // bTestJson
            // 
            this.bTestJson.Location = new System.Drawing.Point(459, 11);
            this.bTestJson.Name = "bTestJson";
            this.bTestJson.Size = new System.Drawing.Size(65, 21);
            this.bTestJson.TabIndex = 6;
            this.bTestJson.Text = "Test Json";
            this.bTestJson.UseVisualStyleBackColor = true;
            this.bTestJson.Visible = false;
            this.bTestJson.Click += new System.EventHandler(this.bTestJson_Click);
            // 
            // lblFile
            // 
            this.lblFile.AutoSize = true;
            this.lblFile.ForeColor = System.Drawing.Color.White;
            this.lblFile.Location = new System.Drawing.Point(259, 173);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(35, 13);
            this.lblFile.TabIndex = 7;
            this.lblFile.Text = "label1";
            this.lblFile.Visible = false;
            // 
            // FormUpdater
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(45)))), ((int)(((byte)(45)))), ((int)(((byte)(45)))));
            this.ClientSize = new System.Drawing.Size(554, 260);
            this.ControlBox = false;
            this.Controls.Add(this.lblFile);
            this.Controls.Add(this.bTestJson);
            this.Controls.Add(this.tTestJson);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblDownloadSpeed);
            this.Controls.Add(this.pbRALMETECLogo);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.downloadProgressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormUpdater";
            this.Text = "RALMETEC Updater";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormUpdater_FormClosed);
            this.Load += new System.EventHandler(this.FormUpdater_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pbRALMETECLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar downloadProgressBar;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.PictureBox pbRALMETECLogo;
        private System.Windows.Forms.Label lblDownloadSpeed;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.TextBox tTestJson;
        private System.Windows.Forms.Button bTestJson;
        private System.Windows.Forms.Label lblFile;
    }
}

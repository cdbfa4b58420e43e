namespace CustomAction
{
    partial class PrileNix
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
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnViewVault = new IDTP.UI.ImageButton();
            this.lbLineTop = new System.Windows.Forms.Label();
            this.lbPleaseGo = new System.Windows.Forms.Label();
            this.lbWeWere = new System.Windows.Forms.Label();
            this.pbLogo = new System.Windows.Forms.PictureBox();
            this.lbYouStill = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.btnViewVault)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // btnViewVault
            // 
            this.btnViewVault.BackColor = System.Drawing.Color.Transparent;
            this.btnViewVault.GuideEventHandled = false;
            this.btnViewVault.HeaderButton = false;
            this.btnViewVault.HorizontalniPomakTexta = 0;
            this.btnViewVault.Image = global::CustomAction.Properties.Resources.btn_main_color1_normal;
            this.btnViewVault.ImageDisabled = global::CustomAction.Properties.Resources.btn_main_disabled;
            this.btnViewVault.ImageNormal = global::CustomAction.Properties.Resources.btn_main_color1_normal;
            this.btnViewVault.ImagePressed = global::CustomAction.Properties.Resources.btn_main_color1_pressed;
            this.btnViewVault.ImageTracking = global::CustomAction.Properties.Resources.btn_main_color1_hover;
            this.btnViewVault.InitialImage = global::CustomAction.Properties.Resources.btn_main_color1_normal;
            this.btnViewVault.IsPressed = false;
            this.btnViewVault.Location = new System.Drawing.Point(378, 450);
            this.btnViewVault.Name = "btnViewVault";
            this.btnViewVault.Size = new System.Drawing.Size(145, 40);
            this.btnViewVault.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.btnViewVault.TabIndex = 1;
            this.btnViewVault.TabStop = false;
            this.btnViewVault.Text = "View Vault";
            this.btnViewVault.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.btnViewVault.TextAlternateColor = System.Drawing.Color.White;
            this.btnViewVault.TextColor = System.Drawing.Color.White;
            this.btnViewVault.TextDisabledColor = System.Drawing.Color.WhiteSmoke;
            this.btnViewVault.TextFont = new System.Drawing.Font("Trebuchet MS", 14F);
            this.btnViewVault.TextHoverColor = System.Drawing.Color.White;
            this.btnViewVault.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lbLineTop
            // 
            this.lbLineTop.BackColor = System.Drawing.Color.DarkGray;
            this.lbLineTop.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(49)))), ((int)(((byte)(155)))), ((int)(((byte)(214)))));
            this.lbLineTop.Location = new System.Drawing.Point(110, 420);
            this.lbLineTop.Name = "lbLineTop";
            this.lbLineTop.Size = new System.Drawing.Size(680, 1);
            this.lbLineTop.TabIndex = 122;
            // 
            // lbPleaseGo
            // 
            this.lbPleaseGo.BackColor = System.Drawing.Color.Transparent;
            this.lbPleaseGo.Font = new System.Drawing.Font("Trebuchet MS", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbPleaseGo.ForeColor = System.Drawing.Color.Black;
            this.lbPleaseGo.Location = new System.Drawing.Point(80, 250);
            this.lbPleaseGo.Name = "lbPleaseGo";
            this.lbPleaseGo.Size = new System.Drawing.Size(740, 96);
            this.lbPleaseGo.TabIndex = 123;
            this.lbPleaseGo.Text = "Please go to the Vault to export your login credentials, after which you can proceed with the uninstallation process.";
            this.lbPleaseGo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lbWeWere
            // 
            this.lbWeWere.BackColor = System.Drawing.Color.Transparent;
            this.lbWeWere.Font = new System.Drawing.Font("Trebuchet MS", 16F, System.Drawing.FontStyle.Bold);
            this.lbWeWere.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(49)))), ((int)(((byte)(155)))), ((int)(((byte)(214)))));
            this.lbWeWere.Location = new System.Drawing.Point(0, 150);
            this.lbWeWere.Name = "lbWeWere";
            this.lbWeWere.Size = new System.Drawing.Size(900, 54);
            this.lbWeWere.TabIndex = 124;
            this.lbWeWere.Text = "We were unable to initiate the uninstallation.";
            this.lbWeWere.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // pbLogo
            // 
            this.pbLogo.BackColor = System.Drawing.Color.Transparent;
            this.pbLogo.Image = global::CustomAction.Properties.Resources.logo_big;
            this.pbLogo.Location = new System.Drawing.Point(20, 20);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new System.Drawing.Size(315, 80);
            this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbLogo.TabIndex = 125;
            this.pbLogo.TabStop = false;
            // 
            // lbYouStill
            // 
            this.lbYouStill.BackColor = System.Drawing.Color.Transparent;
            this.lbYouStill.Font = new System.Drawing.Font("Trebuchet MS", 16F, System.Drawing.FontStyle.Bold);
            this.lbYouStill.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(49)))), ((int)(((byte)(155)))), ((int)(((byte)(214)))));
            this.lbYouStill.Location = new System.Drawing.Point(0, 204);
            this.lbYouStill.Name = "lbYouStill";
            this.lbYouStill.Size = new System.Drawing.Size(900, 54);
            this.lbYouStill.TabIndex = 126;
            this.lbYouStill.Text = "(You still have secured passwords in the Vault)";
            this.lbYouStill.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // PrileNix
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackgroundImage = global::CustomAction.Properties.Resources.main;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.Controls.Add(this.lbYouStill);
            this.Controls.Add(this.pbLogo);
            this.Controls.Add(this.lbWeWere);
            this.Controls.Add(this.lbPleaseGo);
            this.Controls.Add(this.lbLineTop);
            this.Controls.Add(this.btnViewVault);
            this.DoubleBuffered = true;
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PrileNix";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Before You Proceed";
            ((System.ComponentModel.ISupportInitialize)(this.btnViewVault)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private IDTP.UI.ImageButton btnViewVault;
        private System.Windows.Forms.Label lbLineTop;
        private System.Windows.Forms.Label lbPleaseGo;
        private System.Windows.Forms.Label lbWeWere;
        private System.Windows.Forms.PictureBox pbLogo;
        private System.Windows.Forms.Label lbYouStill;
    }
}

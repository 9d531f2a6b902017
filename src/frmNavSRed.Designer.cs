namespace sRedCdo {
    partial class frmNavSRed {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmNavSRed));
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnOcultar = new System.Windows.Forms.Button();
            this.lblBarraMenu = new System.Windows.Forms.Label();
            this.btnResetCdo = new System.Windows.Forms.Button();
            this.btnSalir = new System.Windows.Forms.Button();
            this.webControl1 = new EO.WinForm.WebControl();
            this.eoWebSRed = new EO.WebBrowser.WebView();
            this.tmrAltas = new System.Windows.Forms.Timer(this.components);
            this.picFondo = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picFondo)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnOcultar);
            this.panel1.Controls.Add(this.lblBarraMenu);
            this.panel1.Controls.Add(this.btnResetCdo);
            this.panel1.Controls.Add(this.btnSalir);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(884, 30);
            this.panel1.TabIndex = 0;
            // 
            // btnOcultar
            // 
            this.btnOcultar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOcultar.Location = new System.Drawing.Point(656, 3);
            this.btnOcultar.Name = "btnOcultar";
            this.btnOcultar.Size = new System.Drawing.Size(100, 23);
            this.btnOcultar.TabIndex = 3;
            this.btnOcultar.Text = "Salir manteniendo";
            this.btnOcultar.UseVisualStyleBackColor = true;
            this.btnOcultar.Click += new System.EventHandler(this.btnOcultar_Click);
            // 
            // lblBarraMenu
            // 
            this.lblBarraMenu.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBarraMenu.Location = new System.Drawing.Point(134, 5);
            this.lblBarraMenu.Name = "lblBarraMenu";
            this.lblBarraMenu.Size = new System.Drawing.Size(516, 18);
            this.lblBarraMenu.TabIndex = 2;
            this.lblBarraMenu.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnResetCdo
            // 
            this.btnResetCdo.Location = new System.Drawing.Point(12, 3);
            this.btnResetCdo.Name = "btnResetCdo";
            this.btnResetCdo.Size = new System.Drawing.Size(116, 23);
            this.btnResetCdo.TabIndex = 1;
            this.btnResetCdo.Text = "Resetear Certificado";
            this.btnResetCdo.UseVisualStyleBackColor = true;
            this.btnResetCdo.Click += new System.EventHandler(this.btnResetCdo_Click);
            // 
            // btnSalir
            // 
            this.btnSalir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSalir.Location = new System.Drawing.Point(762, 3);
            this.btnSalir.Name = "btnSalir";
            this.btnSalir.Size = new System.Drawing.Size(110, 23);
            this.btnSalir.TabIndex = 0;
            this.btnSalir.Text = "Salir definitivamente";
            this.btnSalir.UseVisualStyleBackColor = true;
            this.btnSalir.Click += new System.EventHandler(this.btnSalir_Click);
            this.btnSalir.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.frmNavSRed_KeyPress);
            // 
            // webControl1
            // 
            this.webControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.webControl1.BackColor = System.Drawing.Color.White;
            this.webControl1.Location = new System.Drawing.Point(0, 30);
            this.webControl1.Name = "webControl1";
            this.webControl1.Size = new System.Drawing.Size(884, 616);
            this.webControl1.TabIndex = 1;
            this.webControl1.Text = "webControl1";
            this.webControl1.WebView = this.eoWebSRed;
            // 
            // eoWebSRed
            // 
            this.eoWebSRed.InputMsgFilter = null;
            this.eoWebSRed.ObjectForScripting = null;
            this.eoWebSRed.Title = null;
            this.eoWebSRed.Closed += new EO.WebBrowser.WebViewClosedEventHandler(this.eoWebSRed_Closed);
            this.eoWebSRed.IsLoadingChanged += new System.EventHandler(this.eoWebSRed_IsLoadingChanged);
            this.eoWebSRed.StatusMessageChanged += new System.EventHandler(this.eoWebSRed_StatusMessageChanged);
            this.eoWebSRed.ConsoleMessage += new EO.WebBrowser.ConsoleMessageHandler(this.eoWebSRed_ConsoleMessage);
            this.eoWebSRed.Command += new EO.WebBrowser.CommandHandler(this.eoWebSRed_Command);
            this.eoWebSRed.ShouldForceDownload += new EO.WebBrowser.ShouldForceDownloadHandler(this.eoWebSRed_ShouldForceDownload);
            this.eoWebSRed.BeforeDownload += new EO.WebBrowser.BeforeDownloadHandler(this.eoWebSRed_BeforeDownload);
            this.eoWebSRed.DownloadUpdated += new EO.WebBrowser.DownloadEventHandler(this.eoWebSRed_DownloadUpdated);
            this.eoWebSRed.DownloadCompleted += new EO.WebBrowser.DownloadEventHandler(this.eoWebSRed_DownloadCompleted);
            this.eoWebSRed.DownloadCanceled += new EO.WebBrowser.DownloadEventHandler(this.eoWebSRed_DownloadCanceled);
            this.eoWebSRed.NewWindow += new EO.WebBrowser.NewWindowHandler(this.eoWebSRed_NewWindow);
            this.eoWebSRed.LoadCompleted += new EO.WebBrowser.LoadCompletedEventHandler(this.eoWebSRed_LoadCompleted);
            this.eoWebSRed.LoadFailed += new EO.WebBrowser.LoadFailedEventHandler(this.eoWebSRed_LoadFailed);
            this.eoWebSRed.NeedClientCertificate += new EO.WebBrowser.GetClientCertificateHandler(this.eoWebSRed_NeedClientCertificate);
            // 
            // tmrAltas
            // 
            this.tmrAltas.Interval = 1000;
            this.tmrAltas.Tick += new System.EventHandler(this.tmrAltas_Tick);
            // 
            // picFondo
            // 
            this.picFondo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.picFondo.Location = new System.Drawing.Point(0, 0);
            this.picFondo.Name = "picFondo";
            this.picFondo.Size = new System.Drawing.Size(884, 646);
            this.picFondo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picFondo.TabIndex = 2;
            this.picFondo.TabStop = false;
            // 
            // frmNavSRed
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(884, 646);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.picFondo);
            this.Controls.Add(this.webControl1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmNavSRed";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Conexion Sistema Red";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmNavSRed_FormClosing);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.frmNavSRed_KeyPress);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picFondo)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnResetCdo;
        private System.Windows.Forms.Button btnSalir;
        private EO.WinForm.WebControl webControl1;
        private EO.WebBrowser.WebView eoWebSRed;
        private System.Windows.Forms.Timer tmrAltas;
        private System.Windows.Forms.PictureBox picFondo;
        private System.Windows.Forms.Label lblBarraMenu;
        private System.Windows.Forms.Button btnOcultar;
    }
}

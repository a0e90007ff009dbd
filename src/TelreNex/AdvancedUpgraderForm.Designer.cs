namespace TelreNex
{
    partial class AdvancedUpgraderForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdvancedUpgraderForm));
            checkVersionButton = new System.Windows.Forms.Button();
            progressBar = new System.Windows.Forms.ProgressBar();
            progressText = new System.Windows.Forms.TextBox();
            panelHolder = new System.Windows.Forms.FlowLayoutPanel();
            resetButton = new System.Windows.Forms.Button();
            traceButton = new System.Windows.Forms.Button();
            displayButton = new System.Windows.Forms.Button();
            tortaRoDiagnostics = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // checkVersionButton
            // 
            checkVersionButton.Location = new System.Drawing.Point(15, 14);
            checkVersionButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            checkVersionButton.Name = "checkVersionButton";
            checkVersionButton.Size = new System.Drawing.Size(113, 36);
            checkVersionButton.TabIndex = 0;
            checkVersionButton.Text = "Check Versions";
            checkVersionButton.UseVisualStyleBackColor = true;
            checkVersionButton.Click += checkVersionButton_Click;
            // 
            // progressBar
            // 
            progressBar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            progressBar.Location = new System.Drawing.Point(14, 636);
            progressBar.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            progressBar.Name = "progressBar";
            progressBar.Size = new System.Drawing.Size(626, 27);
            progressBar.TabIndex = 1;
            // 
            // progressText
            // 
            progressText.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            progressText.Location = new System.Drawing.Point(15, 606);
            progressText.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            progressText.Name = "progressText";
            progressText.ReadOnly = true;
            progressText.Size = new System.Drawing.Size(624, 23);
            progressText.TabIndex = 2;
            // 
            // panelHolder
            // 
            panelHolder.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            panelHolder.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            panelHolder.Location = new System.Drawing.Point(14, 57);
            panelHolder.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            panelHolder.Name = "panelHolder";
            panelHolder.Size = new System.Drawing.Size(626, 542);
            panelHolder.TabIndex = 3;
            // 
            // resetButton
            // 
            resetButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            resetButton.Location = new System.Drawing.Point(553, 14);
            resetButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            resetButton.Name = "resetButton";
            resetButton.Size = new System.Drawing.Size(88, 36);
            resetButton.TabIndex = 4;
            resetButton.Text = "Restart Unit";
            resetButton.UseVisualStyleBackColor = true;
            resetButton.Click += resetButton_Click;
            // 
            // traceButton
            // 
            traceButton.Location = new System.Drawing.Point(135, 14);
            traceButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            traceButton.Name = "traceButton";
            traceButton.Size = new System.Drawing.Size(113, 36);
            traceButton.TabIndex = 0;
            traceButton.Text = "Trace...";
            traceButton.UseVisualStyleBackColor = true;
            traceButton.Click += traceButton_Click;
            // 
            // displayButton
            // 
            displayButton.Location = new System.Drawing.Point(255, 14);
            displayButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            displayButton.Name = "displayButton";
            displayButton.Size = new System.Drawing.Size(132, 36);
            displayButton.TabIndex = 5;
            displayButton.Text = "Load V7 Display...";
            displayButton.UseVisualStyleBackColor = true;
            displayButton.Click += displayButton_Click;
            // 
            // tortaRoDiagnostics
            // 
            tortaRoDiagnostics.Location = new System.Drawing.Point(395, 15);
            tortaRoDiagnostics.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            tortaRoDiagnostics.Name = "tortaRoDiagnostics";
            tortaRoDiagnostics.Size = new System.Drawing.Size(132, 36);
            tortaRoDiagnostics.TabIndex = 6;
            tortaRoDiagnostics.Text = "TortaRo Diagnostics...";
            tortaRoDiagnostics.UseVisualStyleBackColor = true;
            tortaRoDiagnostics.Click += tortaRoDiagnostics_Click;
            // 
            // AdvancedUpgraderForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(654, 676);
            Controls.Add(tortaRoDiagnostics);
            Controls.Add(displayButton);
            Controls.Add(resetButton);
            Controls.Add(panelHolder);
            Controls.Add(progressText);
            Controls.Add(progressBar);
            Controls.Add(traceButton);
            Controls.Add(checkVersionButton);
            Icon = ((System.Drawing.Icon)resources.GetObject("$this.Icon"));
            Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            Name = "AdvancedUpgraderForm";
            Text = "i²Net Upgrader";
            Load += UpgraderForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private Button checkVersionButton;
        private ProgressBar progressBar;
        private TextBox progressText;
        private FlowLayoutPanel panelHolder;
        private Button resetButton;
        private Button traceButton;
        private Button displayButton;
        private Button tortaRoDiagnostics;
    }
}

namespace TelreNex;

partial class AutoUpgraderForm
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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoUpgraderForm));
        checkVersionButton = new System.Windows.Forms.Button();
        progressBar = new System.Windows.Forms.ProgressBar();
        progressText = new System.Windows.Forms.TextBox();
        advancedViewButton = new System.Windows.Forms.Button();
        deviceType = new System.Windows.Forms.TextBox();
        versionLabel = new System.Windows.Forms.Label();
        configurationButton = new System.Windows.Forms.Button();
        channelSwitchButton = new System.Windows.Forms.Button();
        SuspendLayout();
        // 
        // checkVersionButton
        // 
        checkVersionButton.Location = new System.Drawing.Point(13, 14);
        checkVersionButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        checkVersionButton.Name = "checkVersionButton";
        checkVersionButton.Size = new System.Drawing.Size(146, 46);
        checkVersionButton.TabIndex = 0;
        checkVersionButton.Text = "Check For Updates";
        checkVersionButton.UseVisualStyleBackColor = true;
        checkVersionButton.Click += checkVersionButton_Click;
        // 
        // progressBar
        // 
        progressBar.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Bottom;
        progressBar.Location = new System.Drawing.Point(14, 433);
        progressBar.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        progressBar.Name = "progressBar";
        progressBar.Size = new System.Drawing.Size(522, 27);
        progressBar.TabIndex = 1;
        // 
        // progressText
        // 
        progressText.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        progressText.Location = new System.Drawing.Point(13, 95);
        progressText.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        progressText.Multiline = true;
        progressText.Name = "progressText";
        progressText.ReadOnly = true;
        progressText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        progressText.Size = new System.Drawing.Size(522, 331);
        progressText.TabIndex = 5;
        // 
        // advancedViewButton
        // 
        advancedViewButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        advancedViewButton.Location = new System.Drawing.Point(449, 14);
        advancedViewButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        advancedViewButton.Name = "advancedViewButton";
        advancedViewButton.Size = new System.Drawing.Size(88, 46);
        advancedViewButton.TabIndex = 4;
        advancedViewButton.Text = "Advanced...";
        advancedViewButton.UseVisualStyleBackColor = true;
        advancedViewButton.Visible = false;
        advancedViewButton.Click += advancedViewButton_Click;
        // 
        // deviceType
        // 
        deviceType.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        deviceType.Location = new System.Drawing.Point(13, 66);
        deviceType.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        deviceType.Name = "deviceType";
        deviceType.ReadOnly = true;
        deviceType.Size = new System.Drawing.Size(521, 23);
        deviceType.TabIndex = 6;
        // 
        // versionLabel
        // 
        versionLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        versionLabel.AutoSize = true;
        versionLabel.Location = new System.Drawing.Point(14, 463);
        versionLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        versionLabel.Name = "versionLabel";
        versionLabel.Size = new System.Drawing.Size(12, 15);
        versionLabel.TabIndex = 7;
        versionLabel.Text = "x";
        // 
        // configurationButton
        // 
        configurationButton.Location = new System.Drawing.Point(167, 14);
        configurationButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        configurationButton.Name = "configurationButton";
        configurationButton.Size = new System.Drawing.Size(146, 46);
        configurationButton.TabIndex = 8;
        configurationButton.Text = "Configuration...";
        configurationButton.UseVisualStyleBackColor = true;
        configurationButton.Visible = false;
        configurationButton.Click += configurationButton_Click;
        // 
        // channelSwitchButton
        // 
        channelSwitchButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        channelSwitchButton.Location = new System.Drawing.Point(353, 14);
        channelSwitchButton.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        channelSwitchButton.Name = "channelSwitchButton";
        channelSwitchButton.Size = new System.Drawing.Size(88, 46);
        channelSwitchButton.TabIndex = 9;
        channelSwitchButton.Text = "Check for Beta";
        channelSwitchButton.UseVisualStyleBackColor = true;
        channelSwitchButton.Visible = false;
        channelSwitchButton.Click += channelSwitchButton_Click;
        // 
        // AutoUpgraderForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(550, 492);
        Controls.Add(channelSwitchButton);
        Controls.Add(configurationButton);
        Controls.Add(versionLabel);
        Controls.Add(deviceType);
        Controls.Add(progressText);
        Controls.Add(advancedViewButton);
        Controls.Add(progressBar);
        Controls.Add(checkVersionButton);
        Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
        KeyPreview = true;
        Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
        Name = "AutoUpgraderForm";
        Text = "i²Net Upgrader";
        KeyDown += AutoUpgraderForm_KeyDown;
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Button checkVersionButton;
    private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.TextBox progressText;
    private System.Windows.Forms.Button advancedViewButton;
    private System.Windows.Forms.TextBox deviceType;
    private System.Windows.Forms.Label versionLabel;
    private System.Windows.Forms.Button configurationButton;
    private System.Windows.Forms.Button channelSwitchButton;
}

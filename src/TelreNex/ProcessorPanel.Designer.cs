namespace TelreNex;

partial class ProcessorPanel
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

    #region Component Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        groupBox = new System.Windows.Forms.GroupBox();
        existingText = new System.Windows.Forms.Label();
        availableText = new System.Windows.Forms.Label();
        upgradeButton = new System.Windows.Forms.Button();
        factoryResetButton = new System.Windows.Forms.Button();
        groupBox.SuspendLayout();
        SuspendLayout();
        // 
        // groupBox
        // 
        groupBox.Controls.Add(existingText);
        groupBox.Controls.Add(availableText);
        groupBox.Controls.Add(upgradeButton);
        groupBox.Controls.Add(factoryResetButton);
        groupBox.Dock = System.Windows.Forms.DockStyle.Fill;
        groupBox.Location = new System.Drawing.Point(0, 0);
        groupBox.Name = "groupBox";
        groupBox.Size = new System.Drawing.Size(600, 96);
        groupBox.TabIndex = 0;
        groupBox.TabStop = false;
        // 
        // existingText
        // 
        existingText.Location = new System.Drawing.Point(12, 24);
        existingText.Name = "existingText";
        existingText.Size = new System.Drawing.Size(460, 24);
        existingText.TabIndex = 0;
        // 
        // availableText
        // 
        availableText.Location = new System.Drawing.Point(12, 58);
        availableText.Name = "availableText";
        availableText.Size = new System.Drawing.Size(460, 24);
        availableText.TabIndex = 1;
        // 
        // upgradeButton
        // 
        upgradeButton.Location = new System.Drawing.Point(484, 18);
        upgradeButton.Name = "upgradeButton";
        upgradeButton.Size = new System.Drawing.Size(104, 30);
        upgradeButton.TabIndex = 2;
        upgradeButton.Text = "Upgrade";
        upgradeButton.UseVisualStyleBackColor = true;
        upgradeButton.Click += upgradeButton_Click;
        // 
        // factoryResetButton
        // 
        factoryResetButton.Location = new System.Drawing.Point(484, 54);
        factoryResetButton.Name = "factoryResetButton";
        factoryResetButton.Size = new System.Drawing.Size(104, 30);
        factoryResetButton.TabIndex = 3;
        factoryResetButton.Text = "Factory Reset";
        factoryResetButton.UseVisualStyleBackColor = true;
        factoryResetButton.Visible = false;
        factoryResetButton.Click += factoryResetButton_Click;
        // 
        // ProcessorPanel
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.Add(groupBox);
        Name = "ProcessorPanel";
        Size = new System.Drawing.Size(600, 96);
        groupBox.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion

    public System.Windows.Forms.GroupBox groupBox;
    public System.Windows.Forms.Label existingText;
    public System.Windows.Forms.Label availableText;
    private System.Windows.Forms.Button upgradeButton;
    private System.Windows.Forms.Button factoryResetButton;
}

namespace TelreNex;

partial class ConfigurationForm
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
        components = new System.ComponentModel.Container();
        label1 = new System.Windows.Forms.Label();
        ipAddress = new System.Windows.Forms.TextBox();
        netMask = new System.Windows.Forms.TextBox();
        label2 = new System.Windows.Forms.Label();
        defaultGateway = new System.Windows.Forms.TextBox();
        label3 = new System.Windows.Forms.Label();
        okButton = new System.Windows.Forms.Button();
        cancelButton = new System.Windows.Forms.Button();
        errorProvider = new System.Windows.Forms.ErrorProvider(components);
        label4 = new System.Windows.Forms.Label();
        ((System.ComponentModel.ISupportInitialize)errorProvider).BeginInit();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(12, 9);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(58, 13);
        label1.TabIndex = 0;
        label1.Text = "IP Address";
        // 
        // ipAddress
        // 
        ipAddress.Location = new System.Drawing.Point(12, 25);
        ipAddress.Name = "ipAddress";
        ipAddress.Size = new System.Drawing.Size(100, 20);
        ipAddress.TabIndex = 1;
        ipAddress.Validating += ipAddress_Validating;
        // 
        // netMask
        // 
        netMask.Location = new System.Drawing.Point(12, 87);
        netMask.Name = "netMask";
        netMask.Size = new System.Drawing.Size(100, 20);
        netMask.TabIndex = 3;
        netMask.Validating += ipAddress_Validating;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(12, 71);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(53, 13);
        label2.TabIndex = 2;
        label2.Text = "Net Mask";
        // 
        // defaultGateway
        // 
        defaultGateway.Location = new System.Drawing.Point(12, 130);
        defaultGateway.Name = "defaultGateway";
        defaultGateway.Size = new System.Drawing.Size(100, 20);
        defaultGateway.TabIndex = 5;
        defaultGateway.Validating += ipAddress_Validating;
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new System.Drawing.Point(12, 114);
        label3.Name = "label3";
        label3.Size = new System.Drawing.Size(49, 13);
        label3.TabIndex = 4;
        label3.Text = "Gateway";
        // 
        // okButton
        // 
        okButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        okButton.Location = new System.Drawing.Point(191, 17);
        okButton.Name = "okButton";
        okButton.Size = new System.Drawing.Size(75, 23);
        okButton.TabIndex = 6;
        okButton.Text = "OK";
        okButton.UseVisualStyleBackColor = true;
        okButton.Click += okButton_Click;
        // 
        // cancelButton
        // 
        cancelButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        cancelButton.Location = new System.Drawing.Point(191, 46);
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new System.Drawing.Size(75, 23);
        cancelButton.TabIndex = 7;
        cancelButton.Text = "Cancel";
        cancelButton.UseVisualStyleBackColor = true;
        // 
        // errorProvider
        // 
        errorProvider.ContainerControl = this;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new System.Drawing.Point(12, 48);
        label4.Name = "label4";
        label4.Size = new System.Drawing.Size(125, 13);
        label4.TabIndex = 2;
        label4.Text = "(Set to 0.0.0.0 for DHCP)";
        // 
        // ConfigurationForm
        // 
        AcceptButton = okButton;
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = cancelButton;
        ClientSize = new System.Drawing.Size(278, 173);
        Controls.Add(cancelButton);
        Controls.Add(okButton);
        Controls.Add(defaultGateway);
        Controls.Add(label3);
        Controls.Add(netMask);
        Controls.Add(label4);
        Controls.Add(label2);
        Controls.Add(ipAddress);
        Controls.Add(label1);
        Name = "ConfigurationForm";
        Text = "Configuration";
        ((System.ComponentModel.ISupportInitialize)errorProvider).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox ipAddress;
    private System.Windows.Forms.TextBox netMask;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox defaultGateway;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.Button cancelButton;
    private System.Windows.Forms.ErrorProvider errorProvider;
    private System.Windows.Forms.Label label4;
}

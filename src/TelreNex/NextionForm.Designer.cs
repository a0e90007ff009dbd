namespace TelreNex;

partial class NextionForm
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
        text = new System.Windows.Forms.TextBox();
        resetButton = new System.Windows.Forms.Button();
        buttonUploadTft = new System.Windows.Forms.Button();
        SuspendLayout();
        // 
        // text
        // 
        text.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        text.Location = new System.Drawing.Point(12, 12);
        text.Multiline = true;
        text.Name = "text";
        text.Size = new System.Drawing.Size(501, 397);
        text.TabIndex = 0;
        // 
        // resetButton
        // 
        resetButton.Location = new System.Drawing.Point(713, 12);
        resetButton.Name = "resetButton";
        resetButton.Size = new System.Drawing.Size(75, 23);
        resetButton.TabIndex = 1;
        resetButton.Text = "Reset LCD";
        resetButton.UseVisualStyleBackColor = true;
        resetButton.Click += resetButton_Click;
        // 
        // buttonUploadTft
        // 
        buttonUploadTft.Location = new System.Drawing.Point(530, 12);
        buttonUploadTft.Name = "buttonUploadTft";
        buttonUploadTft.Size = new System.Drawing.Size(75, 23);
        buttonUploadTft.TabIndex = 2;
        buttonUploadTft.Text = "Upload TFT";
        buttonUploadTft.UseVisualStyleBackColor = true;
        buttonUploadTft.Click += buttonUploadTft_Click;
        // 
        // NextionForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(800, 450);
        Controls.Add(buttonUploadTft);
        Controls.Add(resetButton);
        Controls.Add(text);
        Name = "NextionForm";
        Text = "Nextion Control";
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private System.Windows.Forms.TextBox text;
    private System.Windows.Forms.Button resetButton;
    private System.Windows.Forms.Button buttonUploadTft;
}

namespace TelreNex.TortaRoDiagnostics;

partial class NetDiagnoserForm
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
        devicesList = new System.Windows.Forms.ListView();
        cueSetsList = new System.Windows.Forms.ListView();
        unicastCheckBox = new System.Windows.Forms.CheckBox();
        shortAddressLabel = new System.Windows.Forms.Label();
        shortAddress = new System.Windows.Forms.NumericUpDown();
        setAddressButton = new System.Windows.Forms.Button();
        lastCueLabel = new System.Windows.Forms.Label();
        consoleText = new System.Windows.Forms.TextBox();
        refreshTimer = new System.Windows.Forms.Timer(components);
        serialColumn = new System.Windows.Forms.ColumnHeader() { Text = "Serial", Width = 70 };
        typeColumn = new System.Windows.Forms.ColumnHeader() { Text = "Type", Width = 60 };
        shortAddressColumn = new System.Windows.Forms.ColumnHeader() { Text = "Short address", Width = 90 };
        remoteIpColumn = new System.Windows.Forms.ColumnHeader() { Text = "Remote IP", Width = 110 };
        rssiColumn = new System.Windows.Forms.ColumnHeader() { Text = "RSSI", Width = 45 };
        lastHelloColumn = new System.Windows.Forms.ColumnHeader() { Text = "Last HELLO", Width = 95 };
        lastCueColumn = new System.Windows.Forms.ColumnHeader() { Text = "Last cue", Width = 150 };
        multicastColumn = new System.Windows.Forms.ColumnHeader() { Text = "Multicast", Width = 70 };
        sendingAddressSetsColumn = new System.Windows.Forms.ColumnHeader() { Text = "Sending ADDR-SETs", Width = 120 };
        unicastColumn = new System.Windows.Forms.ColumnHeader() { Text = "Unicast", Width = 60 };
        handsetColumn = new System.Windows.Forms.ColumnHeader() { Text = "Handset", Width = 80 };
        cueTypeColumn = new System.Windows.Forms.ColumnHeader() { Text = "Cue type", Width = 80 };
        ringCounterColumn = new System.Windows.Forms.ColumnHeader() { Text = "Ring counter", Width = 90 };
        receiversColumn = new System.Windows.Forms.ColumnHeader() { Text = "Receivers", Width = 80 };
        timeColumn = new System.Windows.Forms.ColumnHeader() { Text = "Time", Width = 100 };
        ((System.ComponentModel.ISupportInitialize)shortAddress).BeginInit();
        SuspendLayout();
        // 
        // devicesList
        // 
        devicesList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { serialColumn, typeColumn, shortAddressColumn, remoteIpColumn, rssiColumn, lastHelloColumn, lastCueColumn, multicastColumn, sendingAddressSetsColumn, unicastColumn });
        devicesList.FullRowSelect = true;
        devicesList.HideSelection = false;
        devicesList.Location = new System.Drawing.Point(12, 12);
        devicesList.MultiSelect = false;
        devicesList.Name = "devicesList";
        devicesList.Size = new System.Drawing.Size(976, 220);
        devicesList.TabIndex = 0;
        devicesList.View = System.Windows.Forms.View.Details;
        devicesList.SelectedIndexChanged += devicesList_SelectedIndexChanged;
        // 
        // unicastCheckBox
        // 
        unicastCheckBox.Enabled = false;
        unicastCheckBox.Location = new System.Drawing.Point(12, 240);
        unicastCheckBox.Name = "unicastCheckBox";
        unicastCheckBox.Size = new System.Drawing.Size(130, 24);
        unicastCheckBox.TabIndex = 1;
        unicastCheckBox.Text = "Unicast polling";
        unicastCheckBox.Click += unicastCheckBox_Click;
        // 
        // shortAddressLabel
        // 
        shortAddressLabel.Location = new System.Drawing.Point(160, 243);
        shortAddressLabel.Name = "shortAddressLabel";
        shortAddressLabel.Size = new System.Drawing.Size(90, 20);
        shortAddressLabel.Text = "Short address";
        // 
        // shortAddress
        // 
        shortAddress.Location = new System.Drawing.Point(255, 240);
        shortAddress.Maximum = new decimal(new int[] { 62, 0, 0, 0 });
        shortAddress.Name = "shortAddress";
        shortAddress.Size = new System.Drawing.Size(60, 23);
        shortAddress.TabIndex = 2;
        // 
        // setAddressButton
        // 
        setAddressButton.Enabled = false;
        setAddressButton.Location = new System.Drawing.Point(325, 238);
        setAddressButton.Name = "setAddressButton";
        setAddressButton.Size = new System.Drawing.Size(100, 27);
        setAddressButton.TabIndex = 3;
        setAddressButton.Text = "Set Address";
        setAddressButton.UseVisualStyleBackColor = true;
        setAddressButton.Click += setAddressButton_Click;
        // 
        // lastCueLabel
        // 
        lastCueLabel.Location = new System.Drawing.Point(760, 243);
        lastCueLabel.Name = "lastCueLabel";
        lastCueLabel.Size = new System.Drawing.Size(228, 20);
        lastCueLabel.Text = "Last cue: none";
        // 
        // cueSetsList
        // 
        cueSetsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { handsetColumn, cueTypeColumn, ringCounterColumn, receiversColumn, timeColumn });
        cueSetsList.FullRowSelect = true;
        cueSetsList.Location = new System.Drawing.Point(12, 275);
        cueSetsList.Name = "cueSetsList";
        cueSetsList.Size = new System.Drawing.Size(976, 200);
        cueSetsList.TabIndex = 4;
        cueSetsList.View = System.Windows.Forms.View.Details;
        // 
        // consoleText
        // 
        consoleText.Font = new System.Drawing.Font("Consolas", 8.25F);
        consoleText.Location = new System.Drawing.Point(12, 485);
        consoleText.Multiline = true;
        consoleText.Name = "consoleText";
        consoleText.ReadOnly = true;
        consoleText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        consoleText.Size = new System.Drawing.Size(976, 200);
        consoleText.TabIndex = 5;
        // 
        // refreshTimer
        // 
        refreshTimer.Interval = 250;
        refreshTimer.Tick += refreshTimer_Tick;
        // 
        // NetDiagnoserForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1000, 697);
        Controls.Add(devicesList);
        Controls.Add(unicastCheckBox);
        Controls.Add(shortAddressLabel);
        Controls.Add(shortAddress);
        Controls.Add(setAddressButton);
        Controls.Add(lastCueLabel);
        Controls.Add(cueSetsList);
        Controls.Add(consoleText);
        Name = "NetDiagnoserForm";
        Text = "TortaRo Diagnostics";
        ((System.ComponentModel.ISupportInitialize)shortAddress).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private System.Windows.Forms.ListView devicesList;
    private System.Windows.Forms.ListView cueSetsList;
    private System.Windows.Forms.CheckBox unicastCheckBox;
    private System.Windows.Forms.Label shortAddressLabel;
    private System.Windows.Forms.NumericUpDown shortAddress;
    private System.Windows.Forms.Button setAddressButton;
    private System.Windows.Forms.Label lastCueLabel;
    private System.Windows.Forms.TextBox consoleText;
    private System.Windows.Forms.Timer refreshTimer;
    private System.Windows.Forms.ColumnHeader serialColumn;
    private System.Windows.Forms.ColumnHeader typeColumn;
    private System.Windows.Forms.ColumnHeader shortAddressColumn;
    private System.Windows.Forms.ColumnHeader remoteIpColumn;
    private System.Windows.Forms.ColumnHeader rssiColumn;
    private System.Windows.Forms.ColumnHeader lastHelloColumn;
    private System.Windows.Forms.ColumnHeader lastCueColumn;
    private System.Windows.Forms.ColumnHeader multicastColumn;
    private System.Windows.Forms.ColumnHeader sendingAddressSetsColumn;
    private System.Windows.Forms.ColumnHeader unicastColumn;
    private System.Windows.Forms.ColumnHeader handsetColumn;
    private System.Windows.Forms.ColumnHeader cueTypeColumn;
    private System.Windows.Forms.ColumnHeader ringCounterColumn;
    private System.Windows.Forms.ColumnHeader receiversColumn;
    private System.Windows.Forms.ColumnHeader timeColumn;
}

/*
 * Dialog for editing the IP address, net mask and default gateway of a DeviceConfiguration in
 * place. OnLoad copies the three values into text boxes, one shared Validating handler refuses
 * text that does not parse as an IP address, and OK parses the boxes back into the same object.
 */
using jalviRa.Configuration;
using System.ComponentModel;
using System.Net;

namespace TelreNex;

public partial class ConfigurationForm : Form
{
    public ConfigurationForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Set before ShowDialog so that OnLoad can fill the boxes; it is hidden from designer
    /// serialization.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DeviceConfiguration? Configuration { get; set; }

    protected override void OnLoad(EventArgs e)
    {
        if(Configuration is not null)
        {
            ipAddress.Text = Configuration.IPAddress.ToString();
            netMask.Text = Configuration.NetMask.ToString();
            defaultGateway.Text = Configuration.DefaultGateway.ToString();
        }
        base.OnLoad(e);
    }

    private void ipAddress_Validating(object? sender, CancelEventArgs e)
    {
        // All three boxes share this handler, and sender tells which one is being checked.
        if (sender is not TextBox tb)
            return;

        var addrText = tb.Text;
        if (!IPAddress.TryParse(addrText, out _))
        {
            // Cancelling keeps focus in the box, and the whole text is selected for retyping.
            e.Cancel = true;
            tb.Select(0, addrText.Length);
            errorProvider.SetError(tb, "Invalid IP Address");
        }
        else
        {
            errorProvider.SetError(tb, string.Empty);
        }
    }

    private void okButton_Click(object sender, EventArgs e)
    {
        // The values are written into the object the caller supplied, which the caller then reads
        // once OK returns.
        if(Configuration is not null)
            Configuration.IPAddress = IPAddress.Parse(ipAddress.Text);
        if (Configuration is not null)
            Configuration.NetMask = IPAddress.Parse(netMask.Text);
        if (Configuration is not null)
            Configuration.DefaultGateway = IPAddress.Parse(defaultGateway.Text);
    }
}

namespace TelreNex;

/// <summary>
/// One processor's row in the advanced view: the build on the unit, the build available, and its
/// Upgrade and Factory Reset buttons.
/// </summary>
public partial class ProcessorPanel : UserControl
{
    public event EventHandler? Upgrade;
    public event EventHandler? FactoryReset;

    public ProcessorPanel()
    {
        InitializeComponent();
    }

    public void SetExistingText(string text)
    {
        existingText.Text = text;
    }

    public void SetAvailableText(string text)
    {
        availableText.Text = text;
    }

    public void Enable(bool enabled)
    {
        Enabled = enabled;
    }

    public void OfferFactoryReset(bool offer)
    {
        factoryResetButton.Visible = offer;
    }

    private void upgradeButton_Click(object sender, EventArgs e)
    {
        Upgrade?.Invoke(this, e);
    }

    private void factoryResetButton_Click(object sender, EventArgs e)
    {
        FactoryReset?.Invoke(this, e);
    }
}

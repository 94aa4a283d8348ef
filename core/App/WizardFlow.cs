namespace Nwsc.Core.App;

/// <summary>ウィザードの現在位置。両端では止まる。</summary>
public sealed class WizardFlow
{
    public WizardStep Current { get; private set; } = WizardStep.Welcome;

    public bool CanBack => Current > WizardStep.Welcome;

    public void Next()
    {
        if (Current < WizardStep.Save) Current++;
    }

    public void Back()
    {
        if (CanBack) Current--;
    }

    public void GoTo(WizardStep step) => Current = step;
}

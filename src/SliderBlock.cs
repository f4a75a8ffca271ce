using UnityEngine.UI;

/// <summary>
/// A slider of the clinician panel, as SwitchBlock is its switch.
/// </summary>
public class SliderBlock : Slider
{
    public void SetValue(float value)
    {
        this.value = value;
    }

    public float GetValue()
    {
        return value;
    }
}

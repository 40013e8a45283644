namespace GalmeLix.Controls
{
    /// <summary>
    /// The shared autocomplete box; keeps Helper.IsUpDownClicked in step, which the settings
    /// window's handlers read.
    /// </summary>
    public class AutoCompleteTextBoxFinal : OfficeCommon.Controls.AutoCompleteTextBoxFinal
    {
        protected override void SetUpDownClicked(bool v)
        {
            base.SetUpDownClicked(v);
            Helper.IsUpDownClicked = v;
        }
    }
}

namespace JalleDex.Controls
{
    /// <summary>
    /// The shared suggestion box; keeps Helper.IsUpDownClicked in step for this add-in's handlers.
    /// </summary>
    public class AutoCompleteTextBoxFinal : OfficeCommon.Controls.AutoCompleteTextBoxFinal
    {
        protected override void SetUpDownClicked(bool value)
        {
            base.SetUpDownClicked(value);
            Helper.IsUpDownClicked = value;
        }
    }
}

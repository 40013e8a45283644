namespace PriteTec.Controls
{
    /// <summary>
    /// The shared auto-complete box, keeping PriteTec's Helper.IsUpDownClicked in step with it.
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

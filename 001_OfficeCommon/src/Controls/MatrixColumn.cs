namespace OfficeCommon.Controls
{
    /// <summary>
    /// One cell of a MatrixRow.
    /// </summary>
    public class MatrixColumn : BaseViewModel
    {
    }
}

/*
 * Declares an empty view-model type that inherits everything from BaseViewModel.
 */
using OfficeCommon;


namespace PriteTec.Models
{
    public class NoteToSendInfo : BaseViewModel
    {
    }
}

namespace GalmeLix.Models
{
    public class AttachmentInfo
    {
    }
}

// Plain stand-in of GemBox.Email (a licensed library): the members OutlookRibbon.ConvertMSGToEMLUsingGembox calls.
// The licence check stays in force: SetLicense always refuses, and MailMessage, which needs a licence, refuses too,
// so GalmeLix's GemBox fallback reports failure and the Independentsoft path does the conversion.
using System;

namespace GemBox.Email
{
    public static class ComponentInfo
    {
        public static void SetLicense(string serialKey)
        {
            throw new InvalidOperationException("GemBox.Email licence refused: no licence is available in this build.");
        }
    }

    public class MailMessage
    {
        public string BodyHtml { get; set; }

        public static MailMessage Load(string path)
        {
            throw new InvalidOperationException("GemBox.Email has no licence.");
        }

        public void Save(string path)
        {
            throw new InvalidOperationException("GemBox.Email has no licence.");
        }
    }
}

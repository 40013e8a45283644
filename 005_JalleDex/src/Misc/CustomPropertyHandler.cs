/*
 * Stores a string in the active presentation's custom document properties and reads it back.
 * Saving splits the value into chunks of at most 255 characters named name.0, name.1 and so on,
 * writes their number as name.Count, then saves the presentation. Reading uses that Count to join
 * the chunks in order.
 */
using System;
using System.Text;
using System.Linq;
using Microsoft.Office.Core;
using System.Windows.Forms;

namespace JalleDex.Misc
{
    public class CustomPropertyHandler
    {
        public void SaveCustomProperty(string name, string value)
        {
            dynamic cp = Globals.ThisAddIn.Application.ActivePresentation.CustomDocumentProperties;
            
            int MaxCharPerProperty = 255;

            int piece = value.Length / MaxCharPerProperty;
            int res = value.Length % MaxCharPerProperty;
            // This is ceiling division: 600 characters give piece 2 and res 90, so num is 3. An
            // empty value gives 0 chunks.
            int num = (res == 0) ? piece : piece + 1;

            string partialValue;
            for (int i = 0; i < num; i++)
            {
                partialValue = value.Substring((i * MaxCharPerProperty), Math.Min(MaxCharPerProperty, value.Length - (i * MaxCharPerProperty)));

                try
                {
                    // Any existing property with this name is removed first. A failure, such as
                    // the property not existing, is ignored.
                    cp[name + "." + i].Delete();
                }
                catch
                {

                }
                cp.Add(name+"."+i, false, MsoDocProperties.msoPropertyTypeString, partialValue);
            }
            try
            {
                cp[name + ".Count"].Delete();
            }
            catch
            {

            }

            cp.Add(name + ".Count", false, MsoDocProperties.msoPropertyTypeNumber, num);

            try
            {
                Globals.ThisAddIn.Application.ActivePresentation.Save();
            }
            catch
            {

            }
        }
        public string GetCustomPropertyFromKey(string name)
        {
            try
            {
                dynamic cp = Globals.ThisAddIn.Application.ActivePresentation.CustomDocumentProperties;

                // Only chunks below Count are read, so leftover chunks from an earlier, longer
                // value are skipped.
                int num = (int)Convert.ToInt32(cp[name + ".Count"].Value);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < num; i++)
                {
                    sb.Append(cp[name + "." + i].Value);
                }

                return sb.ToString();
            }
            catch
            {
                // Any failure, such as a missing Count or chunk, returns an empty string.
                return "";
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PriteTec.Windows
{
    /// <summary>
    /// Interaction logic for EnableDisableAddIn.xaml
    /// </summary>
    public partial class EnableDisableAddIn : Window
    {
        public EnableDisableAddIn()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Outlook is applied before Word. If it throws, Word is left unchanged and the window
        /// stays open with the exception shown.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The (bool) cast throws if a check box is in the indeterminate null state.
                disableEnableOutlookAddin((bool)checkBoxOutlook.IsChecked);
                disableEnableWordAddin((bool)checkBoxWord.IsChecked);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("here");
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Writes a .reg file that sets the Outlook add-in's LoadBehavior, then imports it silently
        /// with regedit. The Word method uses the same file names, so the two must run one after
        /// the other, never at the same time.
        /// </summary>
        private void disableEnableOutlookAddin(bool enable)
        {
            string appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folderPath = appdataPath + "\\DalretoPlugin";
            Directory.CreateDirectory(folderPath);
            string txtFilePath = folderPath + "\\DalretoDisableAddInRegistry.txt";
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.txt"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.txt");
            }
            // Leftovers from an earlier failed run are removed first, since File.Move throws
            // IOException when the .reg target already exists.
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.reg"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.reg");
            }
            if (enable)
            {
                // Create the text file to write to. The using statement will close the stream at the 
                // end of the code block.
                using (FileStream fs = File.Create(txtFilePath))
                {
                    // LoadBehavior 3 has Office load the add-in at startup. The disable branch
                    // writes 0 so it is not loaded.
                    byte[] info = new UTF8Encoding(true).GetBytes("Windows Registry Editor Version 5.00\r\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Outlook\\Addins\\GalmeLix]\r\n\"LoadBehavior\"=dword:00000003");
                    // Add some information to the file.
                    fs.Write(info, 0, info.Length);
                }
            }
            else
            {
                // Create the text file to write to. The using statement will close the stream at the 
                // end of the code block.
                using (FileStream fs = File.Create(txtFilePath))
                {
                    byte[] info = new UTF8Encoding(true).GetBytes("Windows Registry Editor Version 5.00\r\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Outlook\\Addins\\GalmeLix]\r\n\"LoadBehavior\"=dword:00000000");
                    // Add some information to the file.
                    fs.Write(info, 0, info.Length);
                }
            }
            File.Move(folderPath + "\\DalretoDisableAddInRegistry.txt", folderPath + "\\DalretoDisableAddInRegistry.reg");

            // The /s switch imports without regedit's confirmation prompt.
            Process p;

            // We can only import from a .reg or .txt file, so we change the extension...
            p = Process.Start("regedit.exe", "/s \"" + folderPath + "\\DalretoDisableAddInRegistry.reg\"");
            // Deleting the file, or letting the Word call rewrite it, before regedit has read it
            // would lose the import.
            p.WaitForExit();

            // clean up
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.txt"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.txt");
            }
            // Cleanup runs only when the import got this far. After an exception the .reg file
            // stays until the next call removes it.
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.reg"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.reg");
            }
        }

        /// <summary>
        /// Follows the same steps as the Outlook method, for the Word add-in key.
        /// </summary>
        private void disableEnableWordAddin(bool enable) 
        {
            string appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folderPath = appdataPath + "\\DalretoPlugin";
            Directory.CreateDirectory(folderPath);
            string txtFilePath = folderPath + "\\DalretoDisableAddInRegistry.txt";
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.txt"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.txt");
            }
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.reg"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.reg");
            }
            if (enable)
            {
                // Create the text file to write to. The using statement will close the stream at the 
                // end of the code block.
                using (FileStream fs = File.Create(txtFilePath))
                {
                    byte[] info = new UTF8Encoding(true).GetBytes("Windows Registry Editor Version 5.00\r\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Word\\Addins\\PririRex]\r\n\"LoadBehavior\"=dword:00000003");
                    // Add some information to the file.
                    fs.Write(info, 0, info.Length);
                }
            }
            else
            {
                // Create the text file to write to. The using statement will close the stream at the 
                // end of the code block.
                using (FileStream fs = File.Create(txtFilePath))
                {
                    byte[] info = new UTF8Encoding(true).GetBytes("Windows Registry Editor Version 5.00\r\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Office\\Word\\Addins\\PririRex]\r\n\"LoadBehavior\"=dword:00000000");
                    // Add some information to the file.
                    fs.Write(info, 0, info.Length);
                }
            }
            File.Move(folderPath + "\\DalretoDisableAddInRegistry.txt", folderPath + "\\DalretoDisableAddInRegistry.reg");

            Process p;

            // We can only import from a .reg or .txt file, so we change the extension...
            p = Process.Start("regedit.exe", "/s \"" + folderPath + "\\DalretoDisableAddInRegistry.reg\"");
            p.WaitForExit();

            // clean up
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.txt"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.txt");
            }
            if (File.Exists(folderPath + "\\DalretoDisableAddInRegistry.reg"))
            {
                File.Delete(folderPath + "\\DalretoDisableAddInRegistry.reg");
            }
        }

        /// <summary>
        /// Cancel closes without touching the registry.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

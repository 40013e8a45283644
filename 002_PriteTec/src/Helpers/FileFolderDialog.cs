/*
 * Lets the user pick either files or a folder through an inner OpenFileDialog. ShowDialog relaxes
 * the name and existence checks and fills in a placeholder name so OK can be pressed inside a
 * folder. SelectedPath and SelectedPaths then turn the returned names into a folder path or a
 * semicolon-joined file list.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.IO;

namespace PriteTec.Helpers
{
    public class FileFolderDialog : CommonDialog
    {
        private OpenFileDialog dialog = new OpenFileDialog();
      

        public OpenFileDialog Dialog
        {
            get { return dialog; }
            set { dialog = value; }
        }

        public DialogResult ShowDialog()
        {
            return ShowDialog(null);
        }


        /// <summary>
        /// Starts in the folder of any previously set FileName, or in that path itself when it is a
        /// directory; any exception while working this out is ignored, and the dialog opens in its
        /// default directory.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner)
        {
            dialog.ValidateNames = false;
            dialog.CheckFileExists = false;
            dialog.CheckPathExists = true;
            dialog.Multiselect = true;
            dialog.FileOk += Dialog_FileOk;
            try
            {


                if (dialog.FileName != null && dialog.FileName != "")
                {
                    dialog.InitialDirectory = Directory.Exists(dialog.FileName) ? dialog.FileName : Path.GetDirectoryName(dialog.FileName);
                }

            }
            catch (Exception ex) { }

            // This placeholder is what comes back if the user accepts while inside a folder, e.g.
            // C:\Data\Folder., which SelectedPath later strips.
            dialog.FileName = "Folder.";
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }

        private void Dialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        public string SelectedPath
        {
            get
            {
                try
                {
                    // Example: C:\Data\Folder. is not an existing folder, so its parent C:\Data is
                    // returned; an existing file C:\a.txt is returned unchanged. If path parsing
                    // throws, the raw name is returned.
                    if (dialog.FileName != null && (dialog.FileName.EndsWith("Folder.") || !File.Exists(dialog.FileName)) && !Directory.Exists(dialog.FileName))
                    {
                        return Path.GetDirectoryName(dialog.FileName);
                    }
                    else
                    {
                        return dialog.FileName;
                    }
                }
                catch (Exception ex)
                {
                    return dialog.FileName;
                }
            }
            set
            {
                if (value != null && value != "")
                {
                    dialog.FileName = value;
                }
            }
        }

        public string SelectedPaths
        {
            get
            {
                // Only a multiple selection yields a value: each name that is an existing file is
                // added with a trailing semicolon, so two files give "a;b;". A single pick returns
                // null.
                if (dialog.FileNames != null && dialog.FileNames.Length>1)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (string i in dialog.FileNames)
                    {
                        try
                        {
                            if (File.Exists(i))
                                sb.Append(i + ";");
                        }
                        catch (Exception ex) { }
                    }
                    return sb.ToString();
                }
                else
                {
                    return null;
                }
            }
        }

        public override void Reset()
        {
            dialog.Reset();
        }

        /// <summary>
        /// Returns true without showing a window, so a call through the base
        /// CommonDialog.ShowDialog reports OK; the overloads above are what display the inner
        /// dialog.
        /// </summary>
        protected override bool RunDialog(IntPtr hwndOwner)
        {
            return true;

        }
    }
}

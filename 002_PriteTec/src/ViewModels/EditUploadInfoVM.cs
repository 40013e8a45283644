using OfficeCommon;
using OfficeCommon.Models;
using PriteTec.Controls;
using PriteTec.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PriteTec.ViewModels
{
    /// <summary>
    /// Tickers, tags, share settings and category of the files being edited: shown from the first
    /// one, saved to all of them.
    /// </summary>
    public class EditUploadInfoVM : BaseViewModel
    {
        MainVM mainVM;
        List<NoteToSendInfoBase> rowsToEdit;

        private string _Tickers;
        public string Tickers
        {
            get { return _Tickers; }
            set
            {
                if (value != _Tickers)
                {
                    _Tickers = value;
                    NotifyPropertyChanged("Tickers");
                }
            }
        }

        private string _Tags;
        public string Tags
        {
            get { return _Tags; }
            set
            {
                if (value != _Tags)
                {
                    _Tags = value;
                    NotifyPropertyChanged("Tags");
                }
            }
        }

        private string _ShareSettings;
        public string ShareSettings
        {
            get { return _ShareSettings; }
            set
            {
                if (value != _ShareSettings)
                {
                    _ShareSettings = value;
                    NotifyPropertyChanged("ShareSettings");
                }
            }
        }

        private string _Category;
        public string Category
        {
            get { return _Category; }
            set
            {
                if (value != _Category)
                {
                    _Category = value;
                    NotifyPropertyChanged("Category");
                }
            }
        }

        private bool _SaveAsDefault;
        public bool SaveAsDefault
        {
            get { return _SaveAsDefault; }
            set
            {
                if (value != _SaveAsDefault)
                {
                    _SaveAsDefault = value;
                    NotifyPropertyChanged("SaveAsDefault");
                }
            }
        }

        public IEnumerable<string> UserList
        {
            get { return mainVM.FileUploaderViewModel.UserGroupData ?? new List<string>(); }
        }

        public IEnumerable<string> TagList
        {
            get { return mainVM.FileUploaderViewModel.TagsData ?? new List<string>(); }
        }

        public List<string> CategoryList
        {
            get { return mainVM.FileUploaderViewModel.CategoryData; }
        }

        public EditUploadInfoVM(MainVM MainVM, List<NoteToSendInfoBase> rows)
        {
            mainVM = MainVM;
            rowsToEdit = rows;
            Tickers = rows[0].Ticker ?? "";
            Tags = rows[0].Tags ?? "";
            ShareSettings = rows[0].ShareSettings ?? "";
            Category = rows[0].Category;
            SaveAsDefault = Settings.Default.IsDefaultUploadInfoSaved;
        }

        /// <summary>
        /// Writes the shown values to every edited file and stores them, and keeps or clears them
        /// as the default for new files.
        /// </summary>
        public void Save()
        {
            foreach (var row in rowsToEdit)
            {
                row.Ticker = Tickers;
                row.Tags = Tags;
                row.TagIds = mainVM.commonHelper.ConvertHashTagsToHashTagIds(FileUploaderVM.TagsDetails, Tags);
                row.ShareSettings = ShareSettings;
                row.Category = Category;
                mainVM.liteDbHelper.DbUpdateUploaderFileInfo(row);
            }
            mainVM.SaveDefaultUploadInfo(rowsToEdit[0], SaveAsDefault);
        }

        public void TickerSelectionChanged(AutoCompleteTextBoxFinal alistb)
        {
            try
            {
                if (alistb != null && alistb.SelectedValue != null && alistb.SelectedValue != "")
                {
                    string tlabel = alistb.SelectedValue.ToString();

                    if (Tickers != null && Tickers != "")
                    {
                        int idx1 = Tickers.LastIndexOf(',');
                        // Keeps everything up to and including the last comma, dropping the partly
                        // typed entry. When not stepping with Up/Down an extra comma is added and
                        // collapsed in finally; with Up/Down no trailing comma is added, so the
                        // next highlight replaces the same entry instead of appending.
                        Tickers = !Helper.IsUpDownClicked ? Tickers.Substring(0, idx1 + 1) + "," : Tickers.Substring(0, idx1 + 1);
                    }
                    int idx = tlabel.IndexOf(',');

                    if (idx > 0)
                    {
                        if (!Helper.IsUpDownClicked)
                            Tickers = Tickers + tlabel.Substring(0, idx) + ",";
                        else
                            Tickers += tlabel.Substring(0, idx);
                    }

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (Tickers != null && Tickers.Length > 1)
                {
                    // Collapses runs of commas left by the trim-then-append steps above, e.g.
                    // "AAA,,BBB,," becomes "AAA,BBB,"; the leading trim then drops a comma left
                    // when the list was empty, so ",AAA," becomes "AAA,".
                    Tickers = System.Text.RegularExpressions.Regex.Replace(Tickers, @"\,+", ",");
                    Tickers = Tickers.TrimStart(',');
                }
            }
        }

        /// <summary>
        /// IsAppending means the box text is taken verbatim. Otherwise Enter completes the partly
        /// typed entry with the label of the first suggestion.
        /// </summary>
        public void TickerEnterOnTextBox(TextBox sender, ItemCollection Items, bool IsAppending)
        {
            try
            {
                if (IsAppending)
                {
                    Tickers = sender.Text;
                }
                else if (Items != null && Items.Count > 0)
                {
                    string txtMsg = sender.Text;

                    // A trailing comma means no entry is being typed, so Enter adds nothing.
                    if (txtMsg.EndsWith(","))
                        return;

                    string suffix = Items[0].ToString();
                    if (txtMsg != null && txtMsg != "")
                    {
                        int idx1 = txtMsg.LastIndexOf(',');
                        // With no comma LastIndexOf gives -1, so Substring(0, 0) clears the text
                        // and the suggestion becomes the first entry.
                        txtMsg = txtMsg.Substring(0, idx1 + 1);
                    }
                    int idx = suffix.IndexOf(',');
                    if (idx > 0)
                        txtMsg += suffix.Substring(0, idx);

                    Tickers = !Helper.IsUpDownClicked ? txtMsg + "," : txtMsg;
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
        }

        public void ShareSettingSelectionChanged(AutoCompleteTextBoxFinal alistb)
        {
            try
            {
                if (alistb != null && alistb.SelectedValue != null && alistb.SelectedValue != "")
                {
                    string tlabel = alistb.SelectedValue.ToString();

                    if (ShareSettings != null && ShareSettings != "")
                    {
                        int idx1 = ShareSettings.LastIndexOf(',');
                        ShareSettings = !Helper.IsUpDownClicked ? ShareSettings.Substring(0, idx1 + 1) + "," : ShareSettings.Substring(0, idx1 + 1);
                    }
                    int idx = tlabel.IndexOf(',');
                    // A person or group already in the list is not added again; the list stays cut
                    // back to its last comma.
                    if (ShareSettings.ToLower().Split(',').Contains(alistb.SelectedValue.Split(',')[0].ToLower()))
                    {
                        string x = ShareSettings;
                        ShareSettings = x;
                        return;
                    }

                    if (idx > 0)
                    {
                        if (!Helper.IsUpDownClicked)
                            ShareSettings = ShareSettings + tlabel.Substring(0, idx) + ",";
                        else
                            ShareSettings += tlabel.Substring(0, idx);
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ShareSettings != null && ShareSettings.Length > 1)
                {
                    ShareSettings = System.Text.RegularExpressions.Regex.Replace(ShareSettings, @"\,+", ",");
                    ShareSettings = ShareSettings.TrimStart(',');
                }
            }
        }

        public void ShareSettingsEnterOnTextBox(TextBox sender, ItemCollection Items, bool IsAppending)
        {
            try
            {
                string txtMsg = sender.Text;

                if (Items != null && Items.Count > 0 && txtMsg != null && txtMsg != "")
                {
                    string suffix = Items[0].ToString();
                    if (txtMsg != null && txtMsg != "")
                    {
                        int idx1 = txtMsg.LastIndexOf(',');
                        txtMsg = txtMsg.Substring(0, idx1 + 1);
                    }
                    if (ShareSettings.ToLower().Split(',').Contains(suffix.Split(',')[0].ToLower()))
                    {
                        // On a duplicate, the list and the box text are both reset to end with the
                        // comma after the last complete entry.
                        ShareSettings = ShareSettings.Substring(0, ShareSettings.LastIndexOf(',')) + ",";
                        sender.Text = ShareSettings;
                        return;
                    }
                    int idx = suffix.IndexOf(',');
                    if (idx > 0)
                        txtMsg += suffix.Substring(0, idx);

                    ShareSettings = !Helper.IsUpDownClicked ? txtMsg + "," : txtMsg;

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (ShareSettings != null && ShareSettings.Length > 1)
                {
                    ShareSettings = System.Text.RegularExpressions.Regex.Replace(ShareSettings, @"\,+", ",");
                    ShareSettings = ShareSettings.TrimStart(',');
                }
            }
        }

        public void TagSelectionChanged(AutoCompleteTextBoxFinal alistb)
        {
            try
            {
                if (alistb != null && alistb.SelectedValue != null && alistb.SelectedValue != "")
                {
                    string tlabel = alistb.SelectedValue.ToString();
                    // A leading comma would give an empty first item and a wrong duplicate check,
                    // so it is trimmed both before and after the cut.
                    Tags = Tags.TrimStart(',');

                    if (Tags != null && Tags != "")
                    {
                        int idx1 = Tags.LastIndexOf(',');
                        Tags = !Helper.IsUpDownClicked ? Tags.Substring(0, idx1 + 1) + "," : Tags.Substring(0, idx1 + 1);
                    }
                    Tags = Tags.TrimStart(',');
                    // A tag that is already in the list is not added a second time; the list stays
                    // cut back to its last comma.
                    if (Tags.ToLower().Split(',').Contains(alistb.SelectedValue.Split(',')[0].ToLower()))
                    {
                        string x = Tags;
                        Tags = x;
                        return;
                    }
                    int idx = tlabel.IndexOf(',');
                    // Tag suggestions may have no comma; the whole value is then appended, with no
                    // trailing comma.
                    if (idx == -1)
                    {
                        Tags += tlabel;
                        return;
                    }
                    if (idx > 0)
                    {
                        if (!Helper.IsUpDownClicked)
                            Tags = Tags + tlabel.Substring(0, idx) + ",";
                        else
                            Tags += tlabel.Substring(0, idx);
                    }
                }

            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (Tags != null && Tags.Length > 1)
                {
                    Tags = System.Text.RegularExpressions.Regex.Replace(Tags, @"\,+", ",");
                    Tags = Tags.TrimStart(',');
                }
            }

        }

        public void TagEnterOnTextBox(TextBox sender, ItemCollection Items, bool IsAppending)
        {
            try
            {
                string txtMsg = sender.Text;
                if (Tags != null && Tags != "")
                {
                    int idx1 = Tags.LastIndexOf(',');
                    // The partly typed tag is dropped from the list before the check, so the
                    // duplicate test runs only against tags already complete.
                    Tags = Tags.Substring(0, idx1 + 1);
                }
                if (Items != null && Items.Count > 0 && txtMsg != null && txtMsg != "")
                {

                    string suffix = Items[0].ToString();
                    if (txtMsg != null && txtMsg != "")
                    {
                        int idx1 = txtMsg.LastIndexOf(',');
                        txtMsg = txtMsg.Substring(0, idx1 + 1);
                    }
                    Tags = Tags.TrimStart(',');
                    // Tags are compared whole, not by the part before a comma as in the other
                    // fields.
                    if (Tags.ToLower().Split(',').Contains(suffix.ToLower()))
                    {
                        // On a duplicate, the list and the box text are both reset to the chosen
                        // entries followed by one comma.
                        Tags = Tags.Substring(0, Tags.LastIndexOf(',')) + ",";
                        sender.Text = Tags;
                        return;
                    }
                    int idx = suffix.IndexOf(',');
                    if (idx == -1)
                    {
                        Tags = Tags + suffix + ",";
                        return;
                    }
                    if (idx > 0)
                        txtMsg += suffix.Substring(0, idx);

                    Tags = !Helper.IsUpDownClicked ? txtMsg + "," : txtMsg;

                }
            }
            catch (Exception ex)
            {
                Helper.LogExceptionOnSystem(ex.ToString());
            }
            finally
            {
                if (Tags != null && Tags.Length > 1)
                {
                    Tags = System.Text.RegularExpressions.Regex.Replace(Tags, @"\,+", ",");
                    Tags = Tags.TrimStart(',');
                }
            }
        }
    }
}

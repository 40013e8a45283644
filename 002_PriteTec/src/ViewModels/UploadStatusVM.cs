/*
 * Holds the state behind an upload status view: a list for the current batch, a history list, a
 * completion percentage with text, and a button label. The label reads Retry while any current
 * item is not Completed. Items are matched by comparing their Progress string with UploadStatus
 * names. The constructor reads the history from a JSON file and then deletes the file. When the
 * uploader closes, the history is written back with only Completed and Failed items. Grid
 * refreshes go through the view passed to SetControl and do nothing before it is set, while
 * retries are handed to mainVM's FileUploaderViewModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PriteTec.Models;
using OfficeCommon;
using OfficeCommon.Models;
using OfficeCommon.Misc;
using PriteTec.Views;
using Newtonsoft.Json;

namespace PriteTec.ViewModels
{
    public class UploadStatusVM : BaseViewModel
    {
        /// <summary>
        /// Used only by OnRetryClick to reach the uploader view model.
        /// </summary>
        MainVM mainVM = null;
        #region Properties
        private List<UploadLogInfo> _SendStatusList = null;
        /// <summary>
        /// Setters notify only when a different list object is assigned; adding or removing items
        /// in place raises nothing, so those changes are shown through RefreshMailStatusDatagrid.
        /// </summary>
        public List<UploadLogInfo> SendStatusList
        {
            get
            {
                return _SendStatusList;
            }
            set
            {
                if (value != _SendStatusList)
                {
                    _SendStatusList = value;
                    NotifyPropertyChanged("SendStatusList");
                }
            }
        }

        List<UploadLogInfo> _AllUploadsList = null;
        public List<UploadLogInfo> AllUploadsList
        {
            get
            {
                return _AllUploadsList;
            }
            set
            {
                if (value != _AllUploadsList)
                {
                    _AllUploadsList = value;
                    NotifyPropertyChanged("AllUploadsList");
                }
            }
        }

        private float _ProgressPercent;
        public float ProgressPercent
        {
            get
            {
                return _ProgressPercent;
            }
            set
            {
                if (value != _ProgressPercent)
                {
                    _ProgressPercent = value;
                    NotifyPropertyChanged("ProgressPercent");
                }
            }
        }

        private string _ProgressText;
        public string ProgressText
        {
            get
            {
                return _ProgressText;
            }
            set
            {
                if (value != _ProgressText)
                {
                    _ProgressText = value;
                    NotifyPropertyChanged("ProgressText");
                }
            }
        }

        /// <summary>
        /// Denominator for ProgressPercent. It is a plain field, so changing it updates nothing
        /// until RefreshProgressBarWithoutClear runs, and closing the window lowers it by one for
        /// each removed completed item.
        /// </summary>
        public int totalUploadsCount = 0;

        private bool _HideMailStatusWindow = false;
        public bool HideMailStatusWindow
        {
            get
            {
                return _HideMailStatusWindow;
            }
            set
            {
                if (value != _HideMailStatusWindow)
                {
                    _HideMailStatusWindow = value;
                    NotifyPropertyChanged("HideMailStatusWindow");
                }
            }
        }

        private string _RetryButtonText;
        public string RetryButtonText
        {
            get
            {
                return _RetryButtonText;
            }
            set
            {
                if (value != _RetryButtonText)
                {
                    _RetryButtonText = value;
                    NotifyPropertyChanged("RetryButtonText");
                }
            }
        }

        public ICommand RetryCmd { get; set; }

        public ICommand CloseMailStatusCmd { get; set; }
        public ICommand ClearLogsCmd { get; set; }

        #endregion
        public UploadStatusVM(MainVM MainVM)
        {
            mainVM = MainVM;
            CloseMailStatusCmd = new DelegateCommand(OnCloseMailStatusWindowClick);
            RetryCmd = new DelegateCommand(OnRetryClick);
            ClearLogsCmd = new DelegateCommand(ClearLogsClick);
            // OnRetryClick compares against this exact text, so the initial OK makes retry do
            // nothing until a refresh finds an unfinished item.
            RetryButtonText = "OK";
            LoadAllSavedUploads();
        }

        internal void RefreshProgressBarWithoutClear()
        {
            using (new SingleGlobalInstance(1000 * 10))//10sec timeout
            {
                Dispatcher.CurrentDispatcher.Invoke((Action)delegate
                {
                    if (SendStatusList == null) return;
                    int n = SendStatusList.Count(nts => nts.Progress == OfficeConstants.UploadStatus.Completed.ToString());
                    // Example: 3 Completed items out of a total of 4 give 75 and the text 3 of 4
                    // Tasks have completed successfully; a total of 0 gives 0 instead of dividing
                    // by zero.
                    if (totalUploadsCount > 0)
                        ProgressPercent = ((float)n / (float)totalUploadsCount) * 100;
                    else ProgressPercent = 0;
                    ProgressText = n.ToString() + " of " + totalUploadsCount.ToString() +
                    " Tasks have completed successfully";
                }, DispatcherPriority.Normal);
            }
        }
        //Just Refreshes, without scrolling to top.
        public void RefreshMailStatusDatagrid()
        {
            using (new SingleGlobalInstance(1000 * 10))//10sec timeout
            {
                // A null or empty list, or one where every item is Completed, yields OK.
                if (SendStatusList != null && SendStatusList.Any(ss => ss.Progress != Enum.GetName(typeof(OfficeConstants.UploadStatus), OfficeConstants.UploadStatus.Completed)))
                    RetryButtonText = "Retry";
                else
                    RetryButtonText = "OK";

                // Runs through the view's dispatcher, so nothing is refreshed before SetControl.
                if (uploadStatusViewControl == null) return;
                // Invoke waits for the delegate, and Send is the highest dispatcher priority, so
                // the grids are refreshed before this method returns.
                uploadStatusViewControl.Dispatcher.Invoke(
                new Action(() =>
                {
                    if (uploadStatusViewControl != null && uploadStatusViewControl.mailStatusDataGrid.Items != null)
                    {
                        // Pending edits are committed first, because a collection view refuses
                        // Refresh while an edit is in progress.
                        uploadStatusViewControl.mailStatusDataGrid.CommitEdit();
                        uploadStatusViewControl.mailStatusDataGrid.Items.Refresh();
                    }
                    if (uploadStatusViewControl != null && uploadStatusViewControl.allUploadsDataGrid.Items != null)
                    {
                        uploadStatusViewControl.allUploadsDataGrid.CommitEdit();
                        uploadStatusViewControl.allUploadsDataGrid.Items.Refresh();
                    }

                }), DispatcherPriority.Send);

            }
        }


        void OnCloseMailStatusWindowClick()
        {
            if (SendStatusList != null && SendStatusList.Any())
            {
                //Remove all successful uploads since no error to display.

                var successList = SendStatusList.Where(sst => sst.Progress == OfficeConstants.UploadStatus.Completed.ToString()).ToList();

                // The matches were copied with ToList first, because removing from SendStatusList
                // while enumerating the Where query would throw. Example: with 3 of 4 Completed,
                // one item remains and the total becomes 1, so the bar shows 0 of 1.
                foreach (var item in successList)
                {
                    SendStatusList.Remove(item);
                    totalUploadsCount--;
                }
                RefreshProgressBarWithoutClear();
                RefreshMailStatusDatagrid();
            }
        }

        public void OnRetryClick()
        {
            // OK means nothing is left to retry, as set by RefreshMailStatusDatagrid.
            if (RetryButtonText == "OK") return;

            mainVM.FileUploaderViewModel.UploadToServerBG(true);
        }

        /// <summary>
        /// clears only completed ones
        /// </summary>
        private void ClearLogsClick()
        {
            try
            {
                if (AllUploadsList != null && AllUploadsList.Any())
                {
                    // Only the history list is pruned; SendStatusList and totalUploadsCount stay
                    // as they are, and the ToList copy allows removal inside the loop.
                    var successList = AllUploadsList.Where(sst => sst.Progress == OfficeConstants.UploadStatus.Completed.ToString()).ToList();
                    foreach (var item in successList)
                        AllUploadsList.Remove(item);

                    RefreshMailStatusDatagrid();
                }
            }
            catch (Exception e)
            {
                Helper.LogExceptionOnSystem(e.ToString());
            }
        }

        /// <summary>
        /// Null until SetControl is called, and RefreshMailStatusDatagrid checks it before touching
        /// the grids.
        /// </summary>
        UploadStatusView uploadStatusViewControl = null;
        internal void SetControl(UploadStatusView uploadStatusView)
        {
            uploadStatusViewControl = uploadStatusView;
        }

        public void PrimaryWindowControl_OnUploaderClosing()
        {
            // Persists the history so that the next LoadAllSavedUploads can restore it.
            SaveAllUploadsToDisc();
        }

        internal void SaveAllUploadsToDisc()
        {
            try
            {
                // LoadAllSavedUploads deletes the file after reading it, so returning here with an
                // empty or null history leaves no file, and the next start shows nothing.
                if (AllUploadsList == null || AllUploadsList.Count == 0) return;

                //make sure upload in progress errors are not saved, since 'in-progress' flag will not change and will always show 'in-progress'
                var savingItems = new List<UploadLogInfo>();
                // Must match the path read by LoadAllSavedUploads.
                string filePath = OfficeConstants.priteTecFilesDir + "/saved_all_uploads.txt";
                foreach (var item in AllUploadsList)
                {
                    //save except in progress  or aborted upload items
                    if (item.Progress == OfficeConstants.UploadStatus.Completed.ToString() || item.Progress == OfficeConstants.UploadStatus.Failed.ToString())
                    {
                        savingItems.Add(item);
                    }
                }
                //Save List as JSON in a file in customized users AppData folder (outside program files).
                System.IO.File.WriteAllText(filePath, JsonConvert.SerializeObject(savingItems));
            }
            catch (Exception e)
            {
                Helper.LogExceptionOnSystem(e.ToString());
            }
        }

        internal void LoadAllSavedUploads()
        {
            try
            {
                string filePath = OfficeConstants.priteTecFilesDir + "/saved_all_uploads.txt";
                if (!System.IO.File.Exists(filePath)) return;

                //Read JSON from file
                string json = System.IO.File.ReadAllText(filePath);
                // If the file holds JSON null, the result is null and the loop below throws; the
                // catch logs it, and the file stays in place because deletion comes later.
                var fileUploadLogs = JsonConvert.DeserializeObject<List<UploadLogInfo>>(json);

                // Loaded items are appended to whatever the list already holds rather than
                // replacing it.
                if (AllUploadsList == null) AllUploadsList = new List<UploadLogInfo>();

                foreach (var item in fileUploadLogs)
                {
                    AllUploadsList.Add(item);
                }

                // Comparing ps2 to ps1 sorts newest first, so entries from 9:00 and 10:00 end up
                // as 10:00 then 9:00.
                AllUploadsList.Sort(delegate (UploadLogInfo ps1, UploadLogInfo ps2) {
                    return ps2.LastUploadDateTime.CompareTo(ps1.LastUploadDateTime);
                });

                //delete saved files, if user is not using that we should not save anything 
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);
            }
            catch (Exception e)
            {
                Helper.LogExceptionOnSystem(e.ToString());
            }
        }
    }
}

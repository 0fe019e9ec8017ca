/*
 * A backup set with state for WPF bindings. It stamps each new set with this client's instance id
 * and exposes Visibility values for the delete, pause, resume, info and progress controls. It also
 * mirrors running subtasks into an observable collection. The visibility getters are computed from
 * the global task status and the set's flags on every read and never notify by themselves.
 * ForceNotifyDisplayPropertyChange refreshes bindings for the statistics and visibility names
 * together. AddRunningTask and RemoveRunningTask update the base at once and marshal the
 * collection change to the UI dispatcher.
 */
using System;
using System.Collections.Generic;

using GladBackupLib;
using PelleNex;
using System.Collections.ObjectModel;
using System.Windows;

namespace ClientShell
{
    public class DisplayBackupSet : BackupSet, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Changed only from code queued on the UI dispatcher, since ObservableCollection raises
        /// its events on the thread that modifies it.
        /// </summary>
        ObservableCollection<GladBackupSubRunningTask> mRunningTask = new ObservableCollection<GladBackupSubRunningTask>();

        public DisplayBackupSet() : base()
        {
            // BackupMgr.GetDeviceBackupSets filters sets by this id.
            DeviceId = ClientOSEnv.InstanceId;
        }

        public DisplayBackupSet(string Name, Guid Id)
            : base()
        {
            base.SetName = Name;
            base.SetId = Id;
            DeviceId = ClientOSEnv.InstanceId;
        }

        #region Display related
        public Visibility DeleteVisible
        {
            get
            {
                // Delete is hidden while backup is running and for the default set.
                if (TaskProcessor.BackupTaskStatus == user.GladBackupTaskStatus.@on )
                    return Visibility.Collapsed;

                if( DefaultBackupSet )
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public Visibility PauseVisible
        {
            get
            {
                // Pause and resume are complementary: exactly one of them is visible, depending on
                // Paused.
                if (Paused)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public Visibility ResumeVisible
        {
            get
            {
                if (!Paused)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public Visibility InfoVisible
        {
            get
            {
                if (TaskProcessor.BackupTaskStatus == user.GladBackupTaskStatus.@on)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public Visibility ProgressVisible
        {
            get
            {
                // Progress shows only while the task status is on; InfoVisible is its exact
                // opposite.
                if (TaskProcessor.BackupTaskStatus == user.GladBackupTaskStatus.@on)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        #endregion

         public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(
               [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises change events for every computed display name at once. The strings must match the
        /// bound property names exactly.
        /// </summary>
        public void ForceNotifyDisplayPropertyChange()
        {
            // With no subscribers there is nothing to raise.
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("NextBackupTime"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("LastBackupTime"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("LastBackupDuration"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("BackupSize"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("DeletdCount"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("FileCount"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("TaskProgress"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("TotalTaskCount"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ProcessedCount"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("FailedTaskCount"));

            //--------------
            // For Progress Visibility
            //--------------
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("InfoVisible"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("DeleteVisible"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ProgressVisible"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("PauseVisible"));
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("ResumeVisible"));
        }

        public override void AddRunningTask(GladBackupSubRunningTask st)
        {
            base.AddRunningTask(st);
            
            // The base list updates at once and the observable list later on the UI thread, so the
            // two can briefly differ.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() =>
                {
                    lock (mRunningTask)
                        mRunningTask.Add(st);
                }
                ));
        }

        public override void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            base.RemoveRunningTask(st);
            // Queued at the same priority as the add, so a remove queued after its add runs after
            // it.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
              new System.Action(() =>
              {
                  lock (mRunningTask)
                      mRunningTask.Remove(st);
              }
              ));
        }

        public ObservableCollection<GladBackupSubRunningTask> RunningTasks
        {
            get { return mRunningTask; }
        }

        

        #region Load and Save
        public static DisplayBackupSet GetFromString(string s)
        {
            // FromString may return null, which is passed through; only a parsed set gets its
            // target folder loaded.
            DisplayBackupSet dbs = GladBackupSetBase.FromString<DisplayBackupSet>(s);
            if( dbs != null )
                dbs.LoadTargetFolder();
            return dbs;
        }
        #endregion
    }
}

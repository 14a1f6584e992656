/*
 * View models that flatten installation instances, their items and progress messages into plain
 * properties for the UI. The file also holds request and result shapes for acting on an instance.
 * Each Create method copies fields from its source and converts any nested application through
 * ApplicationViewModel.Create, leaving it null when the source has none.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace RalsaVia.WebUI.Models
{
    public class InstallationInstanceViewModel
    {
        public Guid Id { get; set; }

        public bool IsComplete { get; set; }

        public bool Started { get; set; }

        public bool Created { get; set; }

		public string ErrorMessage { get; set; }
		public string WarningMessage { get; set; }

		public IEnumerable<InstallationInstanceItemViewModel> Items { get; set; }

		public DateTime CreatedTime { get; set; }

		/// <summary>
		/// Created is always set to true here. Items is a deferred LINQ Select, so each
		/// enumeration, including JSON serialization, runs InstallationInstanceItemViewModel.Create
		/// again over whatever the source Items holds at that moment.
		/// </summary>
		public static InstallationInstanceViewModel Create(InstallationInstance x)
        {
            var model = new InstallationInstanceViewModel()
            {
                Id = x.Id,
                IsComplete = x.IsComplete,
                Started = x.Started,
                Created = true,
                Items = x.Items.Select(y => InstallationInstanceItemViewModel.Create(y)),
				CreatedTime = x.CreatedTime
            };
            return model;
        }
    }

    public class InstallationInstanceItemViewModel
    {
        public Guid Id { get; set; }

        public InstallationAction Action { get; set; }

        public Guid InstanceId { get; set; }

        public DateTime InstanceCreatedTime { get; set; }

        public int Order { get; set; }

        public InstallationInstanceItemStatus Status { get; set; }

        public int Progress { get; set; }

        public int ProgressMaximum { get; set; }

        public string ProgressMessage { get; set; }

        public bool PrereqsChecked { get; set; }

        /// <summary>
        /// The size and speed fields are nullable and copied without defaults, so a null in the
        /// source reaches the UI as null.
        /// </summary>
        public long? TotalSize { get; set; }

        public long? DownloadedSize { get; set; }

		public long? DownloadingSpeed { get; set; }

		public string FailureReason { get; set; }

        public List<AdditionalNote> AdditionalNotes { get; set; }

        public List<string> RebootRequiredPrereqs { get; set; }

        public ApplicationViewModel Application { get; set; }

        public string LogPath { get; set; }

        public bool IsCanceling { get; set; }

        /// <summary>
        /// AdditionalNotes and RebootRequiredPrereqs are assigned as-is, not copied here. The model
        /// holds whatever list references the source properties return.
        /// </summary>
        public static InstallationInstanceItemViewModel Create(InstallationInstanceItem x)
        {
            var model = new InstallationInstanceItemViewModel
            {
                Id = x.Id,
                InstanceId = x.InstanceId,
				InstanceCreatedTime = x.InstanceCreatedTime,
				Action = x.Action,
                Order = x.Order,
                Status = x.Status,
                Progress = x.Progress,
                ProgressMaximum = x.ProgressMaximum,
                ProgressMessage = x.ProgressMessage,
                PrereqsChecked = x.PrereqsChecked,
                TotalSize = x.TotalSize,
                DownloadedSize = x.DownloadedSize,
                DownloadingSpeed = x.DownloadingSpeed,
                FailureReason = x.FailureReason,
                AdditionalNotes = x.AdditionalNotes,
                RebootRequiredPrereqs = x.RebootRequiredPrereqs,
                Application = x.Application == null ? null : ApplicationViewModel.Create(x.Application),
                LogPath = x.LogPath,
                IsCanceling = x.IsCanceling
            };

            return model;
        }
    }

    public class InstallationInstanceMessageViewModel
    {
        public Guid InstanceId { get; set; }

        public int Order { get; set; }

        /// <summary>
        /// Declared nullable, so a serialized message may carry a null action.
        /// </summary>
        public InstallationAction? Action { get; set; }

        public InstallationInstanceMessageType MessageType { get; set; }

        public ApplicationViewModel Application { get; set; }

        public string FailureReason { get; set; }

        public List<AdditionalNote> AdditionalNotes { get; set; }
        
        public List<string> RebootRequiredPrereqs { get; set; }

        /// <summary>
        /// Follows the same copying rules as the item Create. The application is converted only
        /// when present, and the note and prerequisite lists are assigned without copying.
        /// </summary>
        public static InstallationInstanceMessageViewModel Create(InstallationInstanceMessage x)
        {
            var model = new InstallationInstanceMessageViewModel
            {
                InstanceId = x.InstanceId,
                Action = x.Action,
                Order = x.Order,
                MessageType = x.MessageType,
                Application = x.Application == null ? null : ApplicationViewModel.Create(x.Application),
                FailureReason = x.FailureReason,
                AdditionalNotes = x.AdditionalNotes,
                RebootRequiredPrereqs = x.RebootRequiredPrereqs
            };

            return model;
        }
    }

    /// <summary>
    /// Request body wrapping a single instance action.
    /// </summary>
    public class InstallationInstanceActionViewModel
    {
        public InstallationInstanceAction Action { get; set; }
    }

    /// <summary>
    /// Arg1 to Arg3 are typed object, so their JSON shape depends on the values assigned to them.
    /// </summary>
    public class InstallationInstanceActionResultViewModel
    {
        public Guid InstallationInstanceId { get; set; }
        public bool Succcess { get; set; }
        public string Error { get; set; }
        public object Arg1 { get; set; }
        public object Arg2 { get; set; }
        public object Arg3 { get; set; }
    }
}

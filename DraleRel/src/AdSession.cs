/*
 * Stores one ad viewing as a data-contract record with an id, placement, user, timing, per-play
 * durations, errors, clicks and timestamped user actions. GetPrimaryKey returns its id to the
 * storage layer, while GetIndex throws NotImplementedException. IsCompletedView works out
 * completion from the longest play compared with AdDuration, unless completion was set directly.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using DraleRel.utils;

namespace DraleRel {
	[DataContract]
	class AdSession : DBEntity {
		/// <summary>
		/// A new GUID is drawn for each session, so every new AdSession gets its own key.
		/// </summary>
		[DataMember]
		public string Id { get; set; } = Guid.NewGuid().ToString();

		[DataMember]
		public string Placement { get; set; } = "";

		[DataMember]
		public string User { get; set; }

		[DataMember]
		public bool Incentivized { get; set; }

		/// <summary>
		/// MinValue means the duration is still unknown; IsCompletedView returns false while it
		/// stays so, unless the flag is set directly.
		/// </summary>
		[DataMember]
		public TimeSpan AdDuration { get; set; } = TimeSpan.MinValue;

		[DataMember]
		public String AdData {
			get;
			set; }

		[DataMember]
		public string AdType { get; set; } = ZentezaAdProviderNames.zenteza_local.ToString();

		[DataMember]
		public DateTime StartTime { get; set; } = DateTime.Now;

		[DataMember]
		public DateTime EndTime { get; set; } = DateTime.Now;

		/// <summary>
		/// Serialized so that a completion set directly survives storage; once true, it overrides
		/// the computed ratio.
		/// </summary>
		[DataMember]
		private bool isCompletedView = false;

		/// <summary>
		/// Check if video completess percentage is more than 80%
		/// </summary>
		public bool IsCompletedView   {
			get {
				if (!isCompletedView) {
					if (PlaysDuration.Count > 0 && AdDuration != TimeSpan.MinValue) {
						// Only the longest play counts. For example, plays of 10 s and 25 s on a
						// 30 s ad give 25/30 ≈ 0.83 > 0.8, so the result is true, while exactly 24
						// s gives 0.8 and is false.
						return PlaysDuration.Max().TotalMilliseconds / AdDuration.TotalMilliseconds > 0.8f;
					}
				}
				else {
					return true;
				}
				return false;
			} 

			set { isCompletedView = value; }
		}

		[DataMember]
		public List<TimeSpan> PlaysDuration { get; set; } = new List<TimeSpan>();

		[DataMember]
		public List<DateTime> PlaysStart { get; set; } = new List<DateTime>();

		[DataMember]
		public List<string> ErrorList { get; set; } = new List<string>();

		[DataMember]
		public List<string> Clicks { get; set; } = new List<string>();

		[DataMember]
		[Obsolete]
		public Dictionary<string, string> ExtraInfo { get; set; } = new Dictionary<string, string>();

		/// <summary>
		////userActions name tracking
		/// </summary>
		[DataMember]
		public ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<string, string>>> UserActions { get; set; } = new ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<string, string>>>();

		[DataMember]
		public DateTime DownloadClicked { get; set; } = DateTime.Now;

		[DataMember]
		public TimeSpan ReadyIn { get; set; } = TimeSpan.FromMilliseconds(0);

		/// <summary>
		/// Leaves Placement as the empty string when no placement is passed.
		/// </summary>
		public AdSession(string placement = null) {
			if (placement != null)
				Placement = placement;
		}

		public object[] GetIndex(string name) {
			throw new NotImplementedException("Index is not implemented");
		}

		/// <summary>
		/// The GUID string id serves as the primary key after conversion with ToPrimitiveType.
		/// </summary>
		public object GetPrimaryKey() {
			return Id.ToPrimitiveType();
		}
	}
}

using Lordalix.Config;
using Lordalix.Logging;
using Lordalix.Xml;
using System;
using System.Collections.Generic;
using NetAppOntapAPI;
using NetAppUtils;

namespace NetAppSnapMirrorSensor
{
	///<summary>
	///Lordalix PRTG-Sensor to query statistics on a NetApp snapmirror object per Ontap API.
	///</summary>
	class SnapMirrorSensor
	{
		///<summary>
		///Main method.
		///<para>This method calls other methods to query Ontap API and build
		/// a PRTG-Conform XmlDocument.</para>
		///</summary>
		///<param name="args">arguments passed to the program</param>
		static void Main(string[] args)
		{
			Prtg xml;
			// Any failure in config, logging or querying is turned into an error document, so PRTG
			// always receives XML instead of a crash.
			try {
				LoadConfig(args);
				// The logger is created only after the config is loaded, so an exception thrown
				// inside LoadConfig reaches HandleException while _log is still null.
				_log = Utils.CreateLogger(Config.Instance);
				Dictionary<string, string> snapmirror = QuerySnapMirror();
				xml = ParseAPIResult(snapmirror);
			} catch (Exception e) {
				xml = new Prtg(Utils.HandleException(e, _log), true);
			}
			// Printing sits outside the try so both the success and the error document are written
			// the same way.
			xml.Print();
		}

		///<summary>
		///Load config items for this program.
		///</summary>
		///<param name="args">arguments passed on program start</param>
		private static void LoadConfig(string[] args)
		{
			var idOption = new ConfigItem("id", "id", "Relationship ID of the SnapMirror", true);
			Config.Instance.Items.Add(idOption);
			Utils.LoadConfig(args);
		}

		///<summary>
		///Query Ontap API for snapmirror information.
		///</summary>
		private static Dictionary<string, string> QuerySnapMirror()
		{
			var server = new NetAppServer(ref _log);
			return server.GetSnapMirrorInfo((string)Config.Instance["id"]);
		}

		///<summary>
		///Convert result of Ontap API query to PRTG-Conform XmlDocument.
		///</summary>
		///<param name="snapmirror">result of QuerySnapMirror()</param>
		private static Prtg ParseAPIResult(Dictionary<string, string> snapmirror)
		{
			// The lookup treats 1 as healthy and 2 as unhealthy, so any value other than "true"
			// counts as unhealthy; the same 2 picks the unhealthy-reason text below.
			var healthy               = snapmirror["is-healthy"] == "true" ? 1 : 2;
			// The API gives lag in seconds and the channel is in hours, e.g. 5400 s / 60 / 60 =
			// 1.5 h. A negative result skips the channel below.
			var lag                   = Utils.Convert<float>(snapmirror["lag-time"]) / 60/*sec->min*/ / 60/*min->h*/;
			var lastTransferDuration  = Utils.Convert<int>(snapmirror["last-transfer-duration"]);
			var lastTransferSize      = Utils.Convert<long>(snapmirror["last-transfer-size"]);
			var lastTransferType      = snapmirror["last-transfer-type"];
			var lastTransferError     = snapmirror["last-transfer-error"];
			var mirrorState           = snapmirror["relationship-status"];
			var resyncFails           = Utils.Convert<int>(snapmirror["resync-failed-count"]);
			var updateFails           = Utils.Convert<int>(snapmirror["update-failed-count"]);
			var policyType            = PolicyTypeToLookup(snapmirror["policy-type"]);
			var state                 = MirrorStateToLookup(snapmirror["mirror-state"]);
			// A transfer error takes priority over the unhealthy reason, so the sensor text shows
			// the most specific failure and reads "OK" only when neither applies.
			var txt = "OK";
			if (lastTransferError != "")
				txt = $"{lastTransferError} ({lastTransferType})";
			else if (healthy == 2)
				txt = snapmirror["unhealthy-reason"];
			Prtg xml = new Prtg(text: txt);

			xml.Results.Add(new Result("Healthy", healthy) {
				Unit = UnitType.Custom,
				ValueLookup = "prtg.standardlookups.yesno.stateyesok"
			});
			xml.Results.Add(new Result("Relationship Type", policyType) {
				Unit = UnitType.Custom,
				ValueLookup = "prtg.standardlookups.netapp.relationshipstate"
			});
			xml.Results.Add(new Result("Mirror State", state) {
				Unit = UnitType.Custom,
				ValueLookup = "prtg.standardlookups.netapp.mirrorstate"
			});
			xml.Results.Add(new Result("Transfer Status", StatusToLookup(mirrorState)) {
				Unit = UnitType.Custom,
				ValueLookup = "prtg.standardlookups.netapp.relationshipstatus"
			});
			if(lag >= 0)
				xml.Results.Add(new Result("Lag", lag) {
					Unit = UnitType.TimeHours,
					DecimalMode = DecimalModeType.Auto
				});
			// Duration and size are shown together or not at all; a negative value in either hides
			// both channels.
			if (lastTransferDuration >= 0 && lastTransferSize >= 0) {
				xml.Results.Add(new Result("Last Transfer Duration", lastTransferDuration) {
					Unit = UnitType.TimeSeconds
				});
				xml.Results.Add(new Result("Last Transfer Size", lastTransferSize) {
					Unit = UnitType.BytesDisk
				});
			}
			// Difference mode reports how many fails were added since the last scan, not the
			// running total.
			if (resyncFails >= 0)
				xml.Results.Add(new Result("Resync Fails", resyncFails) {
					Mode = ModeType.Difference
				});
			if (updateFails >= 0)
				xml.Results.Add(new Result("Update Fails", updateFails) {
					Mode = ModeType.Difference
				});

			return xml;
		}

		/// <summary>
		/// Convert snapmirror state to PRTG-conform lookup-value.
		/// </summary>
		private static int MirrorStateToLookup(string state)
		{
			switch (state) {
				case "snapmirrored": return 1;
				case "uninitialized": return 2;
				case "broken-off": return 3;
				// Unknown states map to 0, so new API values still produce a channel value rather
				// than an exception.
				default: return 0;
			}
		}

		/// <summary>
		/// Convert policy type to PRTG-conform lookup-value.
		/// </summary>
		private static int PolicyTypeToLookup(string status)
		{
			switch (status) {
				case "async_mirror":
				case "sync_mirror": return 1;
				case "vault": return 2;
				case "mirror_vault": return 3;
				default: return 0;
			}
		}

		/// <summary>
		/// Convert snapmirror status to PRTG-conform lookup-value.
		/// </summary>
		private static int StatusToLookup(string status)
		{
			switch (status) {
				case "idle": return 1;
				case "transferring": return 2;
				case "checking": return 3;
				case "quiescing": return 4;
				case "quiesced": return 5;
				case "queued": return 6;
				case "preparing": return 7;
				case "finalizing": return 8;
				case "aborting": return 9;
				case "breaking": return 10;
				default: return 0;
			}
		}

		private static Logger _log;
	}
}

/*
 * Turns a text stream from a device into ASTM result documents and forwards them to a data server.
 * Incoming bytes are appended to Buffer; GetFrame looks for the "URI :" marker, then add2List
 * collects CRLF-terminated lines until 18 are held. Each complete block is mapped by
 * Generate_xAstm into a header, a patient, an order and results, serialized, wrapped in a routed
 * wire message and posted to the parent. parseState and lines carry a partly received block across
 * calls, and parseState is reset to None after each block so the next call searches for a new
 * marker.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Urisys1100 {
	public class QuaritoUrisys1100 : xTranslatorBase {
		/// <summary>
		/// Zero-based indexes into the collected lines: sample line, date line and first result
		/// line.
		/// </summary>
		private const int SampleID = 2;
		private const int Datetime = 3;
		private const int ResultStart = 8;
		/// <summary>
		/// A block is complete at exactly this many lines.
		/// </summary>
		private const int UrisysLines = 18;
		public xParseState parseState;
		private Guid m_ResourceUid = Guid.Empty;
		public PacketBuffer Buffer = new PacketBuffer();
		public List<string> lines = new List<string>();

		public QuaritoUrisys1100(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_) {
		}

		protected override void InitializeTranslator() {
		}


		protected override void DestroyTranslator() {
		}


		public override void ReceiveMessage(xmIMessage xm_) {
			// The dynamic cast picks the HandleMessage overload at run time from the message's
			// actual type.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmDeviceInfoReq xm_) {
			xmDeviceInfoAvailable replyMsg = new xmDeviceInfoAvailable(ModuleUid);
			replyMsg.DevInfo = new DeviceInfo {
				DeviceUid = ModuleUid,
				DeviceType = kvDeviceType.OverWatchCats,
				DeviceName = ModuleName,
				DeviceDesc = m_module.description
			};
			PostToParent(replyMsg);
		}

		private void HandleMessage(xmRun xm_) {
			m_Connector.Post(new xmOpenResource(ModuleUid));
		}

		private void HandleMessage(xmResourceOpen xm_) {
			m_log.Debug2("HandleMessage(xmConnected)");
			// Kept until the resource closes, when it is reset to Guid.Empty.
			m_ResourceUid = xm_.ResourceUid;
		}
		private void HandleMessage(xmResourceClosed xm_) {
			m_log.Debug4("Disconnected");
			m_ResourceUid = Guid.Empty;
		}

		private void HandleMessage(xmDataAvailable xm_) {
			m_log.Debug2("HandleMessage(xmDataAvailable)");
			AppendData(xm_.Data);
			// Loops while GetFrame reports Complete, so several blocks arriving in one chunk are
			// all handled.
			for (eAstm1381ParseResult gr = GetFrame(); gr.Has(eAstm1381ParseResult.Complete); gr = GetFrame()) {
				PacketBuffer pb = Generate_xAstm(lines);
				if (pb == null) {
					// The failed block is dropped; resetting the state makes the next GetFrame
					// search for a new marker.
					parseState = xParseState.None;
					continue;
				}
				xwmResults msg = new xwmResults() { BlobType = kvKey.AstmStorage, BinaryBlob = pb.GetRangeCopy(0, pb.Length) };
				msg.SendingEntityUidType = kvKey.EngineUid;
				msg.SendingEntityUid = ConfigDb.Instance.EngineUid;
				msg.RecipientEntityUidType = kvKey.ServerApp;
				msg.RecipientEntityUid = Guid.Empty;
				msg.SourceDeviceUid = ModuleUid;

				PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, msg));
				parseState = xParseState.None;
			}
		}

		private void HandleMessage(xmError xm_) {
			m_log.Error(xm_.Message);
		}

		private PacketBuffer Generate_xAstm(List<string> list) {
			try {
				xAstmStorage doc = new xAstmStorage();
				xAstmHeader hdr = doc.Header;
				hdr.f12_ProcessingID = "P";
				hdr.f05_SenderId.Add("Urisys1100");
				hdr.f14_Timestamp = DateTime.Now;
				xAstmPatient pat = new xAstmPatient(doc);
				hdr.Patients.Add(pat);
				// Takes 13 characters starting at column 11; a shorter line throws, which the
				// catch turns into a null return.
				String SampleId = list[SampleID].Substring(11, 13).Trim();
				pat.f03_PracticeId = SampleId;
				pat.f04_LabId = SampleId;
				xAstmOrder order = new xAstmOrder(doc);
				pat.Orders.Add(order);
				order.f03_SpecimenIds.Add(SampleId);
				order.f05_TestIds.Add(new xAstmTestInfo(doc) { c04_TestCode = "UA" });
				order.f06_Priorities.Add("R");
				order.f12_ActionCode = "N";
				order.f16_SpecimenDescriptor.c01_SpecimenType = "URN";
				// Joins columns 0–9 and 15–24 of the date line with a space; if parsing fails, the
				// timestamp is left at its default.
				String OrderTime = list[Datetime].Substring(0, 10) + " " + list[Datetime].Substring(15, 10);
				DateTime.TryParse(OrderTime, out order.f23_ResultsReportTimestamp);
				order.f26_RecordType = "F";
				int SequencePosition = 1;
				for (int iLine = ResultStart; iLine < list.Count; iLine++) {
					xAstmResult res = new xAstmResult(doc);
					order.Results.Add(res);
					res.f02_SequenceNr = SequencePosition++;
					res.f03_TestIds.Add(new xAstmTestInfo(doc) { c04_TestCode = list[iLine].Substring(2, 4).Trim() });
					res.f04_ResulValues.Add(list[iLine].Substring(8, 5).Trim());
					// Any non-space character in the first column flags the result as abnormal.
					if (list[iLine].Substring(0, 1)!=" ")
						res.f07_ResultAbnormal.Add("A");
					else
						res.f07_ResultAbnormal.Add("N");
					res.f09_ResultStatus = "F";
					res.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
				}
				PacketBuffer ret = new PacketBuffer();
				doc.Serialize(ret);
				return ret;
			} catch (Exception ex) {
				m_log.Error(ex.Message);
			}
			return null;
		}

		public eAstm1381ParseResult GetFrame() {
			if (parseState == xParseState.None) {
				int start = Buffer.GetPatternPosition("URI :", PacketEncoding.StringEncoding);
				if (start < 0)
					return eAstm1381ParseResult.Incomplete;
				// Bytes before the marker are discarded, so the block starts at the marker.
				if (start > 0)
					Buffer.RemoveRange(0, start);
				// Lines are cleared only when a new block starts, so partial blocks keep growing
				// across calls.
				lines.Clear();
				parseState = xParseState.Receiving;
			}
			return add2List();
		}

		private eAstm1381ParseResult add2List() {
			do {
				int lineStart = Buffer.GetPatternPosition("\r\n", PacketEncoding.StringEncoding);
				if (lineStart < 0)
					break;	// we need more data
				// The stored line excludes the CRLF, and removing lineStart + 2 bytes drops it
				// from the buffer.
				lines.Add(Buffer.GetRangeCopyAsString(0, lineStart).ToString());
				Buffer.RemoveRange(0, lineStart + 2);
				// Returning here leaves any bytes that follow in Buffer for the next call.
				if (lines.Count == UrisysLines) {
					return eAstm1381ParseResult.Complete;
				}
			}
			while (true) ;
			parseState = xParseState.Receiving;
			return eAstm1381ParseResult.Incomplete;
		}

		public void AppendData(PacketBuffer pb_) {
			Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
		}
	}

	public enum xParseState {
		None = 0,
		Started,
		Receiving
	}
}

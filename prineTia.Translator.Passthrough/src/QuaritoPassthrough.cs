/*
 * Passes data between its connector and the destination routes configured for this module. On run
 * it asks the connector to open a resource, keeps that resource's id while it is open and resets
 * it to Guid.Empty when it closes. Data from the connector is wrapped once per route and posted to
 * the parent, and routed data coming back is written to the current resource.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Passthrough {
    public class QuaritoPassthrough : xTranslatorBase {
        #region member variables
        private List<xModule> m_Routes;
        /// <summary>
        /// Guid.Empty stands for no open resource.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        #endregion

        public QuaritoPassthrough(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        protected override void InitializeTranslator() {
            m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(this.ModuleName);
        }

        protected override void DestroyTranslator() {

        }

        public override void ReceiveMessage(xmIMessage xm_) {
            // The dynamic cast selects the HandleMessage overload for the runtime message type; a
            // type with no overload throws at runtime.
            HandleMessage((dynamic) xm_);
        }


        #region handlers

        private void HandleMessage(xmDeviceInfoReq xm_) {
            var msg = new xmDeviceInfoAvailable(this.ModuleUid);
            msg.DevInfo = new DeviceInfo {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };

            this.PostToParent(msg);
        }

        private void HandleMessage(xmRun xm_) {
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_) {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
        }

        private void HandleMessage(xmResourceClosed xm_) {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_) {
            // Three routes yield three posted messages; with no routes the data is dropped.
            foreach (var route in m_Routes) {
                this.PostToParent(new xmRoutedDataMessage(this.ModuleUid, route.module_uid, xm_));
            }
        }

        private void HandleMessage(xmRoutedDataMessage xm_) {
            // Other routed message types are ignored.
            if (xm_.xmMessage is xmDataAvailable) {
                this.WriteDataToConnector(m_ResourceUid, Guid.Empty, xm_.xmMessage.Data);
            }
        }

        #endregion

    }
}
